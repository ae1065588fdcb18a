/*
 * Immutable records hold a fingerprint result with one entry per field, and a comparison summary
 * that sorts field names into matching, changed, missing and new lists. As records, they compare
 * by value and are built with object initializers.
 */
using System.Collections.Generic;

namespace SytaRio.Core.Models;

public sealed record FingerprintFieldResult
{
    /// <summary>
    /// Marked required, so every initializer must set Name, while the other members fall back to
    /// null, false or zero.
    /// </summary>
    public required string Name { get; init; }

    public string Value { get; init; }

    public string NormalizedValue { get; init; }

    public bool Valid { get; init; }

    public int ConfiguredWeight { get; init; }

    public double AppliedWeight { get; init; }

    public double ReliabilityScore { get; init; }

    public string Notes { get; init; }
}

public sealed record FingerprintResult
{
    public required string FingerprintHash { get; init; }

    public double WeightedScore { get; init; }

    public bool IsVirtualMachine { get; init; }

    public bool IsSuspiciousVirtualMachineClone { get; init; }

    /// <summary>
    /// Defaults to an empty collection, so a result built without Fields exposes an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<FingerprintFieldResult> Fields { get; init; } = [];
}

public sealed record ComparisonResult
{
    public double ExactMatchPercentage { get; init; }

    public double WeightedMatchPercentage { get; init; }

    public HardwareDeviceClassification Classification { get; init; }

    public IReadOnlyList<string> MatchingFields { get; init; } = [];

    public IReadOnlyList<string> ChangedFields { get; init; } = [];

    public IReadOnlyList<string> MissingFields { get; init; } = [];

    public IReadOnlyList<string> NewFields { get; init; } = [];
}

using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>One repair pass of <see cref="AiMetadataSelfHealingSanitizer"/> over a model reply.</summary>
public sealed class AiMetadataRepairPassResult
{
    public AttributionMetadataDraft Draft { get; init; } = new();

    public string ParseStrategy { get; init; } = string.Empty;

    public double ConfidenceScore { get; init; }

    public bool UsedFallbackRepair { get; init; }

    public IReadOnlyList<string> RepairActions { get; init; } = [];
}

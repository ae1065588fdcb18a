/*
 * Immutable, init-only records hold a local AI model pack's installed state, its benchmark result,
 * a hardware tier evaluation and a recommendation. String properties default to empty text and the
 * warning list to an empty collection, so unset values are never null.
 */
namespace SytaRio.Core.Models;

public sealed record LocalAiPackBenchmarkResult
{
    /// <summary>
    /// One shared instance with a default DateTime and zero response time. Records compare by
    /// value, so any result built with defaults equals it.
    /// </summary>
    public static LocalAiPackBenchmarkResult Empty { get; } = new();

    public DateTime BenchmarkedAtUtc { get; init; }

    public double ResponseTimeSeconds { get; init; }

    public string Summary { get; init; } = string.Empty;
}

public sealed record InstalledModelPack
{
    public string PackId { get; init; } = string.Empty;

    public bool Installed { get; init; }

    public bool Active { get; init; }

    public string InstallPath { get; init; } = string.Empty;

    public bool UserSelected { get; init; }

    public LocalAiPackBenchmarkResult? BenchmarkResults { get; init; }

    public bool VisionModelInstalled { get; init; }

    public bool VisionProjectorInstalled { get; init; }

    public bool CompanionTextModelInstalled { get; init; }
}

public sealed record LocalAiHardwareTierEvaluation
{
    public LocalAiModelPackTier RecommendedTier { get; init; }

    public LocalAiRuntimeFamily RuntimeFamily { get; init; }

    public double AvailableVramGb { get; init; }

    public double AvailableRamGb { get; init; }

    public string Explanation { get; init; } = string.Empty;
}

public sealed record LocalAiModelPackRecommendation
{
    public string PackId { get; init; } = string.Empty;

    public LocalAiRecommendationKind Kind { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string PlainLanguageTradeoffSummary { get; init; } = string.Empty;

    /// <summary>
    /// Record equality compares this list by reference, not by its items, so two recommendations
    /// with equal warnings in separate lists are unequal.
    /// </summary>
    public IReadOnlyList<string> WarningMessages { get; init; } = [];
}

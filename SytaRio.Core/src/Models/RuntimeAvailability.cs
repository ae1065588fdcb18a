/*
 * Defines immutable records for local AI model pack choices and runtime companion archives. The
 * option record gathers a pack's files, hardware thresholds, status flags, display text and
 * benchmark result. The positional record names a downloadable archive with its format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

/// <summary>
/// Every string and list property defaults to empty, and BenchmarkResults defaults to
/// LocalAiPackBenchmarkResult.Empty, so a partly initialised option holds no null in those members.
/// </summary>
public sealed record LocalAiModelPackOption
{
    public string PackId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string TierDisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string VisionModelFile { get; init; } = string.Empty;
    public string VisionProjectorFile { get; init; } = string.Empty;
    public string TextModelFile { get; init; } = string.Empty;
    public double EstimatedDiskUsageGB { get; init; }
    public string EstimatedSpeedClass { get; init; } = string.Empty;
    public string EstimatedMetadataQuality { get; init; } = string.Empty;
    /// <summary>
    /// Minimum and recommended VRAM and RAM are independent doubles defaulting to zero.
    /// </summary>
    public double MinimumVRAM { get; init; }
    public double RecommendedVRAM { get; init; }
    public double MinimumRAM { get; init; }
    public double RecommendedRAM { get; init; }
    /// <summary>
    /// These flags are independent booleans defaulting to false; the record links none of them,
    /// such as CanInstall to IsCompatible.
    /// </summary>
    public bool IsRecommended { get; init; }
    public bool IsInstalled { get; init; }
    public bool IsActive { get; init; }
    public bool IsUserSelected { get; init; }
    public bool IsCompatible { get; init; }
    public bool IsUnsafe { get; init; }
    public bool CanInstall { get; init; }
    public string RecommendationReason { get; init; } = string.Empty;
    public string PlainLanguageTradeoffSummary { get; init; } = string.Empty;
    public string CompatibilityMessage { get; init; } = string.Empty;
    public IReadOnlyList<string> Pros { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Cons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public LocalAiPackBenchmarkResult BenchmarkResults { get; init; } = LocalAiPackBenchmarkResult.Empty;
}

/// <summary>
/// Equality compares FileName, Url and Format by value.
/// </summary>
public sealed record RuntimeCompanionArchive(string FileName, string Url, RuntimeArchiveFormat Format);

/*
 * Immutable records describe local AI runtime update state, installation progress and a
 * downloadable model pack definition. Strings and lists default to empty values, so an instance
 * whose initializer omits them has no nulls in those members.
 */
using SytaRio.Core.Serialization;
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public sealed record LocalAiRuntimeUpdateStatus
{
    /// <summary>
    /// Each component defaults to a fresh instance, so AnyUpdateAvailable reads both without a null
    /// check unless an initializer assigns null.
    /// </summary>
    public LocalAiRuntimeComponentUpdate LlamaCpp { get; init; } = new();
    public LocalAiRuntimeComponentUpdate OnnxRuntime { get; init; } = new();
    /// <summary>
    /// True when either component reports an update; e.g. LlamaCpp false and OnnxRuntime true gives
    /// true.
    /// </summary>
    public bool AnyUpdateAvailable => LlamaCpp.UpdateAvailable || OnnxRuntime.UpdateAvailable;
}

public sealed record LocalAiInstallationProgress
{
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// No range checks apply, so a caller turning these into a fraction must handle a TotalSteps of
    /// zero itself.
    /// </summary>
    public int CompletedSteps { get; init; }
    public int TotalSteps { get; init; }
}

public sealed record ModelPackDefinition
{
    public string Id { get; init; } = string.Empty;
    public LocalAiModelPackTier Tier { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string VisionModelFile { get; init; } = string.Empty;
    public string VisionProjectorFile { get; init; } = string.Empty;
    public string TextModelFile { get; init; } = string.Empty;
    public LocalAiRuntimeFamily RuntimeTypeRequired { get; init; }
    public IReadOnlyList<LocalAiRuntimeFamily> CompatibleRuntimeTypes { get; init; } = Array.Empty<LocalAiRuntimeFamily>();
    public double MinimumVRAM { get; init; }
    public double RecommendedVRAM { get; init; }
    public double MinimumRAM { get; init; }
    public double RecommendedRAM { get; init; }
    public double EstimatedDiskUsageGB { get; init; }
    public LocalAiEstimatedSpeedClass EstimatedSpeedClass { get; init; } = LocalAiEstimatedSpeedClass.Balanced;
    public LocalAiEstimatedMetadataQuality EstimatedMetadataQuality { get; init; } = LocalAiEstimatedMetadataQuality.Standard;
    public string Description { get; init; } = string.Empty;
    public IReadOnlyList<string> Pros { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Cons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DownloadUrls { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SHA256Checksums { get; init; } = Array.Empty<string>();
    /// <summary>
    /// These six strings go through NullToEmptyStringJsonConverter, not the default string
    /// handling; the initializer default still applies when the JSON property is absent.
    /// </summary>
    [JsonConverter(typeof(NullToEmptyStringJsonConverter))]
    public string VisionModelUrl { get; init; } = string.Empty;
    [JsonConverter(typeof(NullToEmptyStringJsonConverter))]
    public string VisionProjectorUrl { get; init; } = string.Empty;
    [JsonConverter(typeof(NullToEmptyStringJsonConverter))]
    public string TextModelUrl { get; init; } = string.Empty;
    [JsonConverter(typeof(NullToEmptyStringJsonConverter))]
    public string VisionModelSha256 { get; init; } = string.Empty;
    [JsonConverter(typeof(NullToEmptyStringJsonConverter))]
    public string VisionProjectorSha256 { get; init; } = string.Empty;
    [JsonConverter(typeof(NullToEmptyStringJsonConverter))]
    public string TextModelSha256 { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a definition that never sets it treats the companion text model as
    /// optional.
    /// </summary>
    public bool CompanionTextModelIsOptional { get; init; } = true;
    public bool IsExperimental { get; init; }
    public bool IsDeprecated { get; init; }
}

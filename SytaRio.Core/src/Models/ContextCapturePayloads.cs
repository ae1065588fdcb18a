/*
 * Defines the payloads that context capture produces, as weighted text fragments from several
 * sources, EXIF data with optional coordinates, and geographic place details. AutoContextResult
 * combines per-source results with the final fragments, and the debug types record fragments per
 * named stage along with the merged outcome. Each type computes a HasUsefulContent or HasValue
 * flag from its fields, and JsonIgnore keeps these flags out of serialized JSON.
 */
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public sealed class ContextFragment
{
    public ContextSourceType Source { get; init; }

    public string Text { get; init; } = string.Empty;

    public double Weight { get; init; }

    public double Confidence { get; init; }

    /// <summary>
    /// A fragment counts as useful only when Text contains more than whitespace, whatever its
    /// Weight or Confidence.
    /// </summary>
    [JsonIgnore]
    public bool HasUsefulContent => !string.IsNullOrWhiteSpace(Text);
}

public sealed class GeoCoordinates
{
    public double Latitude { get; init; }

    public double Longitude { get; init; }

    /// <summary>
    /// Only NaN marks a missing coordinate, so a default instance at 0,0 reports true.
    /// </summary>
    [JsonIgnore]
    public bool HasValue => !double.IsNaN(Latitude) && !double.IsNaN(Longitude);
}

public sealed class ExifContextResult
{
    public IReadOnlyList<ContextFragment> Fragments { get; init; } = Array.Empty<ContextFragment>();

    public GeoCoordinates? Coordinates { get; init; }

    [JsonIgnore]
    public bool HasUsefulContent => Fragments.Count > 0 || Coordinates is not null;
}

public sealed class GeoContextResult
{
    public string? SettlementName { get; init; }

    public string? Region { get; init; }

    public string? Country { get; init; }

    public double? DistanceKm { get; init; }

    public bool IsNear { get; init; }

    public string? HumanReadable { get; init; }

    /// <summary>
    /// Any one non-blank place field is enough; DistanceKm and IsNear alone do not count.
    /// </summary>
    [JsonIgnore]
    public bool HasUsefulContent =>
        !string.IsNullOrWhiteSpace(SettlementName)
        || !string.IsNullOrWhiteSpace(Region)
        || !string.IsNullOrWhiteSpace(Country)
        || !string.IsNullOrWhiteSpace(HumanReadable);
}

public sealed class AutoContextResult
{
    public IReadOnlyList<ContextFragment> FileContext { get; init; } = Array.Empty<ContextFragment>();

    public IReadOnlyList<ContextFragment> FolderContext { get; init; } = Array.Empty<ContextFragment>();

    public ExifContextResult ExifContext { get; init; } = new();

    public GeoContextResult GeoContext { get; init; } = new();

    public IReadOnlyList<ContextFragment> FinalFragments { get; init; } = Array.Empty<ContextFragment>();

    /// <summary>
    /// The nested EXIF and geo results defer to their own flags, while the fragment lists count
    /// only by size.
    /// </summary>
    [JsonIgnore]
    public bool HasUsefulContent =>
        FileContext.Count > 0
        || FolderContext.Count > 0
        || ExifContext.HasUsefulContent
        || GeoContext.HasUsefulContent
        || FinalFragments.Count > 0;
}

public sealed class ContextDebugStage
{
    public string Stage { get; init; } = string.Empty;

    public IReadOnlyList<ContextFragment> Fragments { get; init; } = Array.Empty<ContextFragment>();
}

public sealed class ContextDebugInfo
{
    public string FilePath { get; init; } = string.Empty;

    public IReadOnlyList<ContextDebugStage> Stages { get; init; } = Array.Empty<ContextDebugStage>();

    public IReadOnlyList<ContextFragment> FinalMergedContext { get; init; } = Array.Empty<ContextFragment>();

    public string? FinalMergedText { get; init; }

    /// <summary>
    /// FinalMergedText is not considered, so a debug record holding only merged text reports false.
    /// </summary>
    [JsonIgnore]
    public bool HasUsefulContent => Stages.Count > 0 || FinalMergedContext.Count > 0;
}

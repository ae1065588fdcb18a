/*
 * Carries the outcome of a local catalog filter: the matching file rows plus a list of groups.
 * Each group is described by a key, a label, a start position and a size. Each row holds file
 * identity, size and timestamps, optional thumbnail details, grouping fields, the values that the
 * filter dimensions use, and raw metadata JSON strings.
 */
namespace SytaRio.Core.Models;

public sealed class CatalogLocalFilterFileRow
{
    public required Guid FileId { get; init; }

    public required string RelativePath { get; init; }

    public required long Size { get; init; }

    public required DateTime Modified { get; init; }

    public string? ThumbnailGuid { get; init; }

    public string? ThumbnailHash { get; init; }

    public DateTime? ThumbnailModified { get; init; }

    public string? CustomOrder { get; init; }

    /// <summary>
    /// Defaults to an empty string, not null, so rows created without grouping still carry a usable
    /// key and label.
    /// </summary>
    public string GroupKey { get; init; } = string.Empty;

    public string GroupLabel { get; init; } = string.Empty;

    public string? FileType { get; init; }

    public string? DateTaken { get; init; }

    public string? CameraModel { get; init; }

    public string? LensModel { get; init; }

    /// <summary>
    /// Null stands for an unknown ISO, distinct from any numeric value.
    /// </summary>
    public int? Iso { get; init; }

    public string? SubmissionReadiness { get; init; }

    public string? AppMetadataJson { get; init; }

    public string? AiMetadataJson { get; init; }
}

public sealed class CatalogLocalFilterGroup
{
    public required string Key { get; init; }

    public required string Label { get; init; }

    /// <summary>
    /// Together with Count, this gives a group a start position and a length; both are required.
    /// </summary>
    public required int StartIndex { get; init; }

    public required int Count { get; init; }
}

public sealed class CatalogLocalFilterResult
{
    /// <summary>
    /// Both lists default to empty arrays, so an empty result needs no null handling.
    /// </summary>
    public IReadOnlyList<CatalogLocalFilterFileRow> Files { get; init; } =
        Array.Empty<CatalogLocalFilterFileRow>();

    public IReadOnlyList<CatalogLocalFilterGroup> Groups { get; init; } =
        Array.Empty<CatalogLocalFilterGroup>();
}

/*
 * Defines a paging cursor, a per-file result row and the page that bundles rows with a next
 * cursor, a more-results flag and completeness info.
 */
namespace SytaRio.Core.Models;

public sealed class SearchResultCursor
{
    public double? Rank { get; init; }
    public string? GroupSortKey { get; init; }
    public string? DateTaken { get; init; }
    /// <summary>
    /// Filename and FileId are required, while rank, group key and date may be null.
    /// </summary>
    public required string Filename { get; init; }
    public required string FileId { get; init; }
}

/// <summary>
/// The three thumbnail fields are optional and default to null.
/// </summary>
public sealed record SearchResultItem(
    string FileId,
    string CatalogId,
    string Path,
    string RelativePath,
    string Filename,
    string ReleaseStatus,
    string FileType,
    string? DateTaken,
    string? CameraModel,
    string? LensModel,
    int? Iso,
    string? ThumbnailGuid = null,
    string? ThumbnailHash = null,
    DateTime? ThumbnailModified = null);

public sealed class SearchResultPage
{
    public IReadOnlyList<SearchResultItem> Items { get; init; } = [];
    public SearchResultCursor? NextCursor { get; init; }
    public bool HasMore { get; init; }
    /// <summary>
    /// Completeness of this page. Default = complete.
    /// </summary>
    public SearchCompletenessInfo Completeness { get; init; } = SearchCompletenessInfo.Complete;
}

/*
 * Carries the filter, sort and grouping choices for a catalog listing, plus a key and display-text
 * pair for one badge filter option.
 */
namespace SytaRio.Core.Models;

public sealed class CatalogLocalFilterQuery
{
    public string? FileType { get; init; }
    public string? DateTaken { get; init; }
    public string? CameraModel { get; init; }
    public string? LensModel { get; init; }
    public int? Iso { get; init; }
    /// <summary>
    /// Unless set, listings sort by relative path; the stock identifier lists default to empty
    /// rather than null.
    /// </summary>
    public string SortMode { get; init; } = "relative_path";
    public IReadOnlyList<Guid> UploadedToStockIds { get; init; } = [];
    public IReadOnlyList<Guid> NotUploadedToStockIds { get; init; } = [];
    public string? SubmissionReadiness { get; init; }
    public CatalogLocalGroupingMode Grouping { get; init; }
    public bool SortDescending { get; init; }
}

public sealed class CatalogBadgeFilterOption
{
    public required string Key { get; init; }
    public required string DisplayText { get; init; }
}

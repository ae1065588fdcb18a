/*
 * Mutable set of search criteria. It combines an optional expression tree and match query with
 * single-value and multi-select filters, date bounds, contains-text filters, grouping and paging
 * state. Each property can be set independently.
 */
namespace SytaRio.Core.Models;

/// <summary>
/// User-facing search and filter request.
/// </summary>
public sealed class SearchQuery
{
    public SearchExpression? Expression { get; set; }
    public string? MatchQuery { get; set; }
    public string? CatalogId { get; set; }
    public string? ReleaseStatus { get; set; }
    /// <summary>Multi-select release-status values.</summary>
    public IReadOnlyList<string>? ReleaseStatuses { get; set; }
    public string? FileType { get; set; }
    /// <summary>User-selected file types.</summary>
    public IReadOnlyList<string>? FileTypes { get; set; }
    public DateTimeOffset? DateFromUtc { get; set; }
    public DateTimeOffset? DateToUtc { get; set; }
    public string? CameraModel { get; set; }
    public string? LensModel { get; set; }
    public int? Iso { get; set; }
    public string? PathContains { get; set; }
    public string? RelativePathContains { get; set; }
    public string? FilenameContains { get; set; }
    public string? KeywordsContains { get; set; }
    public string? DescriptionContains { get; set; }
    public CatalogLocalGroupingMode Grouping { get; set; }
    /// <summary>
    /// Uses the same cursor type that SearchResultPage returns as NextCursor.
    /// </summary>
    public SearchResultCursor? Cursor { get; set; }
    /// <summary>
    /// Page size defaults to 100 unless the caller sets it.
    /// </summary>
    public int Limit { get; set; } = 100;
}

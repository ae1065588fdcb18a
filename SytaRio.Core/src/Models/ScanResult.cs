namespace SytaRio.Core.Models;

/// <summary>
/// Outcome of one scan of RootPath for a catalog. The counters have setters and can change after
/// construction, while the path lists are init-only.
/// </summary>
public sealed class ScanResult
{
    public required Guid ScanId { get; init; }
    public required Guid CatalogId { get; init; }
    public required string RootPath { get; init; }
    public required DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public required ScanStatus Status { get; init; }
    public int TotalFilesFound { get; set; }
    public int NewFilesAdded { get; set; }
    public int ExistingFilesUpdated { get; set; }
    public int DeletedFilesRemoved { get; set; }
    public int ErrorsCount { get; set; }
    public long TotalSizeScannedBytes { get; set; }

    /// <summary>File paths that encountered errors during the scan.</summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    /// <summary>All file paths encountered during the scan.</summary>
    public IReadOnlyList<string> ProcessedPaths { get; init; } = Array.Empty<string>();

    /// <summary>File paths that were newly added to the catalog.</summary>
    public IReadOnlyList<string> NewPaths { get; init; } = Array.Empty<string>();

    /// <summary>Catalog paths that were removed because the file was no longer present.</summary>
    public IReadOnlyList<string> DeletedPaths { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Zero while CompletedAt is unset, so an unfinished scan reports no duration rather than the
    /// time elapsed so far.
    /// </summary>
    public TimeSpan Duration =>
        CompletedAt.HasValue ? CompletedAt.Value - StartedAt : TimeSpan.Zero;
    /// <summary>
    /// Failed counts as complete: this means the scan has ended, not that it succeeded.
    /// </summary>
    public bool IsComplete => Status is ScanStatus.Completed or ScanStatus.Failed;
}

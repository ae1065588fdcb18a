/*
 * Records for mirroring a public portfolio: one source row per portfolio, keyed by SourceId, and
 * one run row per sync attempt that points back to it through SourceId. The source keeps a summary
 * of its latest sync (run id, start and end times, status, asset count), while each run keeps the
 * counts and error text for that attempt.
 */
namespace SytaRio.Core.Models;

public sealed class PortfolioMirrorSourceRecord
{
    public Guid SourceId { get; set; }
    public string ProviderCode { get; set; } = string.Empty;
    public string PublicPortfolioUrl { get; set; } = string.Empty;
    public string NormalizedSourceKey { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? AuthorHandle { get; set; }
    public string? AuthorExternalId { get; set; }
    /// <summary>
    /// New sources get this fingerprint profile label by default; it is stored as plain text with
    /// no checking here.
    /// </summary>
    public string FingerprintProfile { get; set; } = "dhash64_phash64_v1_raster1_portfolio_preview_320";
    /// <summary>
    /// Nullable, so a source with no completed run can be represented.
    /// </summary>
    public Guid? LastCompletedRunId { get; set; }
    public DateTime? LastSyncStartedUtc { get; set; }
    public DateTime? LastSyncCompletedUtc { get; set; }
    public string? LastSyncStatus { get; set; }
    public int AssetCountLastSync { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

public sealed class PortfolioMirrorSyncRunRecord
{
    public Guid RunId { get; set; }
    public Guid SourceId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    /// <summary>
    /// A new run record starts in the "running" status with CompletedUtc null and every count at
    /// zero.
    /// </summary>
    public string RunStatus { get; set; } = "running";
    public int ListedCount { get; set; }
    public int FingerprintedCount { get; set; }
    public int NewAssetCount { get; set; }
    public int UpdatedAssetCount { get; set; }
    public int MissingAfterRunCount { get; set; }
    public string? ErrorText { get; set; }
    public string? ToolVersion { get; set; }
}

/*
 * Declares the contract for a folder-based image catalog and the payload types it publishes. The
 * contract covers opening and closing a catalog, running full or incremental scans, paging and
 * resolving file rows, and storing per-file drafts, fingerprints and analysis records. Events
 * report the current state, scan progress, final indexed rows and renames. Most per-file
 * operations come as two overloads: one keyed by the file's full path, one by catalog database
 * path plus relative path. CloseAndDrainAsync by default only forwards to CloseAsync, so an
 * implementation that must wait for scans to finish has to override it.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Any catalog service also satisfies IStoredHashInvalidation, so it can be passed wherever only
/// that contract is required.
/// </summary>
public interface ICatalogService : IStoredHashInvalidation
{
    /// <summary>
    /// FileCount and NeedsRescan on CatalogState are settable, so a held Current object can change
    /// in place without a new instance being published.
    /// </summary>
    CatalogState Current { get; }

    event EventHandler<CatalogState>? CurrentChanged;
    event EventHandler<ScanProgressEventArgs>? ScanProgress;
    event EventHandler<string>? CatalogUpdated;

    /// <summary>
    /// Raised when one file's catalog data is final. The payload is the complete row.
    /// </summary>
    event EventHandler<CatalogFileIndexedEventArgs>? FileIndexed;

    /// <summary>
    /// Raised after files in the catalog have been renamed.
    /// </summary>
    event EventHandler<CatalogFilesRenamedEventArgs>? FilesRenamed;
    Task<CatalogState> OpenAsync(string folderPath, CancellationToken ct = default);
    Task<FileScanResult> ScanAsync(CancellationToken ct = default);
    /// <summary>
    /// This returns void, so the scan it starts cannot be awaited here; WaitForActiveScansAsync is
    /// the awaitable counterpart, just as it is for RequestGracefulStop.
    /// </summary>
    void StartIncrementalScan(string folderPath, IReadOnlyList<string>? prioritizedRelativePaths = null);

    /// <summary>
    /// Requests that running scans stop, without awaiting them.
    /// </summary>
    void RequestGracefulStop();

    Task WaitForActiveScansAsync(CancellationToken ct = default);
    Task CloseAsync(CancellationToken ct = default);
    /// <summary>
    /// With the defaults, one call covers offset 0 with a limit of 1000 rows; to read further, call
    /// again with a larger offset.
    /// </summary>
    Task<IReadOnlyList<CatalogFile>> GetFilesAsync(int offset = 0, int limit = 1000, CancellationToken ct = default);
    Task<IReadOnlyList<CatalogFile>> GetFilesForGridAsync(int offset = 0, int limit = 1000, CancellationToken ct = default);
    Task<IReadOnlyList<CatalogFile>> GetFilesForGridByRelativePathsAsync(IReadOnlyList<string> relativePaths, CancellationToken ct = default);
    Task<IReadOnlyList<CatalogFile>> GetFilesByRelativePathsAsync(IReadOnlyList<string> relativePaths, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, Guid>> ResolveFileIdsByRelativePathsAsync(IReadOnlyList<string> relativePaths, CancellationToken ct = default);

    /// <summary>
    /// All of the catalog's stored relative paths.
    /// </summary>
    Task<IReadOnlyList<string>> GetStoredRelativePathsAsync(CancellationToken ct = default);

    /// <summary>
    /// Removes catalog rows by relative path without deleting the images.
    /// </summary>
    Task DeleteFilesByRelativePathsAsync(IReadOnlyList<string> relativePaths, CancellationToken ct = default);

    /// <summary>
    /// Runs maintenance on the open catalog. Returns <see langword="null"/> when no catalog is open.
    /// </summary>
    Task<CatalogMaintenanceResult?> RunMaintenanceAsync(CancellationToken ct = default);

    Task<int> GetFileCountAsync(CancellationToken ct = default);
    Task SaveCustomOrderAsync(IReadOnlyList<Guid> orderedFileIds, CancellationToken ct = default);
    /// <summary>
    /// Both neighbour ids are nullable, so a range can be saved with no known neighbour on either
    /// side.
    /// </summary>
    Task SaveCustomOrderRangeAsync(Guid? previousFileId, Guid? nextFileId, IReadOnlyList<Guid> orderedFileIds, CancellationToken ct = default);
    Task<FileMetadataDocument> GetFileMetadataAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// This overload takes a FileMetadataSections value, unlike the one above, so a caller can ask
    /// for a subset of sections.
    /// </summary>
    Task<FileMetadataDocument> GetFileMetadataAsync(string filePath, FileMetadataSections sections, CancellationToken ct = default);
    Task<StoredAiMetadataDraft> GetAiMetadataDraftAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// Each Get/Save pair from here on repeats one operation in two forms: keyed by full file path,
    /// or by database path plus relative path.
    /// </summary>
    Task<StoredAiMetadataDraft> GetAiMetadataDraftAsync(string catalogDatabasePath, string relativePath, CancellationToken ct = default);
    Task SaveAiMetadataDraftAsync(string filePath, StoredAiMetadataDraft draft, CancellationToken ct = default);
    Task SaveAiMetadataDraftAsync(string catalogDatabasePath, string relativePath, StoredAiMetadataDraft draft, CancellationToken ct = default);
    Task<StoredMetadataEditDraft> GetMetadataEditDraftAsync(string filePath, CancellationToken ct = default);
    Task<StoredMetadataEditDraft> GetMetadataEditDraftAsync(string catalogDatabasePath, string relativePath, CancellationToken ct = default);
    Task SaveMetadataEditDraftAsync(string filePath, StoredMetadataEditDraft draft, CancellationToken ct = default);
    Task SaveMetadataEditDraftAsync(string catalogDatabasePath, string relativePath, StoredMetadataEditDraft draft, CancellationToken ct = default);
    Task RollbackMetadataDraftAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// The returned IDisposable marks a self-write scope for the path; IsSelfWrite queries the same
    /// path, and disposing the object ends that scope.
    /// </summary>
    IDisposable BeginSelfWrite(string filePath);
    bool IsSelfWrite(string filePath);
    Task<IReadOnlyList<VisualFingerprintRecord>> GetVisualFingerprintsAsync(string filePath, CancellationToken ct = default);
    Task<IReadOnlyList<VisualFingerprintRecord>> GetVisualFingerprintsAsync(string catalogDatabasePath, string relativePath, CancellationToken ct = default);
    Task SaveVisualFingerprintsAsync(string filePath, IReadOnlyList<VisualFingerprintRecord> fingerprints, CancellationToken ct = default);
    Task SaveVisualFingerprintsAsync(string catalogDatabasePath, string relativePath, IReadOnlyList<VisualFingerprintRecord> fingerprints, CancellationToken ct = default);
    Task<StoredVisualAnalysisRecord> GetVisualAnalysisAsync(string filePath, CancellationToken ct = default);
    Task<StoredVisualAnalysisRecord> GetVisualAnalysisAsync(string catalogDatabasePath, string relativePath, CancellationToken ct = default);
    Task SaveVisualAnalysisAsync(string filePath, StoredVisualAnalysisRecord analysis, CancellationToken ct = default);
    Task SaveVisualAnalysisAsync(string catalogDatabasePath, string relativePath, StoredVisualAnalysisRecord analysis, CancellationToken ct = default);
    Task<StoredPortraitRetouchAnalysisRecord> GetPortraitRetouchAnalysisAsync(string filePath, CancellationToken ct = default);
    Task<StoredPortraitRetouchAnalysisRecord> GetPortraitRetouchAnalysisAsync(string catalogDatabasePath, string relativePath, CancellationToken ct = default);
    Task SavePortraitRetouchAnalysisAsync(string filePath, StoredPortraitRetouchAnalysisRecord analysis, CancellationToken ct = default);
    Task SavePortraitRetouchAnalysisAsync(string catalogDatabasePath, string relativePath, StoredPortraitRetouchAnalysisRecord analysis, CancellationToken ct = default);
    /// <summary>
    /// Codes are passed as separate add and remove collections, so one call can apply both changes
    /// to a file.
    /// </summary>
    Task UpdateReviewBadgesAsync(
        string filePath,
        IReadOnlyCollection<string> addCodes,
        IReadOnlyCollection<string> removeCodes,
        CancellationToken ct = default);
    Task SyncFileMetadataAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// InvalidateFileHashesAsync and RecordFileHashesAsync form a pair for the same path: one
    /// discards stored hashes, the other records them.
    /// </summary>
    Task InvalidateFileHashesAsync(string filePath, CancellationToken ct = default);
    Task RecordFileHashesAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// The bool result tells the caller whether cleanup ran for the folder.
    /// </summary>
    Task<bool> CleanupCatalogArtifactsIfEmptyAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// Closes the catalog and waits for running scans to drain. The default implementation
    /// simply closes the catalog.
    /// </summary>
    Task CloseAndDrainAsync(CancellationToken ct = default) => CloseAsync(ct);
}

/// <summary>The live catalog's observable state.</summary>
public sealed class CatalogState
{
    public required Guid Id { get; init; }
    /// <summary>
    /// These are required but nullable, so every initializer must set them explicitly, even when
    /// the value is null.
    /// </summary>
    public required string? FolderPath { get; init; }
    public required string? DatabasePath { get; init; }
    /// <summary>
    /// Unlike Id and the paths, which are init-only, FileCount and NeedsRescan can be changed after
    /// construction.
    /// </summary>
    public int FileCount { get; set; }
    public bool NeedsRescan { get; set; }
}

/// <summary>Payload of <see cref="ICatalogService.FilesRenamed"/>.</summary>
public sealed class CatalogFilesRenamedEventArgs : EventArgs
{
    public required string CatalogFolderPath { get; init; }
    public required string CatalogDatabasePath { get; init; }
    /// <summary>
    /// Each RenamedFile entry is one file's rename, reported together with the catalog's folder and
    /// database paths.
    /// </summary>
    public required IReadOnlyList<RenamedFile> Renamed { get; init; }
}

/// <summary>Payload of <see cref="ICatalogService.ScanProgress"/>.</summary>
public sealed class ScanProgressEventArgs : EventArgs
{
    public required string FolderPath { get; init; }
    public required string Phase { get; init; }
    /// <summary>
    /// Current and Total are required, so every progress report carries a position within the
    /// phase.
    /// </summary>
    public required int Current { get; init; }
    public required int Total { get; init; }
    /// <summary>
    /// These counts are not required, so they read 0 when a producer leaves them unset.
    /// </summary>
    public int NewFiles { get; init; }
    public int ModifiedFiles { get; init; }
    public int DeletedFiles { get; init; }
}

/// <summary>Payload of <see cref="ICatalogService.FileIndexed"/>.</summary>
public sealed class CatalogFileIndexedEventArgs : EventArgs
{
    public required string FolderPath { get; init; }
    public required CatalogFile File { get; init; }
    /// <summary>
    /// ThumbnailPath may be null when no thumbnail accompanies the row.
    /// </summary>
    public string? ThumbnailPath { get; init; }
    /// <summary>
    /// MetadataReady defaults to false unless the producer sets it.
    /// </summary>
    public bool MetadataReady { get; init; }
}

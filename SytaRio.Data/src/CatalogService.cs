/*
 * Part of the SQLite-backed catalog service that scans the open catalog folder and starts
 * incremental scans. ScanAsync takes folder access and a cross-process lock, then runs a
 * FileScanner on its own connection inside the write coordinator's serialized section for the
 * database. It then pushes renamed files to the search index, refreshes the file count and reports
 * progress events. Incremental scans share a cancellation source, a task and follow-up priorities,
 * all guarded by _incrementalScanStateLock. Full scans are bracketed by
 * BeginScanOperation/EndScanOperation so that WaitForActiveScansAsync can await the signal held in
 * _activeScansCompletion.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Dapper;
using SytaRio.Core.Constants;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

/// <summary>
/// Catalog service implementation using SQLite.
/// </summary>
public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// Static, so it is shared by every instance; Interlocked.Increment gives each
    /// StartIncrementalScan call a run id for its log lines, starting at 1, even when the request
    /// is later ignored.
    /// </summary>
    private static int _nextIncrementalScanRunId;
    public Func<bool>? ScanStopRequested { get; set; }

    private readonly ILibraryService _libraryService;
    private readonly IThumbnailService _thumbnailService;
    private readonly IFileMetadataService _fileMetadataService;
    private readonly IVisualFingerprintService _visualFingerprintService;
    private readonly ISearchIndexService _searchIndexService;
    private readonly ILogger<CatalogService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IFileHashService? _fileHashService;
    private readonly BackgroundWrites _backgroundWrites = new();
    private SqliteConnection? _connection;
    private string? _currentDatabasePath;
    /// <summary>
    /// Guards replacement of _activeScansCompletion, so a waiter always snapshots a consistent
    /// signal task.
    /// </summary>
    private readonly object _scanTrackingLock = new();
    /// <summary>
    /// Guards _activeRawMetadataQueue; at most one raw metadata queue is registered at a time.
    /// </summary>
    private readonly object _rawMetadataQueueLock = new();
    /// <summary>
    /// Guards the active and pending incremental scan folder paths and the pending priority set.
    /// </summary>
    private readonly object _incrementalScanStateLock = new();
    private CancellationTokenSource? _incrementalScanCts;
    private Task? _incrementalScanTask;
    private int _activeScanOperations;
    private TaskCompletionSource<bool> _activeScansCompletion = CreateCompletedSignal();
    /// <summary>
    /// Volatile so a flag set by RequestGracefulStop on one thread is seen by StartIncrementalScan
    /// on another; no shown code resets it.
    /// </summary>
    private volatile bool _gracefulStopRequested;
    /// <summary>
    /// Case-insensitive, so follow-up priority paths differing only in letter case are kept once.
    /// </summary>
    private readonly HashSet<string> _pendingIncrementalPriorities = new(StringComparer.OrdinalIgnoreCase);
    private RawMetadataWorkQueue? _activeRawMetadataQueue;
    private string? _activeIncrementalScanFolderPath;
    /// <summary>
    /// Folder for which queued follow-up priorities were collected while a scan of that same folder
    /// was running.
    /// </summary>
    private string? _pendingIncrementalScanFolderPath;
    private readonly ConcurrentDictionary<string, DateTime> _selfWriteExpiry = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler<CatalogState>? CurrentChanged;
    public event EventHandler<ScanProgressEventArgs>? ScanProgress;
    public event EventHandler<string>? CatalogUpdated;
    public event EventHandler<CatalogFileIndexedEventArgs>? FileIndexed;
    public event EventHandler<CatalogFilesRenamedEventArgs>? FilesRenamed;

    public CatalogService(
        ILibraryService libraryService,
        IThumbnailService thumbnailService,
        IFileMetadataService fileMetadataService,
        IVisualFingerprintService visualFingerprintService,
        ISearchIndexService searchIndexService,
        ILogger<CatalogService> logger,
        ILoggerFactory loggerFactory,
        IFileHashService? fileHashService = null)
    {
        _libraryService = libraryService;
        _thumbnailService = thumbnailService;
        _fileMetadataService = fileMetadataService;
        _visualFingerprintService = visualFingerprintService;
        _searchIndexService = searchIndexService;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _fileHashService = fileHashService;
    }

    /// <summary>
    /// Does nothing, and raises no event, when the scan found no renames. Otherwise it raises
    /// FilesRenamed first and then re-indexes the renamed files in search by their new relative
    /// paths. Search failures are logged as warnings so they do not fail the scan; cancellation
    /// still propagates.
    /// </summary>
    private async Task OnFilesRenamedAsync(string folderPath, string databasePath, FileScanResult result, CancellationToken ct)
    {
        if (result.Renamed.Count == 0) return;

        FilesRenamed?.Invoke(this, new CatalogFilesRenamedEventArgs
        {
            CatalogFolderPath = folderPath,
            CatalogDatabasePath = databasePath,
            Renamed = result.Renamed
        });

        try
        {
            var fileIds = await ResolveFileIdsByRelativePathAsync(
                    databasePath,
                    result.Renamed.Select(r => r.NewRelativePath),
                    ct)
                .ConfigureAwait(false);
            if (fileIds.Count == 0) return;

            // The search index keys files by catalog id, so the catalog is registered (or looked
            // up) for the folder before upserting.
            var catalog = await _libraryService.RegisterCatalogAsync(folderPath, ct).ConfigureAwait(false);
            await _searchIndexService.UpsertFilesAsync(catalog.CatalogId, folderPath, databasePath, fileIds, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown here because the general catch below would otherwise log cancellation as a
            // failure and swallow it.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Catalog][Rename] Failed to update search index for renamed files. FolderPath={FolderPath}", folderPath);
        }
    }

    private static async Task<IReadOnlyList<Guid>> ResolveFileIdsByRelativePathAsync(
        string databasePath,
        IEnumerable<string> relativePaths,
        CancellationToken ct)
    {
        var paths = relativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no paths, or no database file, it returns an empty list without opening a
        // connection; an empty IN list would not be valid SQL.
        if (paths.Count == 0 ||
            string.IsNullOrWhiteSpace(databasePath) ||
            !File.Exists(databasePath))
        {
            return [];
        }

        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(databasePath, ct)
            .ConfigureAwait(false);

        var sql = new System.Text.StringBuilder("SELECT file_id FROM files WHERE relative_path IN (");
        var parameters = new Dapper.DynamicParameters();
        for (var i = 0; i < paths.Count; i++)
        {
            if (i > 0) sql.Append(',');
            sql.Append("@p").Append(i);
            parameters.Add("@p" + i, paths[i]);
        }
        sql.Append(')');

        var fileIds = await connection
            .QueryAsync<string>(sql.ToString(), parameters)
            .ConfigureAwait(false);
        // file_id is read as text and parsed. A value that is not a GUID makes Guid.Parse throw,
        // which OnFilesRenamedAsync logs as a warning.
        return fileIds.Select(Guid.Parse).ToList();
    }

    private bool IsIncrementalScanActive
    {
        get
        {
            // The field is copied once so the null check and IsCompleted test apply to the same
            // task, even if another thread replaces it.
            var task = _incrementalScanTask;
            return task is not null && !task.IsCompleted;
        }
    }

    public CatalogState? Current { get; private set; }

    private void SetActiveRawMetadataQueue(RawMetadataWorkQueue queue)
    {
        lock (_rawMetadataQueueLock)
        {
            _activeRawMetadataQueue = queue;
        }
    }

    /// <summary>
    /// Clears only when the given queue is still the registered one, so a finishing scan cannot
    /// unregister a newer scan's queue.
    /// </summary>
    private void ClearActiveRawMetadataQueue(RawMetadataWorkQueue queue)
    {
        lock (_rawMetadataQueueLock)
        {
            if (ReferenceEquals(_activeRawMetadataQueue, queue)) _activeRawMetadataQueue = null;
        }
    }

    /// <summary>
    /// Returns the queue only for the folder it was created for, compared case-insensitively; any
    /// other folder gets null.
    /// </summary>
    private RawMetadataWorkQueue? GetActiveRawMetadataQueue(string folderPath)
    {
        lock (_rawMetadataQueueLock)
        {
            return _activeRawMetadataQueue is not null &&
                   string.Equals(_activeRawMetadataQueue.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase)
                ? _activeRawMetadataQueue
                : null;
        }
    }

    /// <summary>
    /// Prefers the open catalog's database path and falls back to _currentDatabasePath. It returns
    /// null rather than a connection when there is no path, or the directory or file is missing, so
    /// callers must handle null.
    /// </summary>
    private async Task<SqliteConnection?> OpenCurrentReadConnectionAsync(CancellationToken ct)
    {
        var databasePath = Current?.DatabasePath ?? _currentDatabasePath;
        if (string.IsNullOrWhiteSpace(databasePath)) return null;

        var databaseDir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(databaseDir) && !Directory.Exists(databaseDir))
        {
            _logger.LogDebug("[Catalog][DB] Read skipped because catalog database directory does not exist. FolderPath={FolderPath} DatabasePath={DatabasePath}",
                Current?.FolderPath ?? string.Empty, databasePath);
            return null;
        }

        if (!File.Exists(databasePath))
        {
            _logger.LogDebug("[Catalog][DB] Read skipped because catalog database file does not exist. FolderPath={FolderPath} DatabasePath={DatabasePath}",
                Current?.FolderPath ?? string.Empty, databasePath);
            return null;
        }

        return await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct).ConfigureAwait(false);
    }

    private static bool IsRawPath(string filePath)
    {
        return MediaFileSupport.IsRawPath(filePath);
    }

    public async Task<FileScanResult> ScanAsync(CancellationToken ct = default)
    {
        // Current is snapshotted before waiting for folder access. If another catalog is opened
        // during the wait, the reference check below cancels instead of scanning the wrong folder.
        var current = Current;
        // Called before the try, so the finally's EndScanOperation pairs with it on every exit,
        // including the lock-held early return.
        BeginScanOperation();
        try
        {
            IEnumerable<string> scanFolders = current is null ? [] : [current.FolderPath];
            await using var access = await CatalogWorkAccess.AcquireFoldersAsync(scanFolders, ct).ConfigureAwait(false);

            if (!ReferenceEquals(Current, current))
            {
                throw new OperationCanceledException("The open catalog changed before the scan started.", ct);
            }

            if (_connection is null || Current is null)
            {
                throw new InvalidOperationException("No catalog is open");
            }

            // When another process holds the lock, the scan is not an error. It returns an
            // incomplete result with CatalogLocked so callers can show why nothing was indexed.
            using var processLock = CatalogProcessLock.TryAcquire(Current.FolderPath);
            if (processLock is null)
            {
                _logger.LogInformation("[SCAN] Skipped because another process holds the scan lock for {FolderPath}", Current.FolderPath);
                OnScanProgress(Current.FolderPath, "Another SytaRio instance is indexing this catalog", 0, 0);
                return new FileScanResult
                {
                    New = [],
                    Modified = [],
                    Deleted = [],
                    Completed = false,
                    StopReason = FileScanStopReason.CatalogLocked,
                    StopMessage = "Another SytaRio instance is indexing this catalog"
                };
            }

            _logger.LogInformation("[SCAN] Started");
            OnScanProgress(Current.FolderPath, "Scanning files...", 0, 0);

            // The queue is registered for this folder so GetActiveRawMetadataQueue can hand it out
            // while the scan runs. The finally aborts its pending work and unregisters it whether
            // the scan succeeds, fails or is cancelled.
            var rawMetadataQueue = new RawMetadataWorkQueue(Current.FolderPath);
            SetActiveRawMetadataQueue(rawMetadataQueue);
            FileScanResult result;
            try
            {
                // Folder and database paths are captured as locals because the write callback and
                // progress lambdas may run after Current has changed.
                var scanFolderPath = Current.FolderPath;
                var scanDatabasePath = Current.DatabasePath;
                result = await SqliteWriteCoordinator.RunSerializedAsync<FileScanResult>(scanDatabasePath, async writeCt =>
                {
                    await using var writeConnection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(scanDatabasePath, writeCt);
                    var scanner = new FileScanner(
                        writeConnection,
                        _thumbnailService,
                        _fileMetadataService,
                        _visualFingerprintService,
                        _loggerFactory.CreateLogger<FileScanner>(),
                        (phase, processed, total) => OnScanProgress(scanFolderPath, phase, processed, total),
                        (file, thumbnailPath, metadataReady) => OnFileIndexed(scanFolderPath, file, thumbnailPath, metadataReady),
                        IsScanStopRequested,
                        rawMetadataQueue,
                        null);
                    return await scanner.ScanAndUpsertAsync(scanFolderPath, writeCt);
                }, ct);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("[SCAN] Cancelled");
                throw;
            }
            catch (Exception ex) when (TryGetUnavailableScanState(Current.FolderPath, ex, out var stopReason, out var phase, out var stopMessage))
            {
                _logger.LogWarning(ex, "[SCAN] Resource unavailable during scan for {FolderPath}", Current.FolderPath);
                result = new FileScanResult
                {
                    New = [],
                    Modified = [],
                    Deleted = [],
                    Completed = false,
                    StopReason = stopReason,
                    StopMessage = stopMessage
                };
                OnScanProgress(Current.FolderPath, phase, 0, 0);
            }
            finally
            {
                rawMetadataQueue.AbortPending();
                ClearActiveRawMetadataQueue(rawMetadataQueue);
            }

            // Renames are propagated before the change count is checked, so they reach the search
            // index even when nothing is new, modified or deleted.
            await OnFilesRenamedAsync(Current.FolderPath, Current.DatabasePath, result, ct).ConfigureAwait(false);

            // For example, 3 new, 2 modified and 1 deleted give 6, reported as "Saving changes..."
            // with 6 of 6.
            var totalChanges = result.New.Count + result.Modified.Count + result.Deleted.Count;
            if (totalChanges == 0)
            {
                // A scan with no changes still marks the catalog for rescan when it stopped before
                // completing.
                if (Current is not null) Current.NeedsRescan = !result.Completed;
                _logger.LogInformation("[Scan] No changes detected");
                OnScanProgress(Current?.FolderPath ?? string.Empty, GetTerminalScanPhase(result), 0, 0);
                return result;
            }

            var currentFolderPath = Current?.FolderPath ?? string.Empty;
            OnScanProgress(currentFolderPath, "Saving changes...", totalChanges, totalChanges);

            if (Current is not null)
            {
                // The file count is re-read only when something changed; otherwise the previous
                // count is kept.
                Current.FileCount = await GetFileCountInternalAsync(ct);
                Current.NeedsRescan = !result.Completed;
            }

            if (result.Completed)
            {
                OnScanProgress(currentFolderPath, "Complete", totalChanges, totalChanges);
                _logger.LogInformation("[SCAN] Completed");
            }
            else
            {
                OnScanProgress(currentFolderPath, GetTerminalScanPhase(result), totalChanges, totalChanges);
                _logger.LogInformation("[SCAN] Stopped before completion: {Reason}", result.StopReason);
            }

            return result;
        }
        finally
        {
            EndScanOperation();
        }
    }

    /// <summary>
    /// Returns false for a blank path or when the folder still holds media, or its probe state is
    /// anything other than Empty. It returns true only after removing the catalog artifacts. Folder
    /// access is held for the whole check-and-cleanup.
    /// </summary>
    public async Task<bool> CleanupCatalogArtifactsIfEmptyAsync(string folderPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return false;

        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folderPath], ct).ConfigureAwait(false);
        var normalizedFolderPath = Path.GetFullPath(folderPath);
        if (await ProbeFolderMediaAsync(normalizedFolderPath, ct).ConfigureAwait(false) != FolderMediaState.Empty)
        {
            return false;
        }

        await CleanupEmptyCatalogArtifactsAsync(normalizedFolderPath, ct).ConfigureAwait(false);
        return true;
    }

    public void StartIncrementalScan(string folderPath, IReadOnlyList<string>? prioritizedRelativePaths = null)
    {
        // Once a graceful stop is requested, new incremental scans are refused silently.
        if (_gracefulStopRequested) return;

        var scanRunId = Interlocked.Increment(ref _nextIncrementalScanRunId);
        // The thumbnail root is set before the duplicate check, so it is updated even for requests
        // that end up queued or ignored.
        _thumbnailService.SetCatalogRoot(folderPath);
        var normalizedFolderPath = NormalizeFolderPath(folderPath);
        var priorities = NormalizePrioritizedRelativePaths(prioritizedRelativePaths);

        lock (_incrementalScanStateLock)
        {
            // When the same folder is already scanning, a request with priorities is merged into
            // the pending follow-up set. A request without priorities is dropped, since the
            // running scan already covers the folder.
            if (IsIncrementalScanActive &&
                string.Equals(_activeIncrementalScanFolderPath, normalizedFolderPath, StringComparison.OrdinalIgnoreCase))
            {
                if (priorities.Count > 0)
                {
                    _pendingIncrementalScanFolderPath = normalizedFolderPath;
                    foreach (var path in priorities)
                    {
                        _pendingIncrementalPriorities.Add(path);
                    }

                    _logger.LogInformation("[SCAN-LIFECYCLE] Incremental scan request queued as follow-up; scanRunId={ScanRunId}; folder={FolderPath}; priorityCount={PriorityCount}",
                        scanRunId, normalizedFolderPath, _pendingIncrementalPriorities.Count);
                    return;
                }

                _logger.LogInformation("[SCAN-LIFECYCLE] Incremental scan request ignored; scanRunId={ScanRunId}; folder={FolderPath}; reason=already-active",
                    scanRunId, normalizedFolderPath);
                return;
            }
        }

        // Interlocked.Exchange installs the new source and hands back the old one, so only this
        // caller cancels and disposes the previous run. A second Cancel on a disposed source is
        // caught.
        var previousCts = Interlocked.Exchange(ref _incrementalScanCts, new CancellationTokenSource());
        try
        {
            previousCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed; nothing to cancel.
        }
        finally
        {
            previousCts?.Dispose();
        }

        // The field is read again rather than using the source just created, and nothing is
        // scheduled when it is null.
        var scanCts = _incrementalScanCts;
        if (scanCts is null) return;

        lock (_incrementalScanStateLock)
        {
            _activeIncrementalScanFolderPath = normalizedFolderPath;
        }

        _logger.LogInformation("[SCAN-LIFECYCLE] Incremental scan task scheduled; scanRunId={ScanRunId}; folder={FolderPath}; priorityCount={PriorityCount}",
            scanRunId, normalizedFolderPath, priorities.Count);
        // The core task receives the caller's folder path as given, while the normalized form is
        // what is stored for duplicate detection.
        _incrementalScanTask = StartIncrementalScanCoreAsync(folderPath, priorities, scanCts.Token);
    }

    /// <summary>
    /// Only sets the flag; running scans are not cancelled and continue until they finish.
    /// </summary>
    public void RequestGracefulStop()
    {
        _gracefulStopRequested = true;
    }

    /// <summary>
    /// The signal task is read under the lock because it can be replaced. WaitAsync lets the caller
    /// stop waiting on cancellation without cancelling the scans themselves.
    /// </summary>
    public async Task WaitForActiveScansAsync(CancellationToken ct = default)
    {
        Task activeScans;
        lock (_scanTrackingLock)
        {
            activeScans = _activeScansCompletion.Task;
        }

        await activeScans.WaitAsync(ct);
    }

    /// <summary>
    /// Returns without doing anything if cancellation was already requested. New and modified files
    /// are upserted together, then deletions are applied, all within the caller's transaction. For
    /// example, 4 new, 1 modified and 2 deleted report 5 of 7 after the upsert and 7 of 7 after the
    /// delete.
    /// </summary>
    private async Task ExecuteInTransactionAsync(FileScanResult result, System.Data.IDbTransaction transaction, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return;

        var processed = 0;
        var total = result.New.Count + result.Modified.Count + result.Deleted.Count;

        var allFiles = result.New.Concat(result.Modified).ToList();
        if (allFiles.Count > 0)
        {
            await BulkUpsertFilesByFullPathAsync(allFiles, transaction, ct);
            processed += allFiles.Count;
            OnScanProgress(Current?.FolderPath ?? string.Empty, "Processing files...", processed, total);
        }

        if (result.Deleted.Count > 0)
        {
            await BulkDeleteFilesAsync(result.Deleted, transaction, ct);
            processed += result.Deleted.Count;
            OnScanProgress(Current?.FolderPath ?? string.Empty, "Deleting files...", processed, total);
        }
    }
}

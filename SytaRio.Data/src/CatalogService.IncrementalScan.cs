/*
 * Runs incremental scans of the current catalogue folder in the background.
 * StartIncrementalScanCoreAsync begins a scan operation and hands RunIncrementalScanCoreAsync to
 * the thread pool. That method takes folder access and a cross-process lock, rechecks that the
 * folder is still current, and scans and upserts files inside the database's serialized write
 * slot. It then updates the catalogue state and reports progress. Its finally block ends the
 * operation and clears the shared active-scan state, after which a follow-up request queued for
 * the same folder is started.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data;

public sealed partial class CatalogService
{
    /// <summary>
    /// Starts one incremental scan of the folder on the thread pool, so StartIncrementalScan
    /// returns at once; the task ends when the scan (and any queued follow-up request) is done.
    /// The scan counts as active from this call on, so WaitForActiveScansAsync covers it.
    /// </summary>
    private Task StartIncrementalScanCoreAsync(string folderPath, IReadOnlyList<string> prioritizedRelativePaths, CancellationToken scanToken)
    {
        // Each BeginScanOperation here is matched by exactly one EndScanOperation in the run
        // method's finally block.
        BeginScanOperation();
        // CancellationToken.None makes sure the delegate runs even when scanToken is already
        // cancelled, so the finally block that ends the operation is reached.
        return Task.Run(() => RunIncrementalScanCoreAsync(folderPath, prioritizedRelativePaths, scanToken), CancellationToken.None);
    }

    /// <summary>
    /// Scans folderPath against the current catalogue while that folder is still current.
    /// Cancellation reports "Paused"; an unavailable drive marks the catalogue for a rescan. Ends
    /// the scan operation its starter began.
    /// </summary>
    private async Task RunIncrementalScanCoreAsync(string folderPath, IReadOnlyList<string> prioritizedRelativePaths, CancellationToken scanToken)
    {
        // A run id per worker, used only to pair the start and completion log lines.
        var scanRunId = Interlocked.Increment(ref _nextIncrementalScanRunId);
        // Declared outside the try block so the finally block can abort and detach the queue if
        // one was created.
        RawMetadataWorkQueue? rawMetadataQueue = null;
        try
        {
            await using var folderAccess = await CatalogWorkAccess.AcquireFoldersAsync([folderPath], scanToken).ConfigureAwait(false);

            // The lock file is opened with no sharing, so a second process gets null here.
            using var processLock = CatalogProcessLock.TryAcquire(folderPath);
            // When another process holds the lock, the catalogue is flagged for a rescan instead
            // of being scanned.
            if (processLock is null)
            {
                _logger.LogInformation("[SCAN] Incremental scan skipped because another process holds the scan lock for {FolderPath}", folderPath);
                if (IsCurrentFolder(folderPath)) Current!.NeedsRescan = true;
                OnScanProgress(folderPath, "Another SytaRio instance is indexing this catalog", 0, 0);
                return;
            }

            // Current is read into a local after the locks are taken, because another open may
            // have switched catalogues in the meantime.
            var current = Current;
            if (current is null || !IsCurrentFolder(folderPath))
            {
                _logger.LogDebug("[SCAN] Incremental scan skipped: current catalog differs");
                return;
            }

            var dbPath = current.DatabasePath;
            scanToken.ThrowIfCancellationRequested();
            // A missing database is not recreated for a folder with no media.
            if (!File.Exists(dbPath))
            {
                // Only an Empty probe result removes the catalogue artifacts; any other state
                // falls through to OpenAsync, which creates the database again.
                if (await ProbeFolderMediaAsync(folderPath, scanToken).ConfigureAwait(false) == FolderMediaState.Empty)
                {
                    await CleanupEmptyCatalogArtifactsAsync(folderPath, scanToken).ConfigureAwait(false);
                    if (IsCurrentFolder(folderPath)) Current!.FileCount = 0;
                    return;
                }

                // OpenAsync replaces Current, so the state and database path are read afresh and
                // the folder is checked again.
                await OpenAsync(folderPath, scanToken).ConfigureAwait(false);
                current = Current;
                if (current is null || !IsCurrentFolder(folderPath)) return;
                dbPath = current.DatabasePath;
            }

            _logger.LogInformation("[SCAN-LIFECYCLE] Incremental worker start; scanRunId={ScanRunId}; folder={FolderPath}; dbPath={DatabasePath}",
                scanRunId, folderPath, dbPath);
            // Published as the active queue for the scan's duration; the finally block aborts its
            // pending work and clears it.
            rawMetadataQueue = new RawMetadataWorkQueue(folderPath);
            SetActiveRawMetadataQueue(rawMetadataQueue);

            // The whole scan and the row count run inside one serialized write on this database,
            // so writers such as CatalogFileRowWriter wait until it ends. The count is taken on
            // the same connection after the upserts.
            var (result, fileCount) = await SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(dbPath, writeCt).ConfigureAwait(false);
                // Progress and indexed-file callbacks are tagged with folderPath, and
                // IsScanStopRequested is passed as the scanner's stop check.
                var scanner = new FileScanner(
                    connection,
                    _thumbnailService,
                    _fileMetadataService,
                    _visualFingerprintService,
                    _loggerFactory.CreateLogger<FileScanner>(),
                    (phase, processed, total) => OnScanProgress(folderPath, phase, processed, total),
                    (file, thumbnailPath, metadataReady) => OnFileIndexed(folderPath, file, thumbnailPath, metadataReady),
                    IsScanStopRequested,
                    rawMetadataQueue,
                    prioritizedRelativePaths);
                var scanResult = await scanner.ScanAndUpsertAsync(folderPath, writeCt).ConfigureAwait(false);
                var count = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM files", cancellationToken: writeCt)).ConfigureAwait(false);
                return (scanResult, count);
            }, scanToken).ConfigureAwait(false);

            // Rename handling runs after the write slot is released, using the scan result.
            await OnFilesRenamedAsync(folderPath, dbPath, result, scanToken).ConfigureAwait(false);

            if (IsCurrentFolder(folderPath))
            {
                Current!.FileCount = fileCount;
                // A scan that did not complete leaves the catalogue flagged for another scan.
                Current.NeedsRescan = !result.Completed;
            }

            // A count of zero may be an empty folder or unreadable media: the folder is probed
            // before the catalogue goes.
            if (fileCount == 0 &&
                await ProbeFolderMediaAsync(folderPath, scanToken).ConfigureAwait(false) == FolderMediaState.Empty)
            {
                await CleanupEmptyCatalogArtifactsAsync(folderPath, scanToken).ConfigureAwait(false);
            }

            _logger.LogInformation("[SCAN-LIFECYCLE] Incremental worker completed; scanRunId={ScanRunId}; folder={FolderPath}; fileCount={FileCount}; completed={Completed}; stopReason={StopReason}",
                scanRunId, folderPath, fileCount, result.Completed, result.StopReason);
            OnScanProgress(folderPath, GetTerminalScanPhase(result), 1, 1);
            // CatalogUpdated is raised only on this path; cancelled, unavailable or failed scans
            // raise no update.
            CatalogUpdated?.Invoke(this, folderPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a paused scan with zero counts, and NeedsRescan is left
            // unchanged.
            _logger.LogDebug("[SCAN] Incremental scan cancelled");
            OnScanProgress(folderPath, "Paused", 0, 0);
        }
        catch (Exception ex) when (TryGetUnavailableScanState(folderPath, ex, out _, out var phase, out _))
        {
            // Errors that TryGetUnavailableScanState classifies as an unavailable resource flag a
            // rescan and report the phase it returned; other errors fall to the next catch.
            if (IsCurrentFolder(folderPath)) Current!.NeedsRescan = true;
            _logger.LogWarning(ex, "[SCAN] Incremental resource unavailable for {FolderPath}", folderPath);
            OnScanProgress(folderPath, phase, 0, 0);
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so the follow-up handling below still
            // runs.
            _logger.LogError(ex, "[SCAN] Incremental scan failed");
        }
        finally
        {
            if (rawMetadataQueue is not null)
            {
                // Pending raw metadata work is aborted on every exit path, including cancellation
                // and failure.
                rawMetadataQueue.AbortPending();
                ClearActiveRawMetadataQueue(rawMetadataQueue);
            }

            lock (_incrementalScanStateLock)
            {
                // The marker is cleared only if it still names this folder (normalized,
                // case-insensitive), so a scan marked for another folder keeps its marker.
                if (string.Equals(_activeIncrementalScanFolderPath, NormalizeFolderPath(folderPath), StringComparison.OrdinalIgnoreCase))
                    _activeIncrementalScanFolderPath = null;
            }

            // Ended last, after the queue and active-folder cleanup.
            EndScanOperation();
        }

        // A follow-up queued while this scan ran starts only after the cleanup above.
        string? queuedFolderPath = null;
        List<string>? queuedPriorities = null;
        lock (_incrementalScanStateLock)
        {
            // A queued follow-up is taken only when no graceful stop was requested, it targets
            // this same normalized folder and it has at least one priority path; otherwise it
            // stays pending.
            if (!_gracefulStopRequested &&
                _pendingIncrementalScanFolderPath is not null &&
                string.Equals(_pendingIncrementalScanFolderPath, NormalizeFolderPath(folderPath), StringComparison.OrdinalIgnoreCase) &&
                _pendingIncrementalPriorities.Count > 0)
            {
                // Taken and cleared under the lock, so one queued request starts at most one
                // follow-up; e.g. paths A and B queued during the scan start one scan with both as
                // priorities.
                queuedFolderPath = _pendingIncrementalScanFolderPath;
                queuedPriorities = _pendingIncrementalPriorities.ToList();
                _pendingIncrementalScanFolderPath = null;
                _pendingIncrementalPriorities.Clear();
            }
        }

        // Started after the lock is released.
        if (queuedFolderPath is not null && queuedPriorities is { Count: > 0 })
            StartIncrementalScan(queuedFolderPath, queuedPriorities);
    }

    /// <summary>
    /// Compares with the current catalogue folder case-insensitively and without normalizing,
    /// unlike the active-folder checks, which normalize first.
    /// </summary>
    private bool IsCurrentFolder(string folderPath)
        => Current is { } current && string.Equals(current.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase);
}

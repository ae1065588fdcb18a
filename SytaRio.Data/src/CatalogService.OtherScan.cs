/*
 * Runs one incremental scan of a catalog folder and then, when paths were queued for the same
 * folder, starts a follow-up scan. Control passes through folder access, a cross-process scan lock
 * and a check that the folder is the current catalog. A missing database is then opened, unless
 * the folder is empty. The file scan runs inside a write slot serialized per database file, after
 * which renames are applied and the current catalog's file count and rescan flag are updated. The
 * `_scanResult`, `_rawMetadataQueue` and the active and pending scan fields carry state between
 * this method and its helpers, and the pending fields are read under `_incrementalScanStateLock`.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SytaRio.Core.Features.Catalog.Status;
using SytaRio.Core.Features.Filter;
using SytaRio.Core.Engine;
using SytaRio.Core.Engine.Decoding;
using SytaRio.Core.Engine.Hashing;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Caching;
using SytaRio.Data.Connection;
using SytaRio.Data.Migration;
using SytaRio.Data.Repositories;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    private async Task RunIncrementalScanAsync(string folderPath, CancellationToken scanToken, IReadOnlyList<string>? prioritizedRelativePaths)
    {
        // The run id only tags the lifecycle log lines, so that concurrent or repeated runs can be
        // told apart.
        var scanRunId = Interlocked.Increment(ref _nextIncrementalScanRunId);
        // Paired with `EndScanOperation` in the finally block, which runs for every exit from the
        // try, including the early returns.
        BeginScanOperation();
        try
        {
            // Folder access is held until the try block exits, so the catch and finally blocks run
            // after it is released.
            await using var folderAccess = await CatalogWorkAccess
                .AcquireFoldersAsync([folderPath], scanToken)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "[SCAN-LIFECYCLE] Incremental scan core start; scanRunId={ScanRunId}; folder={FolderPath}; priorityCount={PriorityCount}",
                scanRunId,
                folderPath,
                prioritizedRelativePaths?.Count ?? 0);

            // A null lock means another process is scanning this folder, so the current catalog is
            // only marked as needing a rescan and no work is done.
            using var processLock = CatalogProcessLock.TryAcquire(folderPath);
            if (processLock is null)
            {
                _logger.LogInformation(
                    "[SCAN-LIFECYCLE] Incremental scan core aborted before start; scanRunId={ScanRunId}; folder={FolderPath}; reason=lock-busy",
                    scanRunId,
                    folderPath);
                _logger.LogInformation(
                    "[SCAN] Incremental scan skipped because another process holds the scan lock for {FolderPath}",
                    folderPath);
                if (Current is not null
                    && string.Equals(Current.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    Current.NeedsRescan = true;
                }
                OnScanProgress(folderPath, "Another SytaRio instance is indexing this catalog", 0, 0);
                return;
            }

            // Takes a local snapshot of `Current` so that the checks below and `dbPath` all come
            // from the same catalog object.
            var current = Current;
            if (current is null || !string.Equals(current.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation(
                    "[SCAN-LIFECYCLE] Incremental scan core aborted before start; scanRunId={ScanRunId}; folder={FolderPath}; reason=current-catalog-mismatch",
                    scanRunId,
                    folderPath);
                _logger.LogDebug("[SCAN] Incremental scan skipped: current catalog differs");
                return;
            }

            var dbPath = current.DatabasePath;
            // Returning here throws no exception, so no "Paused" progress is reported for this
            // path.
            if (scanToken.IsCancellationRequested)
            {
                return;
            }
            // When the folder has no media, the catalog artifacts are cleaned up and no database
            // is created, which leaves the file count at 0.
            if (!File.Exists(dbPath))
            {
                _logger.LogInformation(
                    "[SCAN-LIFECYCLE] Incremental scan opening missing DB; scanRunId={ScanRunId}; folder={FolderPath}; dbPath={DatabasePath}",
                    scanRunId,
                    folderPath,
                    dbPath);
                var folderState = await ProbeFolderMediaAsync(folderPath, scanToken).ConfigureAwait(false);
                if (folderState == FolderMediaState.Empty)
                {
                    await CleanupEmptyCatalogArtifactsAsync(folderPath, scanToken).ConfigureAwait(false);
                    if (Current is not null
                        && string.Equals(Current.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Current.FileCount = 0;
                    }
                    return;
                }

                await OpenAsync(folderPath, scanToken).ConfigureAwait(false);
                // Re-reads `Current` after opening and gives up if it no longer refers to this
                // folder.
                current = Current;
                if (current is null || !string.Equals(current.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                dbPath = current.DatabasePath;
            }

            _logger.LogInformation(
                "[SCAN-LIFECYCLE] Incremental worker start; scanRunId={ScanRunId}; folder={FolderPath}; dbPath={DatabasePath}",
                scanRunId,
                folderPath,
                dbPath);

            // Clears the result of any earlier run, so that the rename, rescan-flag and progress
            // steps below only see a result from this run.
            _scanResult = null;
            // Each run gets a new queue that is registered as active, and the finally block looks
            // it up again by folder to abort and unregister it.
            _rawMetadataQueue = new RawMetadataWorkQueue(folderPath);
            SetActiveRawMetadataQueue(_rawMetadataQueue);

            // The delegate ignores its argument. The lease and the connection are disposed in
            // reverse order before the count is returned, so the write slot is released only after
            // the connection is closed.
            var newCount = await SqliteWriteCoordinator.RunSerializedAsync(
                dbPath,
                async _ =>
                {
                    int count;
                    await using (var foregroundLease = await SqliteConnectionFactory.AcquireForegroundLeaseAsync(dbPath, scanToken).ConfigureAwait(false))
                    await using (var connection = await SqliteConnectionFactory.OpenConnectionAsync(dbPath, scanToken).ConfigureAwait(false))
                    {
                        count = await ScanFilesIntoConnectionAsync(connection, folderPath, scanToken, prioritizedRelativePaths).ConfigureAwait(false);
                    }

                    return count;
                },
                scanToken).ConfigureAwait(false);

            if (_scanResult is not null)
            {
                // Renames are handled after the serialized scan has finished and its connection
                // has been closed.
                await OnFilesRenamedAsync(folderPath, dbPath, _scanResult, scanToken).ConfigureAwait(false);
            }

            if (Current is not null && string.Equals(Current.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
            {
                Current.FileCount = newCount;
                // A missing result counts as incomplete. A null `_scanResult` gives `null !=
                // true`, so `NeedsRescan` is set to true, and only `Completed == true` clears the
                // flag.
                Current.NeedsRescan = _scanResult?.Completed != true;
            }

            // A scan that indexed nothing is followed by a second probe, and the artifacts are
            // removed only when the folder really holds no media.
            if (newCount == 0)
            {
                var folderState = await ProbeFolderMediaAsync(folderPath, scanToken).ConfigureAwait(false);
                if (folderState == FolderMediaState.Empty)
                {
                    await CleanupEmptyCatalogArtifactsAsync(folderPath, scanToken).ConfigureAwait(false);
                }
            }

            _logger.LogInformation(
                "[SCAN-LIFECYCLE] Incremental worker completed; scanRunId={ScanRunId}; folder={FolderPath}; newCount={NewCount}; completed={Completed}; stopReason={StopReason}",
                scanRunId,
                folderPath,
                newCount,
                _scanResult?.Completed,
                _scanResult?.StopReason);
            OnScanProgress(folderPath, _scanResult is null ? "Complete" : GetTerminalScanPhase(_scanResult), 1, 1);
            CatalogUpdated?.Invoke(this, folderPath);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation(
                "[SCAN-LIFECYCLE] Incremental scan core cancelled; scanRunId={ScanRunId}; folder={FolderPath}",
                scanRunId,
                folderPath);
            _logger.LogDebug("[SCAN] Incremental scan cancelled");
            OnScanProgress(folderPath, "Paused", 0, 0);
        }
        catch (Exception ex) when (TryGetUnavailableScanState(folderPath, ex, out var unavailablePhase, out var message, out _))
        {
            if (Current is not null
                && string.Equals(Current.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
            {
                Current.NeedsRescan = true;
            }
            _logger.LogWarning(ex, "[SCAN] Incremental resource unavailable for {FolderPath}", folderPath);
            OnScanProgress(folderPath, message, 0, 0);
        }
        catch (Exception ex)
        {
            // Other failures are only logged, and they change neither `NeedsRescan` nor the
            // progress phase.
            _logger.LogError(ex, "[SCAN] Incremental scan failed");
        }
        finally
        {
            _logger.LogInformation(
                "[SCAN-LIFECYCLE] Incremental scan core finally-entered; scanRunId={ScanRunId}; folder={FolderPath}",
                scanRunId,
                folderPath);
            // Pending raw-metadata work is aborted whatever the outcome, so nothing from this run
            // stays queued.
            var queue = GetActiveRawMetadataQueue(folderPath);
            queue?.AbortPending();
            if (queue is not null)
            {
                ClearActiveRawMetadataQueue(queue);
            }
            lock (_incrementalScanStateLock)
            {
                // The marker is cleared only if it still names this folder in normalized form, so
                // a marker set for another folder is kept.
                if (string.Equals(_activeIncrementalScanFolderPath, NormalizeFolderPath(folderPath), StringComparison.OrdinalIgnoreCase))
                {
                    _activeIncrementalScanFolderPath = null;
                }
            }

            _logger.LogInformation(
                "[SCAN-LIFECYCLE] Incremental scan core end; scanRunId={ScanRunId}; folder={FolderPath}",
                scanRunId,
                folderPath);
            EndScanOperation();
        }

        // The follow-up is handled after the finally block, so `EndScanOperation` and the marker
        // clearing are done before a new scan starts.
        string? queuedFolderPath = null;
        IReadOnlyList<string>? queuedPriorities = null;
        lock (_incrementalScanStateLock)
        {
            // A follow-up needs three things: no graceful stop, pending priorities for this same
            // folder, and at least one such path. Pending paths for another folder are left in
            // place.
            if (!_gracefulStopRequested
                && _pendingIncrementalScanFolderPath is not null
                && string.Equals(_pendingIncrementalScanFolderPath, NormalizeFolderPath(folderPath), StringComparison.OrdinalIgnoreCase)
                && _pendingIncrementalPriorities.Count > 0)
            {
                queuedFolderPath = _pendingIncrementalScanFolderPath;
                // The paths are copied and the pending list is cleared under the lock, so the same
                // paths cannot be taken by two runs.
                queuedPriorities = _pendingIncrementalPriorities.ToList();
                _pendingIncrementalScanFolderPath = null;
                _pendingIncrementalPriorities.Clear();
            }
        }

        if (!string.IsNullOrWhiteSpace(queuedFolderPath)
            && queuedPriorities is { Count: > 0 })
        {
            _logger.LogInformation(
                "[SCAN-LIFECYCLE] Scheduling queued follow-up scan; folder={FolderPath}; priorityCount={PriorityCount}",
                queuedFolderPath,
                queuedPriorities.Count);
            // Started outside the lock with the copied list.
            StartIncrementalScan(queuedFolderPath!, queuedPriorities);
        }
    }
}

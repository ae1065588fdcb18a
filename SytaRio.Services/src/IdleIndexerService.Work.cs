/*
 * Runs the single units of idle-indexing work, and each unit that starts follows the same bracket.
 * It creates a token source linked to the caller's token and publishes it with BeginWork under
 * _stateLock. It then does the work, and in finally calls EndWork and RaiseStateChanged.
 * CancelCurrentWork stops the running work only through what BeginWork stored: the token source
 * and, for catalog work, the catalog service. A cancellation of the linked source while the
 * caller's token is still intact is logged as a yield or a cancel; a cancelled caller token
 * propagates. Results are written to per-folder resource state, the folder map, the catalog search
 * state or the device map records.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// The units of work one idle run hands out: a catalog scan, a search index rebuild, a visual
/// fingerprint or content hash backfill batch, and a device map slice. Each marks the service busy
/// with its folder and its own cancellation source, so a folder delete or a folder-tree yield can
/// stop it.
/// </summary>
public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    /// <summary>
    /// Asks the running catalog scan to stop gracefully, then cancels the current work's token.
    /// </summary>
    private void CancelCurrentWork()
    {
        // The two fields are copied under the lock, so the stop request and Cancel, which runs
        // registered callbacks, execute outside it while the work may be calling EndWork on the
        // same lock.
        CancellationTokenSource? workCts;
        CatalogService? catalogService;
        lock (_stateLock)
        {
            workCts = _currentWorkCts;
            catalogService = _currentCatalogService;
        }

        try
        {
            // The running scan is asked to stop before its token is cancelled. A failure here is
            // only logged at debug level, so it never prevents the cancel below.
            catalogService?.RequestGracefulStop();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[IDLE-INDEXER] Could not request catalog scan stop");
        }

        try
        {
            workCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The work finished and released its token source meanwhile.
        }
    }

    /// <summary>
    /// Opens the folder's catalog in a catalog service of its own (the user's open catalog is left
    /// alone), scans it when it needs a rescan or when forced, runs maintenance when due, and
    /// records the outcome in the resource state and the folder map. A scan that changed rows
    /// marks a ready search index stale so the next idle run rebuilds it. Failures are recorded;
    /// only a manual folder reindex passes them on to its caller.
    /// </summary>
    private async Task ProcessCatalogAsync(
        string folderPath,
        string trigger,
        CancellationToken ct,
        IProgress<ScanProgressEventArgs>? progress = null,
        bool forceRescan = false)
    {
        // The normalized path keys the resource state, the folder map entry and the busy state, so
        // every call below uses it instead of the raw argument.
        var normalizedPath = NormalizePath(folderPath);
        // The linked source lets CancelCurrentWork stop only this work without touching the
        // caller's token, while a cancelled caller token still cancels it.
        using var workCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var catalogService = new CatalogService(
            _libraryService,
            _thumbnailService,
            _fileMetadataService,
            _visualFingerprintService,
            _searchIndexService,
            _loggerFactory.CreateLogger<CatalogService>(),
            _loggerFactory,
            _fileHashService);
        // The delegate reports a stop when this work's token is cancelled or when
        // ShouldContinueIdleWork rejects the trigger, so a user returning can end an idle scan
        // without any cancellation.
        catalogService.ScanStopRequested = () => workCts.IsCancellationRequested || !ShouldContinueIdleWork(trigger);
        // The handler is kept in a variable so that finally can detach the very same delegate;
        // with no progress sink nothing is attached or detached.
        EventHandler<ScanProgressEventArgs>? forwardProgress = progress is null ? null : (_, e) => progress.Report(e);
        if (forwardProgress is not null)
            catalogService.ScanProgress += forwardProgress;

        // Kind None with the folder and this catalog service registered, so CancelCurrentWork can
        // reach both the scan's graceful stop and the token source.
        BeginWork(IdleIndexerWorkKind.None, normalizedPath, null, workCts, catalogService);
        await UpdateResourceStateAsync(normalizedPath, state => state.LastAttemptUtc = DateTime.UtcNow, ct);
        await WriteLogAsync($"Catalog work started: path={normalizedPath}, trigger={trigger}, forceRescan={forceRescan}");

        // Of the cancellations, only one from the linked source with the caller's token intact is
        // caught as a yield below; a cancelled caller token propagates with nothing recorded.
        try
        {
            // The open uses the linked token, so a yield during opening already lands in the yield
            // handler.
            var catalogState = await catalogService.OpenAsync(normalizedPath, workCts.Token);
            var states = await LoadStatesAsync(workCts.Token);
            // States are matched case-insensitively on folder path; a folder with no stored state
            // gives null, and that alone forces a scan below.
            var previous = states.FirstOrDefault(item => string.Equals(item.FolderPath, normalizedPath, StringComparison.OrdinalIgnoreCase));
            // A catalog never scanned to the end, or whose row count differs from the disk, is
            // scanned; otherwise only a forced run scans it again.
            var needsScan = forceRescan
                            || catalogState.NeedsRescan
                            || previous?.LastSuccessUtc is null
                            || previous.LastIncompleteUtc is not null;

            // Stays null when no scan runs; the final log then reports the catalog as up to date
            // instead of printing counts.
            FileScanResult? result = null;
            if (needsScan)
            {
                result = await catalogService.ScanAsync(workCts.Token);
            }

            // An incomplete scan records no success. Storage, network or device loss marks the
            // resource unavailable; any other stop sets LastIncompleteUtc and resumePending, so
            // needsScan is true on the next run.
            if (result is { Completed: false })
            {
                if (result.StopReason is FileScanStopReason.NetworkResourceUnavailable
                    or FileScanStopReason.StorageUnavailable
                    or FileScanStopReason.StorageDeviceUnavailable)
                {
                    // A missing stop message is stored as an empty string here, while the folder
                    // map receives a fixed English text instead.
                    await MarkResourceUnavailableAsync(normalizedPath, result.StopMessage ?? string.Empty, ct);
                    await UpdateMappedFolderIndexStateAsync(normalizedPath, success: false, error: result.StopMessage ?? "Resource became unavailable.", ct);
                }
                else
                {
                    await UpdateResourceStateAsync(normalizedPath, state => state.LastIncompleteUtc = DateTime.UtcNow, ct);
                    await UpdateMappedFolderIndexStateAsync(normalizedPath, success: false, error: null, ct, resumePending: true);
                }

                await WriteLogAsync($"Catalog scan incomplete: path={normalizedPath}, trigger={trigger}, reason={result.StopReason}, message={result.StopMessage}");
                // Returning skips maintenance and the success bookkeeping; finally still ends the
                // work, closes the catalog and raises the state change.
                return;
            }

            // Any changed row marks a Ready search index stale; for example 3 new and nothing else
            // gives 3 > 0, while a scan with all four lists empty leaves the index as it is.
            if (result is not null
                && result.New.Count + result.Modified.Count + result.Deleted.Count + result.Renamed.Count > 0)
            {
                await MarkSearchIndexStaleAsync(catalogState.Id, ct);
            }

            var maintenanceRan = false;
            // Maintenance runs only when due and the trigger may still proceed. Removing
            // missing-file records changes indexed content, which is why a non-zero count marks
            // the index stale again.
            if (await IsMaintenanceDueAsync(normalizedPath, trigger, ct) && ShouldContinueIdleWork(trigger))
            {
                var maintenance = await catalogService.RunMaintenanceAsync(workCts.Token);
                maintenanceRan = true;
                await WriteLogAsync($"Catalog maintenance: path={normalizedPath}, deletedMissing={maintenance.DeletedMissingFileRecords}, deletedThumbnails={maintenance.DeletedOrphanedThumbnails}, bytesBefore={maintenance.DatabaseBytesBefore}, bytesAfter={maintenance.DatabaseBytesAfter}");
                if (maintenance.DeletedMissingFileRecords > 0)
                    await MarkSearchIndexStaleAsync(catalogState.Id, ct);
            }

            // Success clears every failure and pending marker at once; LastMaintenanceUtc is
            // stamped only when maintenance ran in this call.
            await UpdateResourceStateAsync(normalizedPath, state =>
            {
                state.LastSuccessUtc = DateTime.UtcNow;
                state.LastIncompleteUtc = null;
                state.PriorityQueuedAtUtc = null;
                state.NextUnavailableProbeUtc = null;
                state.LastError = null;
                if (maintenanceRan)
                    state.LastMaintenanceUtc = DateTime.UtcNow;
            }, ct);
            await UpdateMappedFolderIndexStateAsync(normalizedPath, success: true, error: null, ct);
            await WriteLogAsync(result is null
                ? $"Catalog up to date: path={normalizedPath}, trigger={trigger}"
                : $"Catalog scan completed: path={normalizedPath}, trigger={trigger}, new={result.New.Count}, modified={result.Modified.Count}, deleted={result.Deleted.Count}, renamed={result.Renamed.Count}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The work was cancelled for a folder delete or a folder-tree yield: it resumes later.
            await UpdateResourceStateAsync(normalizedPath, state => state.LastIncompleteUtc = DateTime.UtcNow, CancellationToken.None);
            await WriteLogAsync($"Catalog work yielded: path={normalizedPath}, trigger={trigger}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Idle indexer catalog work failed for {FolderPath}", normalizedPath);
            // A failure classified as storage loss marks the resource unavailable. Any other
            // failure stores the message and, when TryGetDisableReason returns a reason, also
            // disables the folder with that reason and time.
            if (StorageAvailabilityHelper.TryClassifyUnavailable(normalizedPath, ex, out _, out _, out var unavailableMessage))
            {
                // The failure bookkeeping uses CancellationToken.None, so it is written even if
                // the caller's token is cancelled meanwhile.
                await MarkResourceUnavailableAsync(normalizedPath, unavailableMessage, CancellationToken.None);
            }
            else
            {
                var disableReason = TryGetDisableReason(ex);
                await UpdateResourceStateAsync(normalizedPath, state =>
                {
                    state.LastError = ex.Message;
                    if (disableReason is not null)
                    {
                        state.IsEnabled = false;
                        state.DisabledReason = disableReason;
                        state.DisabledAtUtc = DateTime.UtcNow;
                    }
                }, CancellationToken.None);
            }

            await UpdateMappedFolderIndexStateAsync(normalizedPath, success: false, error: ex.Message, CancellationToken.None);
            await WriteLogAsync($"Catalog work failed: path={normalizedPath}, trigger={trigger}, error={ex.GetType().Name}: {ex.Message}");
            // The desktop's folder reindex reports the failure to the user.
            if (string.Equals(trigger, "manual-folder", StringComparison.OrdinalIgnoreCase))
                throw;
        }
        finally
        {
            // The handler is detached before the using declaration disposes the service, so no
            // later scan event reaches the caller's progress sink.
            if (forwardProgress is not null)
                catalogService.ScanProgress -= forwardProgress;
            // EndWork clears the busy state only while it still holds this token source, so a
            // newer unit registered meanwhile stays visible.
            EndWork(workCts);
            try
            {
                // Closing uses CancellationToken.None so the catalog is closed after a yield too;
                // a close failure is only logged, so RaiseStateChanged still runs.
                await catalogService.CloseAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not close the idle indexer catalog for {FolderPath}", normalizedPath);
            }

            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Rebuilds one catalog's search index through the rebuild job, publishing its progress for
    /// snapshots. A failed rebuild leaves the state the job recorded and is only logged.
    /// </summary>
    private async Task ProcessSearchIndexRebuildAsync(LibraryCatalog catalog, string trigger, CancellationToken ct)
    {
        var folderPath = NormalizePath(catalog.FolderPath);
        using var workCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A starting entry at 0 percent is published before BeginWork raises the state change, so
        // any snapshot taken meanwhile already shows the rebuild.
        _searchIndexProgressByCatalog[catalog.CatalogId] = new SearchIndexProgressState(0, 0, 0, "starting");
        // The folder is passed both as the busy folder and as the rebuild catalog path; without a
        // catalog service, CancelCurrentWork can only cancel the token.
        BeginWork(IdleIndexerWorkKind.SearchIndex, folderPath, folderPath, workCts, null);
        await WriteLogAsync($"Search index rebuild started: catalogId={catalog.CatalogId}, path={folderPath}, trigger={trigger}");

        // Reported on the job's own thread, so the progress entry is removed only after the last
        // report.
        var progress = new InlineProgress<SearchIndexRebuildProgress>(update =>
        {
            // Percent is rounded and clamped to 0..100, and is 0 when the total is not positive;
            // for example 37 of 120 files gives 30.83, rounded to 31.
            var percent = update.TotalFiles <= 0 ? 0 : Math.Clamp((int)Math.Round(update.ProcessedFiles * 100.0 / update.TotalFiles), 0, 100);
            _searchIndexProgressByCatalog[update.CatalogId] = new SearchIndexProgressState(percent, update.ProcessedFiles, update.TotalFiles, update.Phase);
            RaiseStateChanged();
        });

        try
        {
            var result = await _searchIndexRebuildJob.RunAsync(catalog, progress, workCts.Token);
            await WriteLogAsync($"Search index rebuild completed: catalogId={catalog.CatalogId}, indexed={result.IndexedFiles}, total={result.TotalFiles}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            await WriteLogAsync($"Search index rebuild cancelled: catalogId={catalog.CatalogId}, path={folderPath}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Search index rebuild failed for catalog {CatalogId}", catalog.CatalogId);
            await WriteLogAsync($"Search index rebuild failed: catalogId={catalog.CatalogId}, error={ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _searchIndexProgressByCatalog.TryRemove(catalog.CatalogId, out _);
            EndWork(workCts);
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Computes the still-image fingerprints of one batch and stores them in one transaction. A
    /// file that is gone or yields no fingerprint is left for a later pass.
    /// </summary>
    private async Task ProcessVisualFingerprintBackfillAsync(
        LibraryCatalog catalog,
        IReadOnlyList<VisualFingerprintBackfillCandidate> items,
        string trigger,
        CancellationToken ct)
    {
        var folderPath = NormalizePath(catalog.FolderPath);
        using var workCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Kind None with no rebuild path and no catalog service, so the folder shows as busy and
        // the batch can be stopped only through its token.
        BeginWork(IdleIndexerWorkKind.None, folderPath, null, workCts, null);
        try
        {
            var records = new List<VisualFingerprintRecord>(items.Count);
            foreach (var item in items)
            {
                // Breaking out when idle work should stop still stores the fingerprints gathered
                // so far below, whereas a cancelled token throws and stores none of them.
                if (!ShouldContinueIdleWork(trigger))
                    break;
                workCts.Token.ThrowIfCancellationRequested();

                // The relative path is joined to the catalog's folder path as stored, not to the
                // normalized one.
                var filePath = Path.Combine(catalog.FolderPath, item.RelativePath);
                if (!StorageAvailabilityHelper.FileExistsSafe(filePath))
                    continue;

                try
                {
                    // A null result means no fingerprint; the file gets no record and stays a
                    // candidate for a later batch.
                    var fingerprint = await _visualFingerprintService.ComputeImageFingerprintsAsync(filePath, null, workCts.Token);
                    if (fingerprint is null)
                        continue;

                    // Every record gets a fresh id; FingerprintType is image and TimestampMs is
                    // null for these still-image fingerprints.
                    records.Add(new VisualFingerprintRecord
                    {
                        Id = Guid.NewGuid(),
                        MediaFileId = item.FileId,
                        FingerprintType = "image",
                        FingerprintProfile = fingerprint.FingerprintProfile,
                        TimestampMs = null,
                        DHash64 = fingerprint.DHash64,
                        PHash64 = fingerprint.PHash64,
                        SourceWidth = fingerprint.SourceWidth,
                        SourceHeight = fingerprint.SourceHeight,
                        CreatedAtUtc = DateTime.UtcNow
                    });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any per-file failure other than cancellation is logged at debug level and
                    // the file is skipped; cancellation leaves the loop.
                    _logger.LogDebug(ex, "Visual fingerprint backfill skipped {FilePath}", filePath);
                }
            }

            // Called even when no record was gathered, with the linked token, so a cancel during
            // the write counts as a yield.
            await PersistVisualFingerprintBackfillBatchAsync(catalog.DbPath, records, workCts.Token);
            // The backfill time and the cleared error are written only after the batch was stored.
            await UpdateResourceStateAsync(folderPath, state =>
            {
                state.LastFingerprintBackfillUtc = DateTime.UtcNow;
                state.LastError = null;
            }, ct);
            await WriteLogAsync($"Visual fingerprint backfill: trigger={trigger}, path={folderPath}, candidates={items.Count}, stored={records.Count}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            await WriteLogAsync($"Visual fingerprint backfill cancelled: path={folderPath}");
        }
        finally
        {
            EndWork(workCts);
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Hashes the content of one batch of files and stores each hash on its row. A file that is
    /// gone or cannot be hashed keeps its empty hash.
    /// </summary>
    private async Task ProcessContentHashBackfillAsync(
        LibraryCatalog catalog,
        IReadOnlyList<string> relativePaths,
        string trigger,
        CancellationToken ct)
    {
        // Without a hash service the method returns before BeginWork, so no busy state is
        // published and no time is stamped.
        if (_fileHashService is null)
            return;

        var folderPath = NormalizePath(catalog.FolderPath);
        using var workCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        BeginWork(IdleIndexerWorkKind.None, folderPath, null, workCts, null);
        try
        {
            var hashed = 0;
            foreach (var relativePath in relativePaths)
            {
                // Hashes are written row by row, so both stopping here and cancelling keep every
                // row already written.
                if (!ShouldContinueIdleWork(trigger))
                    break;
                workCts.Token.ThrowIfCancellationRequested();

                var filePath = Path.Combine(catalog.FolderPath, relativePath);
                if (!StorageAvailabilityHelper.FileExistsSafe(filePath))
                    continue;

                try
                {
                    var contentHash = await _fileHashService.ComputeContentHashAsync(filePath, workCts.Token);
                    // A null hash means nothing was computed; the row is left untouched and is not
                    // counted.
                    if (contentHash is null)
                        continue;

                    // The row is written as soon as its hash exists; only then does the counter
                    // for the log grow.
                    await CatalogFileRowWriter.WriteHashesAsync(catalog.DbPath, relativePath, contentHash, pixelSha256: null, workCts.Token);
                    hashed++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "Content hash backfill skipped {FilePath}", filePath);
                }
            }

            await UpdateResourceStateAsync(folderPath, state =>
            {
                state.LastContentHashBackfillUtc = DateTime.UtcNow;
                state.LastError = null;
            }, ct);
            await WriteLogAsync($"Content hash backfill: trigger={trigger}, path={folderPath}, candidates={relativePaths.Count}, hashed={hashed}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            await WriteLogAsync($"Content hash backfill cancelled: path={folderPath}");
        }
        finally
        {
            EndWork(workCts);
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Maps up to <see cref="DeviceMapFoldersPerCycle"/> folders from the device's frontier,
    /// breadth first, storing an entry per folder and queueing its children. An emptied frontier
    /// completes the generation until the device's map expires.
    /// </summary>
    private async Task ProcessDeviceMapSliceAsync(IdleIndexerDeviceMap deviceMap, string trigger, DateTime nowUtc, CancellationToken ct)
    {
        // The map is prepared before BeginWork and outside the try, with the same nowUtc that
        // later stamps the entries and LastSeenUtc.
        PrepareDeviceMapForProcessing(deviceMap, nowUtc);
        using var workCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Kind Discovery, with the device root as the busy folder.
        BeginWork(IdleIndexerWorkKind.Discovery, deviceMap.RootPath, null, workCts, null);
        var mapped = 0;
        try
        {
            // Existing entries are indexed by folder path ignoring case; when several share a path
            // that way, the first one is kept.
            var existingEntries = (await _libraryService.GetIdleIndexerFolderMapsByDeviceAsync(deviceMap.DeviceKey, workCts.Token))
                .GroupBy(entry => entry.FolderPath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The stored frontier becomes a FIFO queue, so folders are visited breadth first and
            // children wait behind their siblings.
            var frontier = new Queue<string>(deviceMap.FrontierPaths);
            var updatedEntries = new List<IdleIndexerFolderMapEntry>();

            // Each dequeued folder counts toward DeviceMapFoldersPerCycle, even one then skipped;
            // with a cap of 50 and 20 excluded folders, at most 30 entries are built.
            while (frontier.Count > 0 && mapped < DeviceMapFoldersPerCycle && ShouldContinueIdleWork(trigger))
            {
                workCts.Token.ThrowIfCancellationRequested();
                var folder = frontier.Dequeue();
                mapped++;
                // An excluded or vanished folder gets no entry, its children are never queued, and
                // LastCompletedPath is not moved to it.
                if (ShouldExcludeFolderFromMap(folder, deviceMap.RootPath) || !StorageAvailabilityHelper.DirectoryExistsSafe(folder))
                    continue;

                try
                {
                    var (entry, childFolders) = BuildFolderMapEntry(folder, deviceMap, existingEntries, nowUtc);
                    updatedEntries.Add(entry);
                    foreach (var child in childFolders)
                    {
                        // Children are filtered for exclusion before queueing, while their
                        // existence is checked only when they are dequeued.
                        if (!ShouldExcludeFolderFromMap(child, deviceMap.RootPath))
                            frontier.Enqueue(child);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    await WriteLogAsync($"Device map skipped folder: path={folder}, error={ex.Message}");
                }

                deviceMap.LastCompletedPath = NormalizePath(folder);
            }

            // All built entries go to storage in one upsert, and only when at least one was built.
            if (updatedEntries.Count > 0)
                await _libraryService.UpsertIdleIndexerFolderMapsAsync(updatedEntries, workCts.Token);

            // The remaining queue, newly found children included, becomes the frontier the next
            // slice starts from.
            deviceMap.FrontierPaths = frontier.ToArray();
            deviceMap.LastSeenUtc = nowUtc;
            // An empty frontier completes the generation with an expiry of completion time plus
            // the drive type's TTL; a 7-day TTL completed at noon expires at noon seven days
            // later.
            if (frontier.Count == 0)
            {
                var completedUtc = DateTime.UtcNow;
                deviceMap.State = IdleIndexerDeviceMapState.Completed;
                deviceMap.LastMapCompletedUtc = completedUtc;
                deviceMap.MapExpiryUtc = completedUtc.Add(GetDeviceMapTtl(deviceMap.DriveType));
            }

            // The device map is stored after every slice that did not throw, whether complete or
            // partial.
            await _libraryService.UpsertIdleIndexerDeviceMapsAsync([deviceMap], workCts.Token);
            await WriteLogAsync($"Device map slice: device={deviceMap.DeviceKey}, trigger={trigger}, folders={mapped}, stored={updatedEntries.Count}, frontier={frontier.Count}, state={deviceMap.State}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            await WriteLogAsync($"Device map slice cancelled: device={deviceMap.DeviceKey}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure puts the map in Error with its message and stores it with
            // CancellationToken.None; a cancelled caller token still propagates.
            deviceMap.State = IdleIndexerDeviceMapState.Error;
            deviceMap.LastError = ex.Message;
            await _libraryService.UpsertIdleIndexerDeviceMapsAsync([deviceMap], CancellationToken.None);
            await WriteLogAsync($"Device map slice failed: device={deviceMap.DeviceKey}, error={ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            EndWork(workCts);
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// A catalog whose search index is built is marked stale, so the pending-rebuild pass picks
    /// it up; one never built is already pending and one building is left alone.
    /// </summary>
    private async Task MarkSearchIndexStaleAsync(Guid catalogId, CancellationToken ct)
    {
        var state = await _libraryService.EnsureCatalogSearchStateAsync(catalogId, ct);
        // Only Ready becomes Stale; the built time and index version are carried over unchanged.
        if (state.SearchIndexState != CatalogSearchIndexState.Ready)
            return;

        await _libraryService.SetCatalogSearchStateAsync(catalogId, CatalogSearchIndexState.Stale, state.LastBuiltUtc, state.SearchIndexVersion, ct);
    }

    /// <summary>
    /// Publishes the unit as current under _stateLock, replacing whatever was registered, stamps
    /// _lastCycleUtc, and raises the state change outside the lock.
    /// </summary>
    private void BeginWork(
        IdleIndexerWorkKind kind,
        string folderPath,
        string? searchRebuildCatalogPath,
        CancellationTokenSource workCts,
        CatalogService? catalogService)
    {
        lock (_stateLock)
        {
            _isBusy = true;
            _currentWorkKind = kind;
            _currentFolderPath = folderPath;
            _currentSearchRebuildCatalogPath = searchRebuildCatalogPath;
            _currentWorkCts = workCts;
            _currentCatalogService = catalogService;
            _lastCycleUtc = DateTime.UtcNow;
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Clears the busy state when it still belongs to the work that owns <paramref name="workCts"/>.
    /// </summary>
    private void EndWork(CancellationTokenSource workCts)
    {
        lock (_stateLock)
        {
            // The reference check keeps a finishing unit from clearing a newer unit's busy state;
            // no state change is raised here, so callers raise it after.
            if (!ReferenceEquals(_currentWorkCts, workCts))
                return;

            _isBusy = false;
            _currentWorkKind = IdleIndexerWorkKind.None;
            _currentFolderPath = null;
            _currentSearchRebuildCatalogPath = null;
            _currentWorkCts = null;
            _currentCatalogService = null;
        }
    }

    /// <summary>
    /// Reports on the caller's thread, unlike <see cref="Progress{T}"/>.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

/*
 * Handles the idle indexer's search-index side and its per-folder state: persisted folder state is
 * copied, changed by the caller and written back, while a background loop polls
 * foreground/background mode every two seconds and cancels the shared pause token on each switch.
 * After an idle scan, the catalog is marked as pending or a priority search rebuild is started.
 * That rebuild is deduplicated per catalog through a concurrent key set, starts after an
 * eight-second delay, and runs in a supervisor loop. The loop stops for stop requests, exclusion
 * or cancellation, and otherwise retries while progress stays incomplete. Progress reports go into
 * a per-catalog progress map that the retry decision reads.
 */
using SytaRio.AI.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Utilities;
using SytaRio.Data;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
namespace SytaRio.Services;
public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    /// <summary>
    /// Static, so every service instance shares one monitor; the supervisor reads its current
    /// activity score when it closes out a folder after a rebuild that ended early.
    /// </summary>
    private static readonly IdleIndexerActivityMonitor ActivityMonitor = new();
    /// <summary>
    /// Finds the stored snapshot whose folder matches normalizedPath and copies it field by field
    /// into a new persisted record, or starts from defaults when there is none. It then lets the
    /// caller change that record and writes it back in one update, so callers only state what
    /// changes.
    /// </summary>
    private void ResetIdleIndexerStatePersisted(
        LibraryCatalog catalog,
        String normalizedPath,
        Action<IdleIndexerResourceStatePersisted> mutateState)
    {
        var resources = _catalogService.ListIdleIndexerResourceSnapshots(catalog.CatalogId);
        // PathUtility.PathsEqual is used rather than plain string equality, and the first match
        // wins if several snapshots compare equal.
        var existing = resources.FirstOrDefault(item => PathUtility.PathsEqual(item.FolderPath, normalizedPath));
        // A stored ResourcePath is kept as is; one is built from the catalog root only when the
        // stored value is null.
        var resourcePath = existing?.ResourcePath
            ?? BuildIdleIndexerResourcePath(catalog.RootPath, normalizedPath);
        var state = existing is null
            ? CreateDefaultPersistedState(catalog, normalizedPath, 10)
            : new IdleIndexerResourceStatePersisted
            {
                CatalogId = existing.CatalogId,
                FolderPath = existing.FolderPath,
                ResourcePath = resourcePath,
                IsEnabled = existing.IsEnabled,
                DisabledReason = existing.DisabledReason,
                DisabledAtUtc = existing.DisabledAtUtc,
                LastAttemptUtc = existing.LastAttemptUtc,
                LastSuccessUtc = existing.LastSuccessUtc,
                LastIncompleteUtc = existing.LastIncompleteUtc,
                LastCancelledUtc = existing.LastCancelledUtc,
                LastError = existing.LastError,
                LastMaintenanceUtc = existing.LastMaintenanceUtc,
                LastFingerprintBackfillUtc = existing.LastFingerprintBackfillUtc,
                LastContentHashBackfillUtc = existing.LastContentHashBackfillUtc,
                NextUnavailableProbeUtc = existing.NextUnavailableProbeUtc,
                MaintenancePeriodDays = existing.MaintenancePeriodDays,
                ExpectedItems = existing.ExpectedItems,
                ProcessedItems = existing.ProcessedItems,
                PriorityQueuedAtUtc = existing.PriorityQueuedAtUtc
            };

        // The callback runs after the copy, so anything it sets overrides the stored values in the
        // single write below.
        mutateState(state);

        _catalogService.UpdateIdleIndexerResourceState(state);
    }

    /// <summary>
    /// Logs the pause and raises StateChanged with no arguments; the null-conditional invoke makes
    /// the call harmless when nothing is subscribed.
    /// </summary>
    private async Task ReportScanTemporarilyPausedForSearchAsync(LibraryCatalog catalog, String trigger)
    {
        await WriteLogAsync($"Idle scan paused temporarily for search readiness: catalogId={catalog.CatalogId}, trigger={trigger}, scanEnabled={catalog.FolderContentScanEnabled}");

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The token passed to Task.Run only stops the loop from starting if it is already cancelled;
    /// after that the loop watches the same token itself.
    /// </summary>
    private void StartProcessControlMonitor()
    {
        _processControlMonitorTask = Task.Run(ProcessControlLoopAsync, _processControlMonitorCts.Token);
    }

    private async Task ProcessControlLoopAsync()
    {
        var token = _processControlMonitorCts.Token;
        // Tracks whether the foreground pause has already been issued, so each switch between
        // modes is logged and acted on once rather than every two seconds.
        var pauseListened = false;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (!pauseListened && PerformanceMode.IsForeground)
                {
                    await WriteLogAsync("Foreground detected. Pausing idle scan and deferred work.");

                    // Cancelling _pauseCts is how running idle work is told to pause; the
                    // null-conditional skips this when no pause source exists yet.
                    _pauseCts?.Cancel();
                    pauseListened = true;
                }
                else if (pauseListened && PerformanceMode.IsBackground)
                {
                    // Going back to background cancels the pause source again instead of resuming
                    // anything, which matches the log line: I/O stays stopped until the next idle
                    // cycle starts.
                    _pauseCts?.Cancel();
                    pauseListened = false;
                    await WriteLogAsync("Background mode restored. I/O remains paused until the next idle cycle.");
                }

                // Passing the token makes shutdown end the wait at once; the cancellation
                // exception this throws is what the catch below turns into a loop exit.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Chooses one of four outcomes from the catalog's last idle-scan result. If the index is
    /// ready, the pending entry is cleared. If the scan is incomplete, a pending reason is
    /// recorded. If the scan is completed, a pending reason is recorded and a rebuild is started.
    /// Any other result changes nothing. Example: LastResult "Completed" with LastSuccessUtc and
    /// LastIncompleteUtc both set gives done=true and incomplete=false, so a rebuild is started.
    /// </summary>
    private async Task UpdateSearchIndexStatusAsync(
        LibraryCatalog catalog)
    {
        var searchIndexDone = IsSearchIndexReady(catalog);
        if (searchIndexDone)
        {
            _searchIndexingPendingByCatalog.TryRemove(
                catalog.CatalogId,
                out _);
            return;
        }

        // Both parts are required, so a "Completed" result with no success time counts as not
        // done.
        var done = catalog.IdleIndexerLastResult == "Completed"
            && catalog.IdleIndexerLastSuccessUtc.HasValue;

        // An "Incomplete" result counts as incomplete. A recorded LastIncompleteUtc counts only when
        // the scan is not completed, so a later "Completed" result still reaches the rebuild below.
        var incomplete = catalog.IdleIndexerLastResult == "Incomplete"
            || (catalog.IdleIndexerLastIncompleteUtc.HasValue && !done);

        if (incomplete)
        {
            var reason = $"Incomplete scan detected. debugStatus={catalog.IdleIndexerDebugStatus ?? "<null>"}, lastResult={catalog.IdleIndexerLastResult ?? "<null>"}, lastIncompleteUtc={catalog.IdleIndexerLastIncompleteUtc?.ToString("O") ?? "<null>"}";

            // The indexer overwrites any earlier reason, so the map holds only the latest
            // explanation per catalog.
            _searchIndexingPendingByCatalog[catalog.CatalogId] = reason;

            await WriteLogAsync($"Search index background task marked pending: catalogId={catalog.CatalogId}, reason={reason}");

            return;
        }

        // Reached for results such as null or "Cancelled" with no incomplete time; the pending map
        // and logs are left untouched.
        if (!done)
        {
            return;
        }

        var pendingReason = $"Idle scan completed before search rebuild. debugStatus={catalog.IdleIndexerDebugStatus ?? "<null>"}, lastResult={catalog.IdleIndexerLastResult ?? "<null>"}";

        // The catalog stays in the pending map even here; only a later call that finds the index
        // ready removes it.
        _searchIndexingPendingByCatalog[catalog.CatalogId] = pendingReason;

        await WriteLogAsync($"Search index background task marked completed: catalogId={catalog.CatalogId}, reason={pendingReason}");

        // Not awaited: the rebuild starts on its own after a delay, and this method returns right
        // after scheduling it.
        StartPrioritySearchIndexRebuildAsync(
            catalog,
            "IdleScanCompleted",
            finalizeSearchIndex: true);
    }
    /// <summary>
    /// The TryAdd on the running-id map is the per-catalog guard: a second call while the key
    /// exists only logs and returns. The key is removed in the finally block of
    /// QueuePrioritySearchIndexRebuildToThreadPoolAsync once the rebuild ends.
    /// </summary>
    private void StartPrioritySearchIndexRebuildAsync(LibraryCatalog catalog, String trigger, Boolean finalizeSearchIndex)
    {
        if (!_searchIndexRebuildRunningCatalogIds.TryAdd(catalog.CatalogId, 0))
        {
            ObservedTaskExtensions.Observe(WriteLogAsync($"Priority search index rebuild skipped because one is already queued or running: catalogId={catalog.CatalogId}, trigger={trigger}"), _logger, "Idle indexer priority search rebuild skip log", true);
            return;
        }
        _searchIndexRebuildQueue.Enqueue(new PendingSearchIndexRebuild(catalog.CatalogId, trigger, finalizeSearchIndex, DateTime.UtcNow));
        var searchProgress = new Progress<SearchIndexRebuildProgress>(delegate (SearchIndexRebuildProgress update)
        {
            // TotalFiles of zero or less reports 0 instead of dividing by zero. Example: 37 of 120
            // files gives 30.83, rounded to 31. 130 of 120 would give 108, which the clamp cuts to
            // 100.
            var progressPercent = update.TotalFiles <= 0 ? 0 : Math.Clamp((Int32)Math.Round(update.ProcessedFiles * 100.0 / update.TotalFiles), 0, 100);
            // Later reports replace earlier ones; GetSearchIndexRebuildSchedulingState reads this
            // map to decide whether to retry.
            _searchIndexProgressByCatalog[update.CatalogId] = new SearchIndexProgressState(progressPercent, update.ProcessedFiles, update.TotalFiles, update.Phase);
            _logger.LogInformation("Search rebuild progress for catalog {CatalogId}: phase={Phase}, processed={ProcessedFiles}, total={TotalFiles}, batch={BatchNumber}", update.CatalogId, update.Phase, update.ProcessedFiles, update.TotalFiles, update.BatchNumber);
            ObservedTaskExtensions.Observe(WriteLogAsync($"Search rebuild progress: catalogId={update.CatalogId}, phase={update.Phase}, processed={update.ProcessedFiles}, total={update.TotalFiles}, batch={update.BatchNumber}"), _logger, "Idle indexer search rebuild progress log", true);
            RaiseStateChanged();
        });
        // OnlyOnRanToCompletion skips the rebuild if _searchIndexCts is cancelled during the eight
        // seconds. Unwrap turns the Task<Task> from ContinueWith into the rebuild task itself, so
        // Observe sees the rebuild's own failure.
        ObservedTaskExtensions.Observe(Task.Delay(8000, _searchIndexCts.Token).ContinueWith(delegate (Task _)
        {
            // The key is checked again after the delay; if it is gone, a completed task is
            // returned and nothing runs.
            return _searchIndexRebuildRunningCatalogIds.ContainsKey(catalog.CatalogId) ? QueuePrioritySearchIndexRebuildToThreadPoolAsync(catalog, trigger, finalizeSearchIndex, searchProgress) : Task.CompletedTask;
        }, _searchIndexCts.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default).Unwrap(), _logger, "Idle indexer priority search rebuild start", true);
    }
    /// <summary>
    /// Runs the supervised rebuild and frees the catalog's guard key in every case, whether it
    /// completes, throws or is cancelled, so a later StartPrioritySearchIndexRebuildAsync call can
    /// begin a new one.
    /// </summary>
    private async Task QueuePrioritySearchIndexRebuildToThreadPoolAsync(LibraryCatalog catalog, String trigger, Boolean finalizeSearchIndex, IProgress<SearchIndexRebuildProgress> searchProgress)
    {
        try
        {
            await QueueSearchIndexRebuildBySupervisorAsync(catalog, searchProgress, _searchIndexCts.Token).ConfigureAwait(false);
        }
        finally
        {
            _searchIndexRebuildRunningCatalogIds.TryRemove(catalog.CatalogId, out _);
        }
    }
    /// <summary>
    /// Each pass first asks the idle indexer to prepare a stop and waits for the visual index task.
    /// If any stop is then requested, the pass settles the stop state and returns. Otherwise it
    /// runs one rebuild and tidies the root folder's state if progress stayed below 100. It leaves
    /// on a graceful stop, exclusion, cancellation or no further retry, and otherwise waits for the
    /// retry delay and loops.
    /// </summary>
    private async Task QueueSearchIndexRebuildBySupervisorAsync(LibraryCatalog catalog, IProgress<SearchIndexRebuildProgress> searchProgress, CancellationToken workCt)
    {
        while (true)
        {
            var normalizedPath = PathUtility.NormalizePath(catalog.RootPath);
            await PrepareIdleIndexerStopAsync("Request supervised search index rebuild (queue: visual, metadata, search)").ConfigureAwait(false);
            // Awaited after the stop request, so within a pass the rebuild never starts before
            // this visual task has finished.
            await _visualIndexTask.ConfigureAwait(false);
            if (StopRequestedForAnyReason)
            {
                await WaitForPersistedStopStateAsync().ConfigureAwait(false);
                // The field is read once into a local, so the null check and the await act on the
                // same task.
                Task encoderTask = _onnxEncoderLifecycleTask;
                CommitGracefulStopMarker();
                if (encoderTask != null)
                {
                    await encoderTask.ConfigureAwait(false);
                }
                return;
            }
            // Resets the shared counters before each pass; -1 marks that no progress has been
            // reported yet in this pass.
            Interlocked.Exchange(ref _searchIndexRebuildTotalFiles, 0);
            Interlocked.Exchange(ref _searchIndexRebuildProgressPercent, -1);
            try
            {
                _searchIndexPreparationActive = true;
                await EnqueueSearchIndexRebuildCoreAsync(catalog, searchProgress, workCt).ConfigureAwait(continueOnCapturedContext: false);
                // CompareExchange with 0 and 0 is an atomic read: it only writes when the value is
                // already 0, and it returns the current value either way.
                Int32 progressPercent = Interlocked.CompareExchange(ref _searchIndexRebuildProgressPercent, 0, 0);
                // The >= 0 test keeps a pass that never reported progress (still -1) out of the
                // warning, as does a cancelled pass.
                if (progressPercent >= 0 && progressPercent < 100 && !workCt.IsCancellationRequested)
                {
                    _logger.LogWarning("Rebuild task returned while progress still incomplete. percent={Percent}", progressPercent);
                }
                // -1 also passes this test, so a pass that reported nothing still gets the cleanup
                // below.
                if (progressPercent < 100 && normalizedPath != null)
                {
                    var state = _catalogService.GetIdleIndexerFolderStateById(catalog.CatalogId, normalizedPath);
                    if (state?.IsEnabled == true)
                    {
                        // The activity score is truncated to an integer by the cast; only a state
                        // that exists and is enabled is completed.
                        _catalogService.CompleteIdleIndexerFolder(state, (Int32)ActivityMonitor.GetCurrentActivityScore(), "Idle supervisor cleanup: rebuild returned early, work unit completed to prevent queue hang.", normalizedPath);
                    }
                }
            }
            finally
            {
                // Cleared in finally, so an exception from the rebuild cannot leave the
                // preparation flag set.
                _searchIndexPreparationActive = false;
            }
            if (IsGracefulStopRequested)
            {
                break;
            }
            if (IsCatalogExcludedForBackgroundWork(catalog.CatalogId))
            {
                if (!workCt.IsCancellationRequested)
                {
                    await WriteLogAsync(String.Format("Search rebuild supervisor stopping for catalogId={0} because catalog is excluded from background work.", catalog.CatalogId));
                }
                break;
            }
            // _searchIndexCts is checked first, so when both tokens are cancelled the exception
            // names that token; either throw ends the loop with OperationCanceledException.
            if (workCt.IsCancellationRequested)
            {
                _searchIndexCts.Token.ThrowIfCancellationRequested();
                workCt.ThrowIfCancellationRequested();
            }
            SearchIndexRebuildSchedulingState schedulingState = GetSearchIndexRebuildSchedulingState(catalog.CatalogId);
            if (!schedulingState.IsRetryNeeded)
            {
                break;
            }
            _logger.LogInformation("Search index rebuild still incomplete. Scheduling another pass. catalogId={CatalogId}, reason={Reason}", 
                catalog.CatalogId, 
                String.IsNullOrWhiteSpace(schedulingState.Reason) ? 
                    "<null>" : schedulingState.Reason);
            await WaitForSearchRebuildRetryDelayAsync(catalog.CatalogId, _searchIndexCts.Token).ConfigureAwait(false);
            // Checked after the retry delay, so a graceful stop requested while waiting is
            // committed here instead of starting another pass.
            if (_gracefulStopRequested)
            {
                CommitGracefulStopMarker();
                await WriteLogAsync(String.Format("GracefulStop committed after supervised search rebuild. state={0}, reason={1}", 
                    GetGracefulStopStateForLoop(), GetGracefulStopReasonForLoop() ?? "<null>"));
                break;
            }
        }
    }
    /// <summary>
    /// Retry is needed only when progress exists and is incomplete and no stop condition holds:
    /// exclusion, out-of-bounds pause, database delete in progress or complete progress. Example:
    /// progress 45% incomplete, not excluded, metadata backpressure active gives IsRetryNeeded=true
    /// with SearchIndexMetadataRetryDelay. With no progress entry at all, no retry is needed.
    /// </summary>
    private SearchIndexRebuildSchedulingState GetSearchIndexRebuildSchedulingState(Guid catalogId)
    {
        var progress = GetSearchIndexProgress(catalogId);
        // Stays zero whenever no retry is needed.
        var retryDelay = TimeSpan.Zero;

        var stopPermanently =
            IsCatalogExcludedForBackgroundWork(catalogId)
            || IsCatalogPausedForOutOfBounds(catalogId)
            || _databaseDeleteInProgressByCatalog.ContainsKey(catalogId)
            || (progress?.IsComplete ?? false);

        var isRetryNeeded =
            !stopPermanently
            && progress is not null
            && !progress.IsComplete;

        if (isRetryNeeded)
        {
            retryDelay = IsMetadataQueuePublicationBackpressureActive()
                ? SearchIndexMetadataRetryDelay
                : SearchIndexRebuildRetryDelay;
        }

        // Diagnostic text only; it also reports the rebuild-dirty flag, which does not affect the
        // decision above.
        var reason =
            $"catalogId={catalogId}; " +
            $"progressPercent={progress?.ProgressPercent}; " +
            $"phase={progress?.Phase}; " +
            $"progressComplete={progress?.IsComplete ?? false}; " +
            $"metadataBackpressureActive={IsMetadataQueuePublicationBackpressureActive()}; " +
            $"rebuildDirty={_searchIndexRebuildDirtyCatalogIds.ContainsKey(catalogId)}; " +
            $"excluded={IsCatalogExcludedForBackgroundWork(catalogId)}; " +
            $"pausedOutOfBounds={IsCatalogPausedForOutOfBounds(catalogId)}; " +
            $"databaseDeleteInProgress={_databaseDeleteInProgressByCatalog.ContainsKey(catalogId)}";

        return new SearchIndexRebuildSchedulingState(
                    IsRetryNeeded: isRetryNeeded,
                    RetryDelay: retryDelay,
                    Reason: reason);
    }

    /// <summary>
    /// Returns false at once when idle work should not continue or a graceful stop is pending.
    /// Otherwise it reads the catalog's folder snapshots and walks the enabled "Incomplete" ones in
    /// priority order, skipping stale and excluded folders.
    /// </summary>
    private async Task<Boolean> TryProcessNextIdleIndexerTaskAsync(LibraryCatalog catalog, SytaRio.Core.Interfaces.CatalogContentSummary summary, String trigger, String excludedPath, CancellationToken cancellationToken)
    {
        _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] Entered. catalogId={CatalogId}, trigger={Trigger}, generation={Generation}", catalog.CatalogId, trigger, _supervisorGeneration);
        if (!ShouldContinueIdleWork(trigger))
        {
            _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] Early return at ShouldContinueIdleWork. catalogId={CatalogId}, trigger={Trigger}", catalog.CatalogId, trigger);
            return false;
        }
        if (IsGracefulStopRequested)
        {
            _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] Early return at IsGracefulStopRequested=true. catalogId={CatalogId}", catalog.CatalogId);
            return false;
        }
        // The clamp keeps the threshold in 0..100; for example, 120 becomes 100 before the
        // maintenance period is looked up.
        var targetScore = Int32.Clamp(PerformanceModeCoordinator.GetActivityScoreThreshold(), 0, 100);
        var defaultPeriodDays = GetSelectedMaintenanceDaysForTarget(targetScore);
        var states = _catalogService.ListIdleIndexerResourceSnapshots(catalog.CatalogId);
        // Status is matched ignoring case. The order is prioritized folders first, then the newest
        // priority-queue time, then the newest incomplete time, with missing times sorting last
        // through DateTime.MinValue, then shorter paths, then path text.
        var incompleteStates = states.Where(_ => _.IsEnabled && String.Equals(_.Status, "Incomplete", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(_ => _.IsPrioritized)
            .ThenByDescending(_ => _.LastPriorityQueuedUtc ?? DateTime.MinValue)
            .ThenByDescending(_ => _.LastIncompleteUtc ?? DateTime.MinValue)
            .ThenBy(_ => _.FolderPath.Length)
            .ThenBy(_ => _.FolderPath)
            .ToArray();
        // The excluded path is normalized like the folder paths so the ordinal comparison below
        // matches the same form; a blank value becomes null.
        var metadataCompleteExcludedPath = String.IsNullOrWhiteSpace(excludedPath)
            ? null
            : PathUtility.NormalizePath(excludedPath);

        IdleIndexerResourceSnapshot? nextResource = null;
        String nextServiceType = String.Empty;
        String nextNormalizedPath = String.Empty;
        IIdleIndexerTask? nextTask = null;

        foreach (var resource in incompleteStates)
        {
            var normalizedPath = PathUtility.NormalizePath(resource.FolderPath);
            _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] Evaluating resource. catalogId={CatalogId}, normalizedPath={Path}, status={Status}, isEnabled={IsEnabled}", catalog.CatalogId, normalizedPath, resource.Status, resource.IsEnabled);

            // Snapshots tagged with another supervisor generation are passed over, so state
            // written under an earlier generation is not acted upon.
            if (resource.IdleIndexerGeneration != _supervisorGeneration)
            {
                _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] STALE generation detected in scan loop. normalizedPath={Path}, resourceGeneration={ResourceGeneration}, currentGeneration={CurrentGeneration}", normalizedPath, resource.IdleIndexerGeneration, _supervisorGeneration);
                continue;
            }

            // Exact ordinal match after normalization, so subfolders of the excluded path are not
            // skipped by this test.
            if (String.Equals(
                    normalizedPath,
                    metadataCompleteExcludedPath,
                    StringComparison.Ordinal))
            {
                _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] SKIPPING excluded folder. normalizedPath={Path}", normalizedPath);

                continue;
            }

            _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] Resource incomplete candidate evaluated by registry steps. catalogId={CatalogId}, normalizedPath={Path}", catalog.CatalogId, normalizedPath);
        }

        // Without both a resource and a task there is nothing to run, so the caller gets false.
        if (nextResource is null || nextTask is null)
        {
            _logger.LogWarning("[TryProcessNextIdleIndexerTaskAsync] RETURNING FALSE. nextResource is null={NextResourceIsNull}, catalogId={CatalogId}", nextResource is null, catalog.CatalogId);

            return false;
        }

        _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] Selected task. catalogId={CatalogId}, serviceType={ServiceType}, normalizedPath={Path}", catalog.CatalogId, nextServiceType, nextNormalizedPath);

        // Last cancellation check before the batch, which may do I/O.
        cancellationToken.ThrowIfCancellationRequested();

        var rebuiltScanUpdated = await nextTask.TryProcessNextBatchAsync(summary, trigger, excludedPath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        // Any one of the five stop-trigger fields holding "SearchRebuildCancelled" counts as a
        // cancelled-rebuild stop and skips the published-mode handling below.
        var isPublishedStop =
            String.Equals(_activeStopTrigger, "SearchRebuildCancelled", StringComparison.Ordinal)
            || String.Equals(_lastRequestedStopTrigger, "SearchRebuildCancelled", StringComparison.Ordinal)
            || String.Equals(_activeGracefulStopTrigger, "SearchRebuildCancelled", StringComparison.Ordinal)
            || String.Equals(_lastGracefulStopTrigger, "SearchRebuildCancelled", StringComparison.Ordinal)
            || String.Equals(_supervisorGracefulStopTrigger, "SearchRebuildCancelled", StringComparison.Ordinal);

        if (_isPublished && !isPublishedStop)
        {
            var postGapFallbackGrace = IsPostRebuildGapLaneActive() && String.Equals(nextTask.ServiceType, "Visual", StringComparison.Ordinal);
            var materializationPreviewWindow = String.Equals(nextTask.ServiceType, "Visual", StringComparison.Ordinal)
            ? IdleIndexerServicePolicy.CurrentActivityScoreIgnoreEndUtc
                : _gracefulStopRequested && String.Equals(_activeStopTrigger, "SearchRebuildPrepared", StringComparison.Ordinal) ? _searchRebuildCompletedUtc
            : null;
            var shouldDelayForGracefulStop = await ShouldYieldForPendingGracefulStopAsync(materializationPreviewWindow, TimeSpan.FromMilliseconds(800), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // For a Visual task while the post-rebuild gap lane is active, with no graceful stop
            // or clean-exit transition, recent image viewing makes the method return false in
            // place of the batch result.
            if (postGapFallbackGrace && !_gracefulStopRequested && !_cleanExitTransitionActive)
            {
                if (PostRebuildImageViewGrace.IsActive(_searchRebuildCompletedUtc) || _lastImageViewActivityUtc >= _searchRebuildCompletedUtc)
                {
                    _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] VisualMaintenance starved by image view. normalizedPath={Path}, completed={Completed}, lastView={LastView}", nextNormalizedPath, _searchRebuildCompletedUtc, _lastImageViewActivityUtc);
                    return false;
                }
                await WriteLogAsync($"[TryProcessNextIdleIndexerTaskAsync] VisualMaintenance entered post-gap grace. catalogId={catalog.CatalogId}, normalizedPath={nextNormalizedPath}, completed={_searchRebuildCompletedUtc:O}");
            }
        }
        _logger.LogInformation("[TryProcessNextIdleIndexerTaskAsync] RETURNING. catalogId={CatalogId}, serviceType={ServiceType}, rebuiltScanUpdated={Updated}", catalog.CatalogId, nextServiceType, rebuiltScanUpdated);
        return rebuiltScanUpdated;
    }
    /// <summary>
    /// Resource-path overload. Delegates to the SearchResultItem overload.
    /// </summary>
    public Task QueueFolderFingerprintBackfillAsync(SytaRio.Core.Interfaces.LibraryCatalog catalog, SytaRio.Core.Models.IdleIndexerFolderResourcePath resourcePath, IdleIndexerReadKind metadataReadKind, IdleIndexerReadKind controlReadKind)
    {
        String folderPath;
        try
        {
            // A resource path from another catalog is refused with a completed task, so the caller
            // cannot tell a rejection from success except through the log.
            if (resourcePath.CatalogId != catalog.CatalogId)
            {
                _logger.LogWarning("[AFQ3] Rejected fingerprint backfill due to catalog mismatch. resourcePath.CatalogId={ResourceCatalogId}, catalog.CatalogId={CatalogId}", resourcePath.CatalogId, catalog.CatalogId);
                return Task.CompletedTask;
            }
            // Path resolution sits inside the try, so any failure is logged and swallowed rather
            // than thrown to the caller.
            folderPath = resourcePath.ToFolderPath(catalog.RootPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AFQ3] Failed to resolve fingerprint backfill folder path from resourcePath for catalogId={CatalogId}", catalog.CatalogId);
            return Task.CompletedTask;
        }
        // Only the two folder fields are filled; the other overload receives this minimal item.
        var item = new SytaRio.Core.Interfaces.SearchResultItem
        {
            FolderPath = folderPath,
            FolderRelativePath = resourcePath.FolderRelativePath
        };
        return QueueFolderFingerprintBackfillAsync(item, true, metadataReadKind, controlReadKind);
    }
    /// <summary>
    /// Returns at once if the pre-build visual queue is not holding. Otherwise it polls at
    /// PreBuildVisualQueueHoldPollDelay until the queue is inactive or global shutdown is
    /// requested, logging a snapshot before and after. On shutdown it returns normally, so the end
    /// snapshot may still show an active queue.
    /// </summary>
    private async Task WaitForPreBuildVisualQueueToDrainAsync(String reason)
    {
        var waitReason = String.IsNullOrWhiteSpace(reason)
            ? "<null>"
            : reason;

        if (!IsPreBuildVisualQueueActiveForHold())
        {
            return;
        }

        await WriteLogAsync(
            $"Waiting for pre-build visual queue to drain. " +
            $"reason={waitReason}, " +
            $"snapshot={BuildPreBuildVisualQueueHoldSnapshot()}");

        while (!_globalShutdownCts.Token.IsCancellationRequested &&
               IsPreBuildVisualQueueActiveForHold())
        {
            try
            {
                await Task.Delay(
                    PreBuildVisualQueueHoldPollDelay,
                    _globalShutdownCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the delay means global shutdown; breaking leads to the closing
                // log instead of throwing.
                break;
            }
        }

        await WriteLogAsync(
            $"Stopped waiting for pre-build visual queue to drain. " +
            $"reason={waitReason}, " +
            $"snapshot={BuildPreBuildVisualQueueHoldSnapshot()}");
    }
    /// <summary>
    /// Settles an ongoing stop and returns early if any stop was requested. Otherwise it runs the
    /// supervised rebuild directly, commits the graceful-stop marker and disables the folder with
    /// the given reason.
    /// </summary>
    private async Task EnterFingerprintTerminalRetryHoldAsync(LibraryCatalog catalog, string normalizedPath, string resourcePath, String reason)
    {
        await PrepareIdleIndexerStopAsync($"ImageFingerprint StopWork: {reason}").ConfigureAwait(false);
        if (StopRequestedForAnyReason)
        {
            await WaitForPersistedStopStateAsync().ConfigureAwait(false);
            CommitGracefulStopMarker();
            return;
        }
        // Same reporting as in StartPrioritySearchIndexRebuildAsync, but this path never adds the
        // catalog to the running-id map, so that guard does not cover this rebuild.
        Progress<SearchIndexRebuildProgress> searchProgress = new Progress<SearchIndexRebuildProgress>(update =>
        {
            var progressPercent = update.TotalFiles <= 0 ? 0 : Math.Clamp((Int32)Math.Round(update.ProcessedFiles * 100.0 / update.TotalFiles), 0, 100);
            _searchIndexProgressByCatalog[update.CatalogId] = new SearchIndexProgressState(progressPercent, update.ProcessedFiles, update.TotalFiles, update.Phase);
            _logger.LogInformation("Search rebuild progress for catalog {CatalogId}: phase={Phase}, processed={ProcessedFiles}, total={TotalFiles}, batch={BatchNumber}", update.CatalogId, update.Phase, update.ProcessedFiles, update.TotalFiles, update.BatchNumber);
            ObservedTaskExtensions.Observe(WriteLogAsync($"Search rebuild progress: catalogId={update.CatalogId}, phase={update.Phase}, processed={update.ProcessedFiles}, total={update.TotalFiles}, batch={update.BatchNumber}"), _logger, "Idle indexer search rebuild progress log", true);
            RaiseStateChanged();
        });
        await QueueSearchIndexRebuildBySupervisorAsync(catalog, searchProgress, _searchIndexCts.Token).ConfigureAwait(false);
        CommitGracefulStopMarker();
        // Built from defaults rather than copied from the stored snapshot as
        // ResetIdleIndexerStatePersisted does, so fields not set below take whatever
        // CreateDefaultPersistedState gives them.
        IdleIndexerResourceStatePersisted state = CreateDefaultPersistedState(catalog, normalizedPath, 10);
        state.LastFingerprintBackfillUtc = DateTime.UtcNow;
        state.LastError = reason;
        // Disabled folders are filtered out by the IsEnabled test in
        // TryProcessNextIdleIndexerTaskAsync, so this folder is not picked again while the state
        // stays disabled.
        state.IsEnabled = false;
        state.DisabledReason = "Terminal fingerprint hold";
        state.DisabledAtUtc = DateTime.UtcNow;
        _catalogService.UpdateIdleIndexerResourceState(state);
    }
}

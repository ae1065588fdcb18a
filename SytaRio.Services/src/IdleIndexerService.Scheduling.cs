/*
 * Runs one slice of idle background work per call, under a run lock that turns away overlapping
 * calls. After refreshing the enabled flag it tries each kind of work in priority order: a
 * rebuild-all search pass, a pending search rebuild, a discovery slice, interval-gated
 * content-hash and metadata backfills and a version sweep, and finally a scan of the best-ranked
 * eligible catalog resource. The first step that reports work done ends the pass, so repeated
 * triggers move through the queue one slice at a time. Manual triggers skip the readiness gate,
 * the search rebuilds and the maintenance steps. A completion source in shared state, guarded by
 * the state lock, is replaced at the start of each pass and resolved in the finally block.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    private async Task RunNextCatalogAsync(string trigger, CancellationToken ct)
    {
        // A zero timeout makes WaitAsync return false at once if another pass holds the lock, so a
        // concurrent trigger is dropped rather than queued.
        if (!await _runLock.WaitAsync(0, ct))
        {
            // This return sits outside the try, so the finally that releases the semaphore is not
            // reached; that matters because this call never acquired it.
            return;
        }

        try
        {
            var isManual = IsManualTrigger(trigger);
            using (_stateLock.EnterScope())
            {
                // RunContinuationsAsynchronously keeps code awaiting this completion from running
                // inline inside the finally block while the run lock is still held.
                _currentWorkCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            // The flag is reloaded on every pass and mirrored into _isEnabled, so a disable takes
            // effect at the next trigger even when no work follows.
            var enabled = await LoadEnabledAsync(ct);
            using (_stateLock.EnterScope())
            {
                _isEnabled = enabled;
            }

            if (!enabled)
            {
                return;
            }

            if (!isManual && !IsCurrentCatalogReadyForIdle())
            {
                return;
            }

            if (!isManual && await TryRunRebuildAllSearchIndexesAsync(trigger, ct))
            {
                return;
            }

            if (!isManual && await TryRunPendingSearchIndexRebuildAsync(trigger, ct))
            {
                return;
            }

            // Discovery runs for both kinds of trigger. For a manual trigger its result is ignored
            // and the pass falls through to the catalog scan.
            if (await RunNextDiscoverySliceAsync(trigger, ct) && !isManual)
            {
                return;
            }

            var resources = await LoadMergedResourcesAsync(ct, isManual);
            // A manual pass passes a null active folder, so the filter below excludes nothing and
            // the open folder can be scanned too.
            var activeFolderPath = isManual ? null : await _libraryService.GetSettingAsync(KeyLastOpenedFolder, ct);
            if (!isManual
                && DateTime.UtcNow - _lastContentHashBackfillUtc >= ContentHashBackfillInterval)
            {
                // The timestamp is set before the attempt, so the next try waits a full interval
                // whether the backfill did work, found nothing or threw.
                _lastContentHashBackfillUtc = DateTime.UtcNow;
                if (await TryRunContentHashBackfillAsync(trigger, resources, activeFolderPath, ct))
                {
                    return;
                }
            }

            if (!isManual
                && DateTime.UtcNow - _lastMetadataBaselineUtc >= MetadataBaselineInterval)
            {
                _lastMetadataBaselineUtc = DateTime.UtcNow;
                if (await TryRunMetadataBaselineBackfillAsync(trigger, resources, activeFolderPath, ct))
                {
                    return;
                }
            }

            if (!isManual
                && DateTime.UtcNow - _lastVersionSweepUtc >= VersionSweepInterval)
            {
                _lastVersionSweepUtc = DateTime.UtcNow;
                if (await TryRunVersionSweepAsync(resources, activeFolderPath, ct))
                {
                    return;
                }
            }

            // Resources with a priority queue time come first, the most recently queued first.
            // Next come those with an incomplete scan, the newest first, then the rest by latest
            // success and then latest attempt. For example, A queued later than B, and C unqueued
            // but incomplete, are ordered A, B, C. The open folder is excluded with a
            // case-insensitive match.
            var orderedResources = resources
                .Where(item => item.IsEnabled)
                .Where(item => string.IsNullOrWhiteSpace(activeFolderPath) || !string.Equals(item.FolderPath, NormalizePath(activeFolderPath), StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.PriorityQueuedAtUtc.HasValue ? 0 : 1)
                .ThenByDescending(item => item.PriorityQueuedAtUtc ?? DateTime.MinValue)
                .ThenBy(item => item.LastIncompleteUtc.HasValue ? 0 : 1)
                .ThenByDescending(item => item.LastIncompleteUtc ?? DateTime.MinValue)
                .ThenByDescending(item => item.LastSuccessUtc ?? DateTime.MinValue)
                .ThenByDescending(item => item.LastAttemptUtc ?? DateTime.MinValue)
                .ToList();

            IdleIndexerResourceSnapshot? eligibleResource = null;
            foreach (var resource in orderedResources)
            {
                // An automatic pass skips a resource inside its unavailable back-off window, but a
                // manual pass probes it anyway.
                if (!isManual && resource.NextUnavailableProbeUtc is DateTime nextUnavailableProbeUtc && nextUnavailableProbeUtc > DateTime.UtcNow)
                {
                    continue;
                }

                if (await ShouldSkipResourceAsync(resource, ct, isManual))
                {
                    continue;
                }

                eligibleResource = resource;
                break;
            }

            // When nothing can be scanned, the idle slice goes to fingerprint backfill and then to
            // content-hash backfill. This content-hash call ignores the interval gate and leaves
            // _lastContentHashBackfillUtc unchanged.
            if (eligibleResource is null)
            {
                if (!isManual && await TryRunVisualFingerprintBackfillAsync(trigger, resources, activeFolderPath, ct))
                {
                    return;
                }

                if (!isManual)
                {
                    await TryRunContentHashBackfillAsync(trigger, resources, activeFolderPath, ct);
                }

                return;
            }

            // A fully completed catalog that succeeded within the rescan cooldown is not
            // rescanned. A manual pass also stops here without scanning it.
            if (eligibleResource.LastIncompleteUtc is null
                && eligibleResource.LastSuccessUtc is DateTime lastSuccessUtc
                && DateTime.UtcNow - lastSuccessUtc < RescanCooldown)
            {
                if (!isManual && await TryRunVisualFingerprintBackfillAsync(trigger, resources, activeFolderPath, ct))
                {
                    return;
                }

                if (!isManual)
                {
                    await TryRunContentHashBackfillAsync(trigger, resources, activeFolderPath, ct);
                }

                return;
            }

            await ProcessCatalogAsync(eligibleResource.FolderPath, trigger, ct);
        }
        finally
        {
            TaskCompletionSource<bool>? completion;
            using (_stateLock.EnterScope())
            {
                // The completion is read under the same lock that replaced it. It is resolved
                // before the run lock is released, so a waiter is signalled before the next pass
                // can install a new source.
                completion = _currentWorkCompletion;
            }

            completion.TrySetResult(true);
            _runLock.Release();
        }
    }

    /// <summary>
    /// The method returns true only after it has rebuilt one catalog. When rebuild-all is active
    /// but no catalog is left, it tries to close the rebuild and returns false, so the caller moves
    /// on to other work.
    /// </summary>
    private async Task<bool> TryRunRebuildAllSearchIndexesAsync(string trigger, CancellationToken ct)
    {
        var rebuildState = await _libraryService.GetSearchRebuildStateAsync(ct);
        if (!rebuildState.RebuildAllActive)
        {
            return false;
        }

        var nextCatalog = await FindNextRebuildAllCatalogAsync(ct);
        if (nextCatalog is null)
        {
            await TryCompleteRebuildAllSearchIndexesAsync(ct);
            return false;
        }

        await ProcessSearchIndexRebuildAsync(nextCatalog, trigger, ct);
        return true;
    }

    private async Task<LibraryCatalog?> FindNextRebuildAllCatalogAsync(CancellationToken ct)
    {
        var catalogs = await _libraryService.GetCatalogsAsync(ct);
        // Sorting by path, ignoring case, gives a fixed visiting order across passes. The
        // comparison below relies on the enum order, so states at or below Dirty still need a
        // rebuild.
        foreach (var catalog in catalogs.OrderBy(item => item.FolderPath, StringComparer.OrdinalIgnoreCase))
        {
            var state = await GetNormalizedSearchStateForRebuildAllAsync(catalog, ct);
            if (state.SearchIndexState <= CatalogSearchIndexState.Dirty)
            {
                return catalog;
            }
        }

        return null;
    }

    private async Task<CatalogSearchStateRecord> GetNormalizedSearchStateForRebuildAllAsync(LibraryCatalog catalog, CancellationToken ct)
    {
        var state = await _libraryService.EnsureCatalogSearchStateAsync(catalog.CatalogId, ct);
        // The catalog is stored as Building, but this service tracks no progress for it. It is
        // written back as Dirty, keeping its version and last-built time, so rebuild-all selects
        // it again.
        if (state.SearchIndexState == CatalogSearchIndexState.Building && !_searchIndexProgressByCatalog.ContainsKey(catalog.CatalogId))
        {
            await _libraryService.SetCatalogSearchStateAsync(catalog.CatalogId, CatalogSearchIndexState.Dirty, state.LastBuiltUtc, state.SearchIndexVersion, ct);
            return new CatalogSearchStateRecord
            {
                CatalogId = catalog.CatalogId,
                SearchIndexVersion = state.SearchIndexVersion,
                SearchIndexState = CatalogSearchIndexState.Dirty,
                LastBuiltUtc = state.LastBuiltUtc
            };
        }

        return state;
    }

    private async Task<bool> TryCompleteRebuildAllSearchIndexesAsync(CancellationToken ct)
    {
        var rebuildState = await _libraryService.GetSearchRebuildStateAsync(ct);
        if (!rebuildState.RebuildAllActive)
        {
            return false;
        }

        var catalogs = await _libraryService.GetCatalogsAsync(ct);
        foreach (var catalog in catalogs)
        {
            var state = await GetNormalizedSearchStateForRebuildAllAsync(catalog, ct);
            // One catalog at or below Building is enough to keep rebuild-all active. Each catalog
            // checked on the way passes through the same Building-to-Dirty correction.
            if (state.SearchIndexState <= CatalogSearchIndexState.Building)
            {
                return false;
            }
        }

        // The persisted flag is cleared before listeners are notified, so a state read triggered
        // by the event already sees the rebuild as finished.
        await _libraryService.SetSearchRebuildStateAsync(false, null, ct);
        RaiseStateChanged();
        await WriteLogAsync($"Search rebuild-all completed: startedUtc={rebuildState.StartedUtc:O}");
        return true;
    }

    private async Task<bool> TryRunPendingSearchIndexRebuildAsync(string trigger, CancellationToken ct)
    {
        var catalog = await GetNextCatalogForRebuildAsync(ct);
        if (catalog is null)
        {
            return false;
        }

        await ProcessSearchIndexRebuildAsync(catalog, trigger, ct);
        return true;
    }

    private async Task<LibraryCatalog?> GetNextCatalogForRebuildAsync(CancellationToken ct)
    {
        // The library service picks the catalog from its stored state. A null result means no
        // catalog is pending, and the caller continues with the next step.
        var catalog = await _libraryService.GetNextCatalogPendingSearchRebuildAsync(ct);
        if (catalog is null)
        {
            return null;
        }

        await WriteLogAsync($"Search rebuild selected from DB state: catalogId={catalog.CatalogId}");
        return catalog;
    }

    private async Task<bool> TryRunVisualFingerprintBackfillAsync(
        string trigger,
        IReadOnlyList<IdleIndexerResourceSnapshot> resources,
        string? activeFolderPath,
        CancellationToken ct)
    {
        var catalogs = await _libraryService.GetCatalogsAsync(ct);
        if (catalogs.Count == 0)
        {
            return false;
        }

        var catalogsById = catalogs.ToDictionary(item => item.CatalogId);
        var normalizedActiveFolderPath = string.IsNullOrWhiteSpace(activeFolderPath) ? null : NormalizePath(activeFolderPath);
        // At most six candidates are examined per pass. To qualify, a resource must be enabled,
        // tied to a catalog, fully scanned and outside the open folder. Priority-queued resources
        // come first, then the oldest fingerprint backfill, the oldest success and the path.
        var candidateResources = resources
            .Where(item => item.CatalogId.HasValue)
            .Where(item => item.IsEnabled)
            .Where(item => item.LastSuccessUtc.HasValue)
            .Where(item => item.LastIncompleteUtc is null)
            .Where(item => string.IsNullOrWhiteSpace(normalizedActiveFolderPath) || !string.Equals(item.FolderPath, normalizedActiveFolderPath, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.PriorityQueuedAtUtc.HasValue ? 0 : 1)
            .ThenBy(item => item.LastFingerprintBackfillUtc ?? DateTime.MinValue)
            .ThenBy(item => item.LastSuccessUtc ?? DateTime.MinValue)
            .ThenBy(item => item.FolderPath, StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();

        foreach (var resource in candidateResources)
        {
            // A snapshot can name a catalog id that the catalog list no longer returns; such a
            // resource is passed over.
            if (!resource.CatalogId.HasValue || !catalogsById.TryGetValue(resource.CatalogId.Value, out var catalog))
            {
                continue;
            }

            if (resource.NextUnavailableProbeUtc is DateTime candidateProbeUtc && candidateProbeUtc > DateTime.UtcNow)
            {
                continue;
            }

            if (await ShouldSkipResourceAsync(resource, ct, false))
            {
                continue;
            }

            // A missing catalog database marks the folder unavailable, which starts its retry
            // back-off, and the next candidate is tried.
            if (!SytaRio.Data.StorageAvailabilityHelper.FileExistsSafe(catalog.DbPath))
            {
                await MarkResourceUnavailableAsync(resource.FolderPath, "Catalog database became unavailable.", ct);
                await WriteLogAsync($"Visual fingerprint backfill skipped: path={resource.FolderPath}, reason=catalog-db-unavailable, nextProbeUtc={DateTime.UtcNow.Add(ResourceUnavailableRetryInterval):O}");
                continue;
            }

            var pendingItems = await LoadMissingVisualFingerprintBackfillCandidatesAsync(catalog, ct);
            if (pendingItems.Count == 0)
            {
                // Stamping the backfill time sends this resource behind the others in the
                // LastFingerprintBackfillUtc ordering, so later passes reach other catalogs first.
                await UpdateResourceStateAsync(resource.FolderPath, state =>
                {
                    state.LastFingerprintBackfillUtc = DateTime.UtcNow;
                    state.LastError = null;
                }, ct);
                continue;
            }

            // Only the first catalog with missing fingerprints is processed. The method then
            // returns true, which ends the caller's pass.
            await ProcessVisualFingerprintBackfillAsync(catalog, pendingItems, trigger, ct);
            return true;
        }

        return false;
    }
}

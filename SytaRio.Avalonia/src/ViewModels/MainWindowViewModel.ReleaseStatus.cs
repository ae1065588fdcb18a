/*
 * Handles the parts of the main window view model that deal with release status, thumbnail
 * requests, catalog reopening, metadata loading and restored view state. Viewport updates collect
 * newly visible items into pending thumbnail and release-status sets, and a timer or a maximum
 * wait flushes both sets to background loaders. Release-status results go back to the UI thread
 * and are dropped if a newer folder load has started; releaseStatusLoadedPaths stops repeat
 * requests until ResetReleaseStatusTracking clears it. The release filter code drives both display
 * filtering and status-based selection, and it loads missing statuses before either is applied.
 */
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Takes ownership of watch and always disposes it. After one poll interval it reloads the
    /// folder through LoadFolderAsync, but only if the same blocked folder is still the one being
    /// waited on.
    /// </summary>
    private async Task WatchCatalogAvailabilityAsync(
        string folderPath,
        long loadGeneration,
        CancellationTokenSource watch)
    {
        try
        {
            await Task.Delay(CatalogAvailabilityPollInterval, watch.Token)
                .ConfigureAwait(true);

            // Any change since the watcher started ends it without a reload: a cancel, a newer
            // watcher in engineCatalogAvailabilityCts, a stopped session, search mode, an
            // unblocked view, a newer folder load generation, or a different blocked or requested
            // folder.
            if (watch.IsCancellationRequested ||
                !ReferenceEquals(engineCatalogAvailabilityCts, watch) ||
                engineCatalogSessionStopped ||
                IsSearchMode ||
                !IsCatalogViewBlocked ||
                loadGeneration != Interlocked.Read(ref folderLoadGeneration) ||
                !PathStringComparer.Equals(folderPath, BlockedCatalogFolderPath) ||
                !PathStringComparer.Equals(NormalizePath(folderPath), engineRequestedFolderPath))
            {
                return;
            }

            // The automatic load has its own token source, published in
            // engineCatalogAvailabilityLoadCts while the load runs and disposed when the using
            // scope ends.
            using var automaticLoad = new CancellationTokenSource();
            engineCatalogAvailabilityLoadCts = automaticLoad;
            try
            {
                await LoadFolderAsync(folderPath, automaticLoad.Token)
                    .ConfigureAwait(true);
            }
            finally
            {
                // Clears the field only if it still holds this load's source, so a newer automatic
                // load that replaced it stays recorded.
                if (ReferenceEquals(engineCatalogAvailabilityLoadCts, automaticLoad))
                {
                    engineCatalogAvailabilityLoadCts = null;
                }
            }
        }
        catch (OperationCanceledException) when (watch.IsCancellationRequested)
        {
            // A user action or window shutdown intentionally superseded this watcher.
        }
        catch (Exception ex)
        {
            // Any other failure is logged and not rethrown, including a cancellation that did not
            // come from watch.
            Log.Warning(ex, "Could not reopen a waiting catalog {FolderPath}.", folderPath);
        }
        finally
        {
            // Clears the shared field only if no newer watcher has replaced it, then disposes this
            // watcher's source.
            if (ReferenceEquals(engineCatalogAvailabilityCts, watch))
            {
                engineCatalogAvailabilityCts = null;
            }

            watch.Dispose();
        }
    }

    /// <summary>
    /// Decides whether the stored catalog differs from the folder listing: a count mismatch, a
    /// missing relative path, a size change or a timestamp off by more than one second each yields
    /// true.
    /// </summary>
    private async Task<bool> NeedsIncrementalCatalogScanAsync(
        string folderPath,
        IReadOnlyList<ImageFileItem> imageItems,
        CancellationToken ct)
    {
        // Without a catalog service there is nothing to compare, so no scan is requested.
        if (catalogService is null)
        {
            return false;
        }

        try
        {
            // Requests one row more than the folder holds, so a catalog that still holds extra
            // files returns a larger count.
            var storedFiles = await catalogService.GetFilesForGridAsync(
                    0,
                    imageItems.Count + 1,
                    ct)
                .ConfigureAwait(false);
            // With 3 folder items the query asks for 4 rows; getting back 4 (extra catalog rows)
            // or 2 (missing rows) both mean a scan is needed.
            if (storedFiles.Count != imageItems.Count)
            {
                return true;
            }

            // Rows with blank paths are dropped, and duplicate normalized paths keep their first
            // row, so the lookup can hold fewer entries than storedFiles.
            var stored = storedFiles
                .Where(file => !string.IsNullOrWhiteSpace(file.RelativePath))
                .GroupBy(
                    file => NormalizeRelativePath(file.RelativePath),
                    PathStringComparer)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    PathStringComparer);
            foreach (var item in imageItems)
            {
                // Folder items are turned into relative paths and normalized the same way as the
                // catalog keys, so the two sides compare under PathStringComparer.
                var relativePath = NormalizeRelativePath(
                    Path.GetRelativePath(folderPath, item.FilePath));
                if (!stored.TryGetValue(relativePath, out var storedFile))
                {
                    return true;
                }

                // Size must match exactly, but modification times only within one second; for
                // example, 0.8 s apart still matches and 1.5 s apart does not.
                if (storedFile.Size != item.FileSizeBytes ||
                    Math.Abs((storedFile.Modified - item.Modified).TotalSeconds) > 1)
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            // Any failure, cancellation included, is treated as a catalog that is out of date.
            return true;
        }
    }

    private void QueueGalleryThumbnailLoading(
        IReadOnlyList<ImageFileItem> imageItems,
        CancellationToken ct)
    {
        // An empty folder has nothing to load, so the progress bar is hidden at once.
        if (imageItems.Count == 0)
        {
            IsProgressVisible = false;
            return;
        }

        if (thumbnailLoader is null)
        {
            // Without the queued loader, thumbnails load one by one through the fallback; that
            // task is not awaited and catches its own per-item failures.
            _ = LoadGalleryThumbnailsAsync(imageItems, ct);
            return;
        }

        // Do not seed the first rows here; viewport updates request the
        // thumbnails that are actually visible.
        IsProgressVisible = false;
    }

    /// <summary>
    /// Translates a realized WrapPanel's index window into stable file
    /// identities. New active rows enter the timed hold window; removed rows leave
    /// before that request fires, so rapid scrolling cannot do stale decode work.
    /// </summary>
    internal void UpdateThumbnailViewport(HashSet<ImageFileItem> items)
    {
        // The previous set is kept only to tell which items are newly visible in this update.
        var previous = thumbnailViewportItems;
        thumbnailViewportItems = items;

        // Drops pending requests for items that have left the viewport before the timer fires.
        pendingThumbnailRequests.IntersectWith(items);
        pendingReleaseStatusRequests.IntersectWith(items);
        // Measured after pruning, so if every pending item scrolled away the max-wait window
        // starts again from this update.
        var previousEmpty = pendingThumbnailRequests.Count == 0;

        foreach (var item in items)
        {
            // Items already visible last time were queued then; only new items with a path are
            // considered.
            if (previous.Contains(item) || string.IsNullOrWhiteSpace(item.FilePath))
            {
                continue;
            }

            // Without the queued loader each new item gets its own fallback load, and no timer or
            // release-status request is used.
            if (thumbnailLoader is null)
            {
                _ = EnsureThumbnailFallbackAsync(item);
                continue;
            }

            pendingThumbnailRequests.Add(item);
            // A path whose release status was already requested is not asked for again until
            // tracking is reset.
            if (imageReleaseService is not null &&
                !releaseStatusLoadedPaths.Contains(item.FilePath))
            {
                pendingReleaseStatusRequests.Add(item);
            }
        }

        if (pendingThumbnailRequests.Count == 0)
        {
            return;
        }

        if (previousEmpty)
        {
            // Marks when the pending set went from empty to non-empty, which is where the max-wait
            // window starts.
            thumbnailPendingSinceTick = Environment.TickCount64;
        }

        // Continuous scrolling keeps restarting the timer, so once requests have waited the
        // maximum they are flushed directly; e.g. pending since tick 1000 with a 250 ms limit
        // flushes on an update at tick 1260.
        if (Environment.TickCount64 - thumbnailPendingSinceTick >= ThumbnailRequestMaxWaitMs)
        {
            FlushThumbnailRequests();
            return;
        }

        // Restart the coalescing window so the request matches the settled
        // scroll position.
        thumbnailRequestTimer?.Stop();
        thumbnailRequestTimer?.Start();
    }

    /// <summary>
    /// Sends pending work to the loaders. Release statuses are flushed first, even when no
    /// thumbnail loader is set.
    /// </summary>
    private void FlushThumbnailRequests()
    {
        thumbnailRequestTimer?.Stop();
        FlushReleaseStatusRequests();
        if (thumbnailLoader is null || pendingThumbnailRequests.Count == 0)
        {
            pendingThumbnailRequests.Clear();
            return;
        }
        // Only items still realized are sent, and paths are de-duplicated case-insensitively.
        var paths = pendingThumbnailRequests
            .Where(image => image.IsRealized && !string.IsNullOrWhiteSpace(image.FilePath))
            .Select(image => image.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        pendingThumbnailRequests.Clear();
        if (paths.Count == 0)
        {
            return;
        }

        // Loader, session id and token are captured on the calling thread, so later session
        // changes do not alter this batch.
        var loader = thumbnailLoader;
        var session = thumbnailSessionId;
        var ct = thumbnailLoadCts?.Token ?? CancellationToken.None;
        _ = Task.Run(() =>
        {
            try
            {
                loader.EnqueueMissingThumbnails(paths, session, ct);
            }
            catch (OperationCanceledException)
            {
                // Session cancellation or app shutdown.
            }
        }, ct);
    }

    /// <summary>
    /// Requests release statuses for realized, not yet loaded paths on a worker thread, then
    /// applies the results on the UI thread.
    /// </summary>
    private void FlushReleaseStatusRequests()
    {
        if (imageReleaseService is null || pendingReleaseStatusRequests.Count == 0)
        {
            pendingReleaseStatusRequests.Clear();
            return;
        }

        var paths = pendingReleaseStatusRequests
            .Where(image => image.IsRealized && !string.IsNullOrWhiteSpace(image.FilePath))
            .Select(image => image.FilePath)
            .Where(path => !releaseStatusLoadedPaths.Contains(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        pendingReleaseStatusRequests.Clear();
        if (paths.Count == 0)
        {
            return;
        }

        // Paths are marked loaded before the request runs, so later viewport updates do not ask
        // for them again, even if this request is cancelled or fails.
        foreach (var path in paths)
        {
            releaseStatusLoadedPaths.Add(path);
        }

        var service = imageReleaseService;
        // The folder load generation is captured so results that arrive after a folder change can
        // be recognized and dropped.
        var generation = Interlocked.Read(ref folderLoadGeneration);
        var ct = folderLoadCts?.Token ?? CancellationToken.None;
        _ = Task.Run(async () =>
        {
            try
            {
                var snapshots = await service.GetImageReleaseStatusesAsync(paths, ct)
                    .ConfigureAwait(false);
                if (ct.IsCancellationRequested || snapshots.Count == 0)
                {
                    return;
                }

                // Item properties are updated on the UI thread at background priority, and only if
                // no newer folder load has started.
                Dispatcher.UIThread.Post(() =>
                {
                    if (generation != Interlocked.Read(ref folderLoadGeneration))
                    {
                        return;
                    }

                    foreach (var (path, snapshot) in snapshots)
                    {
                        // Each path is looked up again, so results for items no longer tracked are
                        // ignored.
                        if (TryGetTrackedImage(path, out var item) && item is not null)
                        {
                            ApplyReleaseSnapshot(item, snapshot);
                        }
                    }
                }, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // Folder transitions intentionally supersede read-only status loads.
            }
        }, ct);
    }

    /// <summary>
    /// Clears both pending and loaded sets so the next folder requests statuses again, and sets the
    /// filter back to "all".
    /// </summary>
    private void ResetReleaseStatusTracking()
    {
        pendingReleaseStatusRequests.Clear();
        releaseStatusLoadedPaths.Clear();
        ReleaseDisplayFilterCode = "all";
    }

    /// <summary>
    /// Null texts become empty strings. Counts match severity case-insensitively, and the primary
    /// issue is the first blocker message, else the first warning, else empty; e.g. reasons
    /// [warning "A", blocker "B"] give 1 blocker, 1 warning and primary "B".
    /// </summary>
    private static void ApplyReleaseSnapshot(
        ImageFileItem item,
        ImageReleaseStatusSnapshot snapshot)
    {
        item.ReleaseStatusCode = snapshot.StatusCode ?? string.Empty;
        item.ReleaseStatusText = snapshot.StatusText ?? string.Empty;
        item.ReleaseCommercialReadinessCode = snapshot.CommercialReadinessCode ?? string.Empty;
        item.ReleaseCommercialReadinessText = snapshot.CommercialReadinessText ?? string.Empty;
        item.ReleaseBlockerCount = snapshot.Reasons.Count(reason =>
            string.Equals(reason.Severity, "blocker", StringComparison.OrdinalIgnoreCase));
        item.ReleaseWarningCount = snapshot.Reasons.Count(reason =>
            string.Equals(reason.Severity, "warning", StringComparison.OrdinalIgnoreCase));
        item.ReleasePrimaryIssueText = snapshot.Reasons.FirstOrDefault(reason =>
            string.Equals(reason.Severity, "blocker", StringComparison.OrdinalIgnoreCase))?.Message
            ?? snapshot.Reasons.FirstOrDefault(reason =>
                string.Equals(reason.Severity, "warning", StringComparison.OrdinalIgnoreCase))?.Message
            ?? string.Empty;
    }

    /// <summary>
    /// Loads statuses for the given items directly and awaits them, unlike the queued viewport
    /// path, so callers can filter on the results right after.
    /// </summary>
    private async Task EnsureReleaseStatusesLoadedAsync(
        IReadOnlyList<ImageFileItem> items,
        CancellationToken ct)
    {
        if (imageReleaseService is null || items.Count == 0)
        {
            return;
        }

        // Case-insensitive keys de-duplicate paths; if two items share a path, the later item
        // receives the snapshot.
        var byPath = new Dictionary<string, ImageFileItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (!string.IsNullOrWhiteSpace(item.FilePath))
            {
                byPath[item.FilePath] = item;
            }
        }
        if (byPath.Count == 0)
        {
            return;
        }

        // Resumes on the captured context, so item updates and releaseStatusLoadedPaths changes
        // run on the calling thread.
        var snapshots = await imageReleaseService
            .GetImageReleaseStatusesAsync(byPath.Keys.ToList(), ct)
            .ConfigureAwait(true);
        foreach (var (path, snapshot) in snapshots)
        {
            if (byPath.TryGetValue(path, out var item))
            {
                ApplyReleaseSnapshot(item, snapshot);
            }

            // Only paths that came back are marked loaded; paths with no snapshot can be requested
            // again.
            releaseStatusLoadedPaths.Add(path);
        }
    }

    public string ReleaseDisplayFilterCode
    {
        get => releaseDisplayFilterCode;
        private set
        {
            // Blank becomes "all" and other values are trimmed but keep their case, which is why
            // the Is* properties compare ignoring case.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? "all"
                : value.Trim();
            // The dependent flags are raised only when the stored code actually changes.
            if (SetProperty(ref releaseDisplayFilterCode, normalized))
            {
                OnPropertyChanged(nameof(IsReleaseDisplayFilterActive));
                OnPropertyChanged(nameof(IsReleaseDisplayAll));
                OnPropertyChanged(nameof(IsReleaseDisplayReady));
                OnPropertyChanged(nameof(IsReleaseDisplayMissing));
                OnPropertyChanged(nameof(IsReleaseDisplayReview));
                OnPropertyChanged(nameof(IsReleaseDisplayBlocked));
                OnPropertyChanged(nameof(IsReleaseDisplayEditorial));
                OnPropertyChanged(nameof(IsReleaseDisplayNeedsAttention));
            }
        }
    }

    public bool IsReleaseDisplayFilterActive
        => !string.Equals(ReleaseDisplayFilterCode, "all", StringComparison.OrdinalIgnoreCase);

    public bool IsReleaseDisplayAll
        => string.Equals(ReleaseDisplayFilterCode, "all", StringComparison.OrdinalIgnoreCase);

    public bool IsReleaseDisplayReady
        => string.Equals(ReleaseDisplayFilterCode, "ready", StringComparison.OrdinalIgnoreCase);

    public bool IsReleaseDisplayMissing
        => string.Equals(ReleaseDisplayFilterCode, "missing_only", StringComparison.OrdinalIgnoreCase);

    public bool IsReleaseDisplayReview
        => string.Equals(ReleaseDisplayFilterCode, "review_only", StringComparison.OrdinalIgnoreCase);

    public bool IsReleaseDisplayBlocked
        => string.Equals(ReleaseDisplayFilterCode, "blocked_only", StringComparison.OrdinalIgnoreCase);

    public bool IsReleaseDisplayEditorial
        => string.Equals(ReleaseDisplayFilterCode, "editorial_only", StringComparison.OrdinalIgnoreCase);

    public bool IsReleaseDisplayNeedsAttention
        => string.Equals(ReleaseDisplayFilterCode, "needs_attention", StringComparison.OrdinalIgnoreCase);

    private static bool MatchesReleaseDisplayFilter(string statusCode, string filterCode)
    {
        // The switch compares exactly, so any code not listed here, including one with different
        // casing, matches every item.
        return filterCode switch
        {
            null or "" or "all" => true,
            "ready" => statusCode is "attached" or "no_release_needed",
            "missing_only" => statusCode == "required_missing",
            "review_only" => statusCode == "review_needed",
            "blocked_only" => statusCode is "invalid" or "expired" or "incomplete" or "pending_index",
            "editorial_only" => statusCode == "editorial_only",
            "needs_attention" => statusCode is "required_missing" or "review_needed" or "invalid" or "expired" or "incomplete" or "pending_index",
            _ => true
        };
    }

    private static bool MatchesReleaseSelectionFilter(string statusCode, string filterCode)
    {
        // "all" or blank selects nothing here, while the display filter with the same codes shows
        // every item.
        return filterCode is not (null or "" or "all")
               && MatchesReleaseDisplayFilter(statusCode, filterCode);
    }

    private bool PassesReleaseDisplayFilter(ImageFileItem item)
        => !IsReleaseDisplayFilterActive
           || MatchesReleaseDisplayFilter(item.ReleaseStatusCode, ReleaseDisplayFilterCode);

    /// <summary>
    /// For a non-"all" filter, statuses for the displayed items are loaded first, so items are not
    /// filtered on empty status codes; the filter is set and ApplyPresentation runs only after that
    /// load finishes.
    /// </summary>
    public async Task SetReleaseDisplayFilterAsync(string filterCode)
    {
        var normalized = string.IsNullOrWhiteSpace(filterCode)
            ? "all"
            : filterCode.Trim();
        // Uses the current folder load token, so switching folders cancels the status load and
        // leaves the old filter in place.
        var loadToken = folderLoadCts?.Token ?? CancellationToken.None;
        try
        {
            if (!string.Equals(normalized, "all", StringComparison.OrdinalIgnoreCase))
            {
                await EnsureReleaseStatusesLoadedAsync(CurrentDisplayItems(), loadToken)
                    .ConfigureAwait(true);
            }

            ReleaseDisplayFilterCode = normalized;
            ApplyPresentation();
        }
        catch (OperationCanceledException)
        {
            // Folder transition superseded the read-only release-status load.
        }
        catch (Exception ex)
        {
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_ReleaseFilterFailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Replaces the current selection with every displayed item whose status matches the filter;
    /// the first match becomes SelectedImage and the range anchor.
    /// </summary>
    public async Task SelectByReleaseStatusAsync(string filterCode)
    {
        var normalized = string.IsNullOrWhiteSpace(filterCode)
            ? string.Empty
            : filterCode.Trim();
        if (normalized.Length == 0)
        {
            return;
        }

        // The candidate list is taken before awaiting, so selection works on the items that were
        // displayed when the call began.
        var candidates = CurrentDisplayItems();
        if (candidates.Count == 0)
        {
            return;
        }

        var loadToken = folderLoadCts?.Token ?? CancellationToken.None;
        try
        {
            await EnsureReleaseStatusesLoadedAsync(candidates, loadToken).ConfigureAwait(true);
            // Selection is cleared only after the statuses have loaded; a cancelled or failed load
            // leaves the old selection untouched.
            ClearSelectionCore();
            ImageFileItem? first = null;
            foreach (var image in candidates)
            {
                if (!MatchesReleaseSelectionFilter(image.ReleaseStatusCode, normalized))
                {
                    continue;
                }

                SetItemSelected(image, true);
                first ??= image;
            }

            SelectedImage = first;
            selectionAnchorIndex = first is null ? null : ActiveIndexOf(first);
            RefreshStatusCounters();
        }
        catch (OperationCanceledException)
        {
            // Folder transition superseded the read-only release-status load.
        }
        catch (Exception ex)
        {
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_ReleaseSelectFailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Returns a new list, so later changes to Images do not affect a loop across an await.
    /// </summary>
    private List<ImageFileItem> CurrentDisplayItems()
        => Images.ToList();

    /// <summary>
    /// Runs only when Unrealize reports a change. The item is removed from both sets, so if it is
    /// realized again it counts as new on the next viewport update.
    /// </summary>
    public void OnImageRecycled(ImageFileItem image)
    {
        if (!image.Unrealize())
        {
            return;
        }

        pendingThumbnailRequests.Remove(image);
        thumbnailViewportItems.Remove(image);
        image.ReleaseThumbnail();
    }

    /// <summary>
    /// Uses a cached thumbnail file if one exists, else generates one without a cancel token, and
    /// assigns it only if the item is still realized when it is ready.
    /// </summary>
    private async Task EnsureThumbnailFallbackAsync(ImageFileItem image)
    {
        if (thumbnailService is null)
        {
            return;
        }

        try
        {
            var path = thumbnailService.TryGetCached(image.FilePath);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                path = await thumbnailService
                    .GenerateThumbnailIfNeeded(image.FilePath, CancellationToken.None)
                    .ConfigureAwait(true);
            }

            if (image.IsRealized && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                await AssignThumbnailFromFileAsync(image, path, false).ConfigureAwait(true);
            }
        }
        catch
        {
            // Thumbnail failures are ignored.
        }
    }

    /// <summary>
    /// Loads thumbnails one at a time in list order, driving the progress bar and a running status
    /// message until done or cancelled.
    /// </summary>
    private async Task LoadGalleryThumbnailsAsync(
        IReadOnlyList<ImageFileItem> imageItems,
        CancellationToken ct)
    {
        if (thumbnailService is null || imageItems.Count == 0)
        {
            IsProgressVisible = false;
            return;
        }

        ProgressMaximum = imageItems.Count;
        Progress = 0;
        IsProgressVisible = true;

        var loadedCount = 0;
        foreach (var image in imageItems)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                var path = thumbnailService.TryGetCached(image.FilePath);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    path = await thumbnailService
                        .GenerateThumbnailIfNeeded(image.FilePath, ct)
                        .ConfigureAwait(true);
                }

                ct.ThrowIfCancellationRequested();

                // The item must still be in allImages, so thumbnails are not assigned to items
                // from a folder that has since been replaced.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && allImages.Contains(image))
                {
                    await AssignThumbnailFromFileAsync(image, path, false).ConfigureAwait(true);
                    loadedCount++;
                    Progress = loadedCount;
                    StatusMessage = Localizer.TrFormat("MainWindowVm_Status_LoadedThumbsFormat", CurrentImageCount, loadedCount, imageItems.Count);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // A failed item still advances progress, but an item skipped by the check above
                // does not.
                loadedCount++;
                Progress = loadedCount;
            }
        }

        // The final status is shown and the bar hidden only when the run was not cancelled and a
        // folder is set.
        if (!ct.IsCancellationRequested && CurrentFolderPath is not null)
        {
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_LoadedFromFormat", CurrentImageCount, CurrentFolderPath);
            IsProgressVisible = false;
        }
    }

    /// <summary>
    /// Basic rows appear first. On cancellation they stay without file metadata, and on any other
    /// failure an error row is added.
    /// </summary>
    private async Task LoadSelectedImageDetailsAsync(ImageFileItem value, CancellationToken ct)
    {
        try
        {
            ClearMetadataRows();
            AddBasicMetadataRows(value);

            if (fileMetadataService is not null)
            {
                var document = await fileMetadataService.LoadAsync(value.FilePath, ct).ConfigureAwait(true);
                ct.ThrowIfCancellationRequested();
                AddMetadataRows(document);
            }
        }
        catch (OperationCanceledException)
        {
            // Selection changed before metadata finished.
        }
        catch (Exception ex)
        {
            FileMetadataRows.Add("Metadata failed: " + ex.Message);
        }
    }

    private async Task RestoreViewStateAsync(CancellationToken ct)
    {
        if (navigationStateService is null)
        {
            return;
        }

        // The flag stays set during every read and assignment and is cleared in finally, even if a
        // read throws or is cancelled.
        isRestoringViewState = true;
        try
        {
            var metadataPanelState = await navigationStateService.GetMetadataPanelStateAsync(ct).ConfigureAwait(true);
            var metadataWidth = await navigationStateService.GetMetadataPanelWidthAsync(ct).ConfigureAwait(true);
            var thumbnailState = await navigationStateService.GetThumbnailWidthAsync(ct).ConfigureAwait(true);
            var subfolderStripState = await navigationStateService.GetSubfolderStripExpandedAsync(ct).ConfigureAwait(true);
            var subfolderIconSize = await navigationStateService.GetSubfolderIconSizeAsync(ct).ConfigureAwait(true);

            // Missing values get defaults and are clamped; e.g. a stored metadata width of 800
            // becomes 640, and a thumbnail width of 50 becomes 76.
            metadataPanelExpandedWidth = Math.Clamp(metadataWidth ?? 320, 220, 640);
            SetMetadataPanelState(string.IsNullOrWhiteSpace(metadataPanelState) ? "expanded" : metadataPanelState);
            ThumbnailWidth = Math.Clamp(thumbnailState ?? 144, 76, 320);
            IsSubfolderStripExpanded = subfolderStripState ?? true;
            SubfolderIconSize = subfolderIconSize ?? FolderCardIconSize.Medium;
        }
        finally
        {
            isRestoringViewState = false;
        }
    }
}

/*
 * Keeps the main window's folder tree in step with the disk and holds the browsing, selection and
 * ordering state of the image list. File-system watcher events arrive off the UI thread. They are
 * posted to the dispatcher and queued as paths. A 400 ms timer then batches them into one tree
 * refresh, and the queue shares a lock with the watcher dictionary. Selection works through the
 * selectedItems collection, the primary SelectedImage and an anchor index into the visible Images
 * list. Custom ordering rebuilds allImages with fresh fractional ranks and saves them in the
 * background, and a one-shot sort reuses that same path to freeze a sorted order as the custom
 * order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Models;
using SytaRio.Core.Ordering;
using SytaRio.Services.Archives;
using SytaRio.Data.Repositories;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Threading;
using SytaRio.Astro;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>Stop every folder-tree watcher.</summary>
    public void StopAllFolderTreeWatchers()
    {
        // Takes the same gate as the refresh queue. Each Dispose failure is swallowed so that one
        // broken watcher cannot stop the rest from being disposed and the dictionary from being
        // cleared.
        lock (folderTreeWatcherGate)
        {
            foreach (var w in folderTreeWatchers.Values) { try { w.Dispose(); } catch { } }
            folderTreeWatchers.Clear();
        }
    }

    /// <summary>
    /// The watcher raises this event on a thread-pool thread, so any work that touches the tree or
    /// the current folder is posted to the UI dispatcher. The parent is the folder the watcher
    /// observes.
    /// </summary>
    private void OnFolderTreeWatcherChanged(object? sender, FileSystemEventArgs e)
    {
        if (sender is not FileSystemWatcher watcher) return;
        var parent = watcher.Path;

        // A content change reloads the parent only when the changed file is an archive path; edits
        // to any other file are ignored.
        if (e.ChangeType == WatcherChangeTypes.Changed)
        {
            if (ArchiveMediaReader.IsArchivePath(e.FullPath))
                ScheduleFolderTreeRefresh(parent);
            return;
        }

        // For a rename, the old path is the one that may still exist as a tree node. Other events
        // have no old path, so the current path stands in for both.
        var oldPath = (e as RenamedEventArgs)?.OldFullPath ?? e.FullPath;
        var changedPathIsArchive = ArchiveMediaReader.IsArchivePath(e.FullPath) ||
                                   ArchiveMediaReader.IsArchivePath(oldPath);
        // A new directory, or an archive change other than a rename, only needs the parent's
        // children reloaded; a rename also goes on to check whether browsing must leave the old path.
        if ((changedPathIsArchive || Directory.Exists(e.FullPath)) && e.ChangeType != WatcherChangeTypes.Renamed)
        {
            ScheduleFolderTreeRefresh(parent);
            return;
        }

        // A deleted directory no longer exists on disk, so it falls through to here rather than to
        // the branch above. The node lookup runs later on the UI thread. Example: the watcher
        // observes C:\a and C:\a\b is deleted while C:\a\b\c is open; the node C:\a\b covers the
        // current folder, so browsing leaves it.
        if (e.ChangeType is WatcherChangeTypes.Deleted or WatcherChangeTypes.Renamed)
        {
            ScheduleFolderTreeRefresh(parent);
            Dispatcher.UIThread.Post(() =>
            {
                if (FindFolderNode(oldPath) is { } childNode &&
                    !childNode.IsPlaceholder && !childNode.IsVirtualGroup &&
                    CurrentFolderPath is { } currentFolder && IsPathAtOrUnder(currentFolder, childNode.FullPath))
                {
                    NavigateAwayFromMissingFolder(childNode.Parent?.FullPath ?? parent);
                }
            });
        }
    }

    /// <summary>Leaves a folder that vanished from disk for its parent, or the nearest folder above it that still exists.</summary>
    private void NavigateAwayFromMissingFolder(string? parentPath)
    {
        // Nothing is loaded for an empty path. Otherwise the load goes to the nearest existing
        // folder above parentPath, and parentPath itself is used only when no such ancestor is
        // found.
        if (string.IsNullOrWhiteSpace(parentPath)) return;
        _ = LoadFolderAsync(FindNearestExistingAncestor(parentPath) ?? parentPath);
    }

    private void OnFolderTreeWatcherError(object? sender, ErrorEventArgs e)
    {
        // The path is null when the sender is not a watcher, and the scheduled refresh then
        // returns at once. The watcher is re-created only if the folder's node is still expanded.
        var path = (sender as FileSystemWatcher)?.Path;
        ScheduleFolderTreeRefresh(path);
        Dispatcher.UIThread.Post(() =>
        {
            UnwatchExpandedFolder(path);
            if (!string.IsNullOrWhiteSpace(path) && FindFolderNode(path) is { IsExpanded: true })
                WatchExpandedFolder(path);
        });
    }

    /// <summary>
    /// Works as a debounce. Each call adds the path to the queue and restarts the timer, so a burst
    /// of events yields one refresh that runs 400 ms after the last event.
    /// </summary>
    private void ScheduleFolderTreeRefresh(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        Dispatcher.UIThread.Post(() =>
        {
            lock (folderTreeWatcherGate) { pendingFolderTreeRefresh.Add(path); }
            // The timer is created lazily on first use and then reused for every later burst.
            folderTreeRefreshTimer ??= CreateFolderTreeRefreshTimer();
            folderTreeRefreshTimer.Stop();
            folderTreeRefreshTimer.Start();
        });
    }

    private DispatcherTimer CreateFolderTreeRefreshTimer()
    {
        // Background priority lets the tick wait behind more urgent UI work. The tick stops the
        // timer first so that it fires once per burst. It takes a snapshot of the queue and clears
        // it under the lock, so paths queued during the await start a new batch. Exceptions are
        // swallowed because this async lambda is an event handler and has no caller to receive
        // them.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            List<string> paths;
            lock (folderTreeWatcherGate) { paths = pendingFolderTreeRefresh.ToList(); pendingFolderTreeRefresh.Clear(); }

            try { await RefreshFolderNodesAsync(paths).ConfigureAwait(true); } catch { }
        };
        return timer;
    }

    /// <summary>
    /// A linear walk of the whole tree that skips placeholders, virtual groups and nodes without a
    /// path. The first node in enumeration order whose path compares equal is returned.
    /// </summary>
    private FolderNode? FindFolderNode(string path)
        => EnumerateFolderNodes(FolderTree).FirstOrDefault(node =>
            !node.IsPlaceholder && !node.IsVirtualGroup &&
            !string.IsNullOrWhiteSpace(node.FullPath) &&
            IsSamePath(node.FullPath, path));

    /// <summary>
    /// Trailing separators are trimmed first; without this, GetDirectoryName("C:\a\b\") would
    /// return C:\a\b itself. The given path is never tested, only the folders above it. Example:
    /// C:\a\b\ is trimmed to C:\a\b, then C:\a is checked, then C:\, and null is returned once
    /// GetDirectoryName runs out.
    /// </summary>
    internal static string? FindNearestExistingAncestor(string path)
    {
        var candidate = Path.GetDirectoryName(path.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        while (!string.IsNullOrWhiteSpace(candidate))
        {
            if (Directory.Exists(candidate)) return candidate;
            candidate = Path.GetDirectoryName(candidate);
        }
        return null;
    }

    // ------------------------------------------------------------------ Navigation

    public async Task NavigateToFolderNodeAsync(FolderNode? node, CancellationToken ct = default)
    {
        if (node is null || node.IsPlaceholder || node.IsVirtualGroup || node.IsSearchResults || node.IsArchiveLocation)
            return;
        if (string.IsNullOrWhiteSpace(node.FullPath)) return;

        // Search mode is left before the same-path check, so clicking the current folder during a
        // search still returns to browse mode without a reload.
        if (IsSearchMode)
            ExitSearchModeCore(restoreTreeSelection: false);

        // Selecting the folder that is already open does not reload it.
        if (!string.IsNullOrWhiteSpace(CurrentFolderPath) &&
            IsSamePath(CurrentFolderPath, node.FullPath))
            return;

        await LoadFolderAsync(node.FullPath, ct).ConfigureAwait(true);
    }

    public async Task NavigateToBreadcrumbAsync(FolderNode? node, CancellationToken ct = default)
    {
        if (node is null || string.IsNullOrWhiteSpace(node.FullPath)) return;
        // Unlike the tree navigation, this skips the node-kind and same-path checks, so a
        // breadcrumb always reloads, even when it points at the current folder.
        await OpenChosenFolderAsync(node.FullPath, ct).ConfigureAwait(true);
    }

    /// <summary>Opens a folder in browse mode.</summary>
    public async Task OpenChosenFolderAsync(string folderPath, CancellationToken ct = default)
    {
        // Leaves search without restoring the earlier tree selection, then loads the folder
        // unconditionally.
        if (IsSearchMode) ExitSearchModeCore(restoreTreeSelection: false);
        await LoadFolderAsync(folderPath, ct).ConfigureAwait(true);
    }

    public void StartBreadcrumbEdit()
    {
        if (!HasCurrentFolder) return;
        // The original text is kept so that cancelling can put it back.
        breadcrumbEditOriginalPath = CurrentFolderPath ?? string.Empty;
        EditableBreadcrumbPath = breadcrumbEditOriginalPath;
        IsEditingBreadcrumbPath = true;
    }

    public void CancelBreadcrumbEdit()
    {
        if (!IsEditingBreadcrumbPath) return;
        EditableBreadcrumbPath = breadcrumbEditOriginalPath;
        IsEditingBreadcrumbPath = false;
    }

    /// <summary>
    /// Returns false and keeps the editor open, with a status message, when the input is empty,
    /// malformed or not found. Returns true once the editor has closed.
    /// </summary>
    public async Task<bool> CommitBreadcrumbEditAsync(CancellationToken ct = default)
    {
        var typed = EditableBreadcrumbPath?.Trim();
        if (string.IsNullOrWhiteSpace(typed))
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_EnterPath");
            return false;
        }

        // Network paths skip normalization and the existence check and are opened as typed. Only
        // the remembered original is stored in the UNC-server normalized form.
        if (IsNetworkPath(typed))
        {
            IsEditingBreadcrumbPath = false;
            breadcrumbEditOriginalPath = NormalizeUncServerPath(typed);
            await OpenChosenFolderAsync(typed, ct).ConfigureAwait(true);
            return true;
        }

        string normalized;
        // NormalizePath may throw on malformed input, and that case is reported as an invalid path
        // format.
        try { normalized = NormalizePath(typed!); }
        catch { StatusMessage = Localizer.TrFormat("MainWindowVm_Status_InvalidPathFormat", typed!); return false; }

        // Typing the folder that is already open only closes the editor. If a search is active, it
        // returns to browse mode and restores the tree selection, without reloading.
        if (!string.IsNullOrWhiteSpace(CurrentFolderPath) &&
            string.Equals(NormalizePath(CurrentFolderPath), normalized, PathStringComparison))
        {
            IsEditingBreadcrumbPath = false;
            if (IsSearchMode)
                ExitSearchModeCore(restoreTreeSelection: true);
            return true;
        }

        // Existence is checked only for local paths, because network paths returned earlier.
        if (!Directory.Exists(normalized))
        {
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_FolderNotFoundFormat", normalized);
            return false;
        }

        IsEditingBreadcrumbPath = false;
        breadcrumbEditOriginalPath = normalized;
        await OpenChosenFolderAsync(normalized, ct).ConfigureAwait(true);
        return true;
    }

    public async Task NavigateToSubfolderAsync(FolderNode? node, CancellationToken ct = default)
    {
        // Archive locations in the subfolder strip are not opened.
        if (node is null || node.IsArchiveLocation || string.IsNullOrWhiteSpace(node.FullPath)) return;
        await OpenChosenFolderAsync(node.FullPath, ct).ConfigureAwait(true);
    }

    public async Task EnsureFolderChildrenAsync(FolderNode? node, CancellationToken ct = default)
    {
        if (node is null) return;
        // Loads the children once; an already loaded node is left as it is.
        await LoadFolderChildrenAsync(node, forceRefresh: false, ct).ConfigureAwait(true);
    }

    // ------------------------------------------------------------------ Image detail / selection

    private int ActiveCount => Images.Count;
    /// <summary>
    /// These helpers index the visible Images list, so selectionAnchorIndex is a position in Images
    /// and not in allImages.
    /// </summary>
    private ImageFileItem ActiveAt(int index) => Images[index];
    private int ActiveIndexOf(ImageFileItem image) => Images.IndexOf(image);

    /// <summary>
    /// Keeps each item's IsSelected flag and the selectedItems collection in step.
    /// </summary>
    private void SetItemSelected(ImageFileItem image, bool selected)
    {
        image.IsSelected = selected;
        if (selected) selectedItems.Add(image); else selectedItems.Remove(image);
    }

    public void SelectImage(ImageFileItem? image, bool clearExisting = true)
    {
        if (clearExisting) ClearSelectionCore();
        // Records the anchor so that a later range selection can extend from this image.
        if (image is not null) { SetItemSelected(image, true); selectionAnchorIndex = ActiveIndexOf(image); }
        SelectedImage = image;
        RefreshStatusCounters();
    }

    /// <summary>
    /// Deselecting the primary image moves the primary role to the first remaining selected item,
    /// or to null. The anchor is left unchanged on a deselect.
    /// </summary>
    public void ToggleImageSelection(ImageFileItem image)
    {
        SetItemSelected(image, !image.IsSelected);
        if (image.IsSelected)
        {
            SelectedImage = image;
            selectionAnchorIndex = ActiveIndexOf(image);
        }
        else if (ReferenceEquals(SelectedImage, image))
        {
            SelectedImage = selectedItems.FirstOrDefault();
        }
        RefreshStatusCounters();
    }

    public void SelectImageRange(ImageFileItem image)
    {
        if (ActiveCount == 0) return;
        var targetIndex = ActiveIndexOf(image);
        if (targetIndex < 0) return;
        // The anchor is the saved index when it is still in range. Otherwise it is the primary
        // image's index, and otherwise the target itself. Example: anchor 2 and a click on index 5
        // select 2..5 and keep the anchor at 2, so a following click on index 0 selects 0..2.
        var anchor = selectionAnchorIndex is { } saved && saved >= 0 && saved < ActiveCount
            ? saved
            : SelectedImage is null ? targetIndex : ActiveIndexOf(SelectedImage);
        // Covers a primary image that is no longer in Images, for which IndexOf returns -1.
        if (anchor is < 0) anchor = targetIndex;

        ClearSelectionCore();
        var start = Math.Min(anchor, targetIndex);
        var end = Math.Max(anchor, targetIndex);
        for (var i = start; i <= end; i++) SetItemSelected(ActiveAt(i), true);
        selectionAnchorIndex = anchor;
        SelectedImage = image;
        RefreshStatusCounters();
    }

    public bool SelectAdjacentImage(int offset, bool extendSelection)
    {
        if (ActiveCount == 0) return false;
        var current = SelectedImage is null ? -1 : ActiveIndexOf(SelectedImage);
        // With no current image, moving forward starts from -1 and moving back starts from Count,
        // so offset +1 lands on the first item and -1 on the last. Example: with 10 items, current
        // index 9 and offset +1, the target 10 is clamped to 9.
        if (current < 0) current = offset >= 0 ? -1 : ActiveCount;
        var target = Math.Clamp(current + offset, 0, ActiveCount - 1);
        var image = ActiveAt(target);
        if (extendSelection) SelectImageRange(image);
        else SelectImage(image);
        return true;
    }

    public bool SelectBoundaryImage(bool toEnd, bool extendSelection)
    {
        if (ActiveCount == 0) return false;
        var image = ActiveAt(toEnd ? ActiveCount - 1 : 0);
        if (extendSelection) SelectImageRange(image);
        else SelectImage(image);
        return true;
    }

    public void SelectAllVisibleImages()
    {
        // Adds to the existing selection. An existing primary image and anchor are kept.
        foreach (var image in Images) SetItemSelected(image, true);
        if (SelectedImage is null)
        {
            SelectedImage = Images.FirstOrDefault();
            selectionAnchorIndex = SelectedImage is null ? null : ActiveIndexOf(SelectedImage);
        }
        RefreshStatusCounters();
    }

    public void UnselectAllImages()
    {
        ClearSelectionCore();
        SelectedImage = null;
        selectionAnchorIndex = null;
        RefreshStatusCounters();
    }

    public void ApplyMarqueeSelection(
        IReadOnlySet<ImageFileItem> intersectedImages,
        IReadOnlySet<ImageFileItem> baseSelection,
        bool additiveSelection,
        bool toggleSelection)
    {
        // baseSelection is the selection taken before the drag. The current selectedItems are
        // included so that items which have left the rectangle are re-evaluated. In toggle mode,
        // items inside the rectangle flip their base state. In additive mode, the base and the
        // rectangle are combined. Otherwise, only the rectangle counts. Example in toggle mode: an
        // item that was selected at the start and lies inside the rectangle ends up deselected.
        var affected = new HashSet<ImageFileItem>(intersectedImages);
        affected.UnionWith(baseSelection);
        affected.UnionWith(selectedItems);

        foreach (var image in affected)
        {
            var desired = toggleSelection
                ? intersectedImages.Contains(image) ? !baseSelection.Contains(image) : baseSelection.Contains(image)
                : additiveSelection
                    ? baseSelection.Contains(image) || intersectedImages.Contains(image)
                    : intersectedImages.Contains(image);
            SetItemSelected(image, desired);
        }

        var selected = selectedItems.FirstOrDefault();
        selectionAnchorIndex = selected is null ? null : ActiveIndexOf(selected);
        SelectedImage = selected;
        RefreshStatusCounters();
    }

    public IReadOnlyList<ImageFileItem> GetSelectedImages() => selectedItems.ToList();

    /// <summary>
    /// Duplicates are removed case-insensitively, whatever PathStringComparer is.
    /// </summary>
    public IReadOnlyList<string> GetSelectedImagePaths()
        => selectedItems.Select(i => i.FilePath).Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Reads the backing allImages list rather than the visible Images list.
    /// </summary>
    public IReadOnlyList<string> GetCurrentFolderImagePaths()
        => allImages.Select(i => i.FilePath).Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public IReadOnlyList<ImageFileItem> GetTransferImages(ImageFileItem? fallbackImage = null)
    {
        // A non-empty selection always wins, and the fallback image is used only when nothing is
        // selected.
        var selected = GetSelectedImages();
        if (selected.Count > 0) return selected;
        return fallbackImage is null ? Array.Empty<ImageFileItem>() : new[] { fallbackImage };
    }

    public bool CanApplyCustomOrder(IReadOnlyList<string> filePaths)
    {
        // Returns true only when every path matches an image in Images; repeated paths collapse in
        // the set. Each matched path is removed, and the method returns as soon as the set is
        // empty.
        if (IsSearchMode || filePaths.Count == 0) return false;
        var moving = filePaths.ToHashSet(PathStringComparer);
        foreach (var image in Images)
            if (moving.Remove(image.FilePath) && moving.Count == 0) return true;
        return false;
    }

    public void ApplyCustomOrder(
        IReadOnlyList<string> filePaths,
        ImageFileItem? targetImage,
        bool insertAfter)
    {
        if (!CanApplyCustomOrder(filePaths)) return;

        // The comparer is chosen to match PathStringComparison, so membership follows the same
        // case rule as the check above.
        var movingPaths = filePaths.ToHashSet(PathStringComparison == StringComparison.OrdinalIgnoreCase
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        var ordered = Images.ToList();
        var moving = ordered.Where(image => movingPaths.Contains(image.FilePath)).ToList();
        if (moving.Count == 0) return;

        // The moving items are removed before the target is located. If the target is itself one
        // of them, IndexOf returns -1 and the block goes to the end. Example: in [A,B,C,D], moving
        // B before D leaves [A,C,D], where D is at 2, giving [A,C,B,D]. The moving items keep
        // their relative order from Images.
        foreach (var image in moving) ordered.Remove(image);

        var insertIndex = targetImage is null ? ordered.Count : ordered.IndexOf(targetImage);
        if (insertIndex < 0) insertIndex = ordered.Count;
        else if (insertAfter) insertIndex++;
        insertIndex = Math.Clamp(insertIndex, 0, ordered.Count);
        ordered.InsertRange(insertIndex, moving);

        ReindexAndPersistCustomOrder(ordered);
        CurrentSortField = FileSortField.Custom;
        ApplyPresentation();
        StatusMessage = moving.Count == 1
            ? $"Moved {moving[0].FileName} in custom order."
            : $"Moved {moving.Count} images in custom order.";
    }

    /// <summary>
    /// insertIndex counts positions in the current list, so moved items before it are subtracted.
    /// Example: in [A,B,C,D,E], moving B and C to index 4 gives movedBefore 2, remaining [A,D,E]
    /// and target 2, which produces [A,D,B,C,E]. The block is inserted in movingImages order.
    /// </summary>
    public void ApplyCustomOrder(IReadOnlyList<ImageFileItem> movingImages, int insertIndex)
    {
        if (IsSearchMode || movingImages.Count == 0) return;
        var ordered = Images.ToList();
        var movingSet = movingImages.ToHashSet();
        // Every moving image must be in the visible list, or nothing changes.
        if (!movingImages.All(ordered.Contains)) return;

        insertIndex = Math.Clamp(insertIndex, 0, ordered.Count);
        var movedBefore = ordered.Take(insertIndex).Count(movingSet.Contains);
        var remaining = ordered.Where(image => !movingSet.Contains(image)).ToList();
        var target = Math.Clamp(insertIndex - movedBefore, 0, remaining.Count);
        remaining.InsertRange(target, movingImages);

        ReindexAndPersistCustomOrder(remaining);
        CurrentSortField = FileSortField.Custom;
        ApplyPresentation();
        StatusMessage = movingImages.Count == 1
            ? $"Moved {movingImages[0].FileName} in custom order."
            : $"Moved {movingImages.Count} images in custom order.";
    }

    /// <summary>
    /// Assigns fractional ranks in the given order, rebuilds the backing list
    /// from it and persists the order in the background.
    /// </summary>
    private void ReindexAndPersistCustomOrder(List<ImageFileItem> ordered)
    {
        // One rank is produced per item and assigned in list order. allImages is rebuilt to hold
        // exactly the ordered items. Saving is fire-and-forget, so the UI does not wait for the
        // catalog.
        var ranks = FractionalRank.Between(null, null, ordered.Count);
        allImages.Clear();
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].SetCustomOrder(ranks[i]);
            allImages.Add(ordered[i]);
        }
        _ = PersistCustomOrderAsync(ordered);
    }

    private async Task PersistCustomOrderAsync(IReadOnlyList<ImageFileItem> ordered)
    {
        // Images whose FileId is Guid.Empty are left out, and nothing is saved when no ids remain.
        // Failures are only logged, because no caller awaits this task.
        if (catalogService is null) return;
        var ids = ordered
            .Where(image => image.FileId != Guid.Empty)
            .Select(image => image.FileId)
            .ToList();
        if (ids.Count == 0) return;

        try
        {
            await catalogService.SaveCustomOrderAsync(ids).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CUSTOM-ORDER] Failed to persist custom order for {Count} files.", ids.Count);
        }
    }

    // ------------------------------------------------------------------ Search mode

    public void EnterSearchMode()
    {
        // Entering search stops the catalog availability watch, cancels its pending load and
        // clears any blocked-catalog state. A non-empty query is run at once; otherwise the list
        // is only re-presented.
        StopCatalogAvailabilityWatch();
        engineCatalogAvailabilityLoadCts?.Cancel();
        IsCatalogViewBlocked = false; BlockedCatalogFolderPath = null;
        IsSearchMode = true;
        SelectTreeNode(searchResultsNode);
        ClearSelectionCore();
        if (!string.IsNullOrWhiteSpace(SearchQuery))
            ScheduleSearch(SearchQuery, immediate: true);
        else
            ApplyPresentation();
    }

    public void ExitSearchMode()
    {
        ExitSearchModeCore(restoreTreeSelection: true);
    }

    private void ExitSearchModeCore(bool restoreTreeSelection)
    {
        // The mode flag is cleared before ApplyPresentation, which runs last. restoreTreeSelection
        // is passed through to decide whether the tree goes back to its earlier node.
        IsSearchMode = false;
        CancelSearch();
        ClearSelectionCore();
        SelectedImage = null;
        ClearSearchResults();
        HasSearched = false;
        RemoveSearchResultsNode(restoreTreeSelection);
        ApplyPresentation();
    }

    public void ClearSearch() => SearchQuery = string.Empty;

    // ------------------------------------------------------------------ Subfolder strip

    public void ToggleSubfolderStrip()
    {
        // Does nothing when the current folder has no subfolders.
        if (!HasCurrentSubfolders) return;
        IsSubfolderStripExpanded = !IsSubfolderStripExpanded;
    }

    // ------------------------------------------------------------------ Sort/group helpers

    public void SetSortField(FileSortField sortField)
    {
        // When active sorting is off and no search runs, any field other than FileName or
        // Diskorder is applied as a one-shot sort. The result is frozen into the custom order
        // instead of becoming the current field.
        var oneShot = !IsActiveSortEnabled && !IsSearchMode &&
                      sortField is not FileSortField.FileName and not FileSortField.Diskorder;
        if (oneShot)
        {
            ApplyOneShotSort(sortField, IsSortDescending);
            return;
        }

        // Re-selecting the current field clears the one-shot marker, except for Custom. It
        // reassigns disk order or re-presents the list, and saves the sort state.
        if (CurrentSortField == sortField)
        {
            if (sortField != FileSortField.Custom)
            {
                appliedOneShotSortField = null;
                NotifySortStateChanged();
            }
            if (sortField == FileSortField.Diskorder)
                _ = AssignDiskOrderThenPresentAsync();
            else
                ApplyPresentation();
            _ = SaveCurrentCatalogSortStateAsync();
            return;
        }

        CurrentSortField = sortField;
        // For a new field, only Diskorder starts extra work here.
        if (sortField == FileSortField.Diskorder)
            _ = AssignDiskOrderThenPresentAsync();
    }

    private async Task AssignDiskOrderThenPresentAsync()
    {
        await AssignDiskOrderAsync(allImages, CancellationToken.None).ConfigureAwait(true);
        // Checked after the await because the sort field may have changed while disk order was
        // being assigned.
        if (CurrentSortField == FileSortField.Diskorder)
            ApplyPresentation();
    }

    public void SetSortDescending(bool isDescending)
    {
        // While a one-shot sort is in effect, flipping the direction sorts again by that field and
        // freezes the new order.
        if (!IsActiveSortEnabled && !IsSearchMode && appliedOneShotSortField is { } oneShotSortField)
        {
            ApplyOneShotSort(oneShotSortField, isDescending);
            return;
        }

        IsSortDescending = isDescending;
    }

    /// <summary>
    /// Sorts the backing list once by the given field and direction, then
    /// freezes the result as the custom order.
    /// </summary>
    private void ApplyOneShotSort(FileSortField sortField, bool descending)
    {
        appliedOneShotSortField = sortField;
        // The flag is raised only while IsSortDescending is assigned, and the finally block lowers
        // it even if the setter throws. The sort reads allImages, not the visible list.
        isApplyingOneShotSort = true;
        try { IsSortDescending = descending; }
        finally { isApplyingOneShotSort = false; }

        FreezeOrderAsCustom(SortImagesBy(allImages, sortField, descending).ToList());
    }

    private void FreezeOrderAsCustom(List<ImageFileItem> ordered)
    {
        ReindexAndPersistCustomOrder(ordered);

        // The first branch only assigns the field. When the field is already Custom, the else
        // branch refreshes the view and saves the sort state directly.
        if (CurrentSortField != FileSortField.Custom)
        {
            CurrentSortField = FileSortField.Custom;
        }
        else
        {
            RefreshPresentationOrLocalFilter();
            _ = SaveCurrentCatalogSortStateAsync();
        }
        NotifySortStateChanged();
    }

    public void SetGrouping(CatalogLocalGroupingMode groupingMode) => CurrentCatalogLocalGrouping = groupingMode;

    public void SetMetadataPanelState(string state)
    {
        // Any value other than expanded or closed, after trimming and lowercasing, becomes
        // expanded; for example " Closed " becomes closed and hides the panel. The collapsed flag
        // and the width are reset in every case. Saving is skipped while view state is being
        // restored, so a restore does not write back to storage.
        var normalized = state.Trim().ToLowerInvariant();
        if (normalized is not ("expanded" or "closed"))
            normalized = "expanded";
        IsMetadataPanelVisible = normalized == "expanded";
        IsMetadataPanelCollapsed = false;
        MetadataPanelWidth = metadataPanelExpandedWidth;
        NotifyMetadataPanelStateChanged();
        if (!isRestoringViewState) _ = SaveMetadataPanelStateAsync(normalized);
    }
}

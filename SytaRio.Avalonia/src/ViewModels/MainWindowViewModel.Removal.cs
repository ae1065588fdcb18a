/*
 * Handles metadata-panel resizing, thumbnail regeneration, and removal or renaming of images in
 * the main window's view model. It also maps stored AI-draft and review-badge JSON onto image
 * flags, and keeps the folder tree in step with mounted volumes and safe-write rules. Removal runs
 * from a set of paths through every image list, lookup dictionary, pending-request set, preview
 * group and the selection, and disposes the items only at the end. Volume-change events are posted
 * to the UI thread, may move the view to a fallback folder, and then merge fresh tree roots into
 * FolderTree. Safe-write badges are applied per node whenever children load, and repainted
 * tree-wide when the policy initializes or its rules change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using global::Avalonia;
using global::Avalonia.Input;
using global::Avalonia.Media.Imaging;
using global::Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Media;
using LibVLCSharp.Shared;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Sets the metadata-column width (called when the drag splitter finishes resizing).
    /// Updates the in-memory expanded width — so re-expanding restores it — and persists it.
    /// Ignored while collapsed, where the width should stay 0.
    /// </summary>
    public void SetMetadataPanelWidth(double width)
    {
        if (IsMetadataPanelCollapsed)
            return;

        // Keeps the width between 220 and 640; a drag to 100 stores 220 and a drag to 800 stores
        // 640, so the remembered expanded width is always inside that range.
        width = Math.Clamp(width, 220d, 640d);
        metadataPanelExpandedWidth = width;
        MetadataPanelWidth = width;
        SaveMetadataPanelWidthAsync(width);
    }

    /// <summary>
    /// Reports how many images the current selection would refresh — used to decide whether to
    /// confirm before re-rendering thumbnails.
    /// </summary>
    public int CountThumbnailsToRefresh()
    {
        return GetSelectedImages().Count;
    }

    /// <summary>
    /// Recreates the cached thumbnail for every selected image from its source file, replacing
    /// both the on-disk cache entry and the displayed thumbnail. Images whose regeneration fails
    /// keep their previous thumbnail. <paramref name="report"/> fires before and after each image
    /// (with the running total), so the caller can show progress.
    /// </summary>
    public async Task<int> RefreshSelectedThumbnailsAsync(Action<string, int> report = null, CancellationToken ct = default)
    {
        if (thumbnailService is null)
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_ThumbServiceUnavailable");
            return 0;
        }

        IReadOnlyList<ImageFileItem> images = GetSelectedImages();
        if (images.Count == 0)
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_NoImageSelected");
            return 0;
        }

        int rebuilt = 0;
        foreach (ImageFileItem image in images)
        {
            // Cancellation is checked between images, so images already processed keep their new
            // thumbnails when the loop stops with an exception.
            ct.ThrowIfCancellationRequested();
            report?.Invoke(Localizer.TrFormat("MainWindow_Status_RecreatingThumbnail_Format", image.FileName), rebuilt);

            ThumbnailGenerationResult result = await thumbnailService
                .RefreshThumbnailAsync(image.FilePath, ct)
                .ConfigureAwait(true);
            // When the service returns no result or no path, the cache lookup for the source file
            // supplies the path instead.
            string newPath = result?.ThumbnailPath ?? thumbnailService.TryGetCached(image.FilePath);

            // The displayed thumbnail is replaced only if a path exists on disk; otherwise the old
            // one stays, but the image is still counted, so the return value counts processed
            // images rather than successes.
            if (!string.IsNullOrWhiteSpace(newPath) && File.Exists(newPath))
                await AssignThumbnailFromFileAsync(image, newPath, forceReload: true).ConfigureAwait(true);

            rebuilt++;
            report?.Invoke(Localizer.TrFormat("MainWindow_Status_RecreatingThumbnail_Format", image.FileName), rebuilt);
        }

        return rebuilt;
    }

    public void RemoveImagesByPath(
        IReadOnlySet<string> filePaths)
    {
        if (filePaths.Count == 0)
            return;

        // Paths are normalized and stored with PathStringComparer so that the lookups below match
        // the keys used by filesByPath and searchResultsByPath.
        var removedPaths = filePaths
            .Select(NormalizePath)
            .ToHashSet(PathStringComparer);
        // When a search is active, the removed paths are also added to its own removed-path set.
        activeSearchRemovedPaths?.UnionWith(removedPaths);

        var removedItems = new HashSet<ImageFileItem>();
        // Serves as the RemoveAll predicate for both lists and collects the matched items. Because
        // removedItems is a HashSet, an item present in allImages and in the search results is
        // recorded once.
        bool TakeRemoved(ImageFileItem image)
        {
            if (!removedPaths.Contains(image.FilePath))
                return false;

            removedItems.Add(image);
            return true;
        }

        allImages.RemoveAll(TakeRemoved);
        int searchRemoved = searchResultItems.RemoveAll(TakeRemoved);

        // When no loaded item matched, nothing else is touched; the dictionaries and collections
        // stay as they were.
        if (removedItems.Count == 0)
            return;

        foreach (string path in removedPaths)
        {
            filesByPath.Remove(path);
            searchResultsByPath.Remove(path);
        }

        localFilteredEntries?.RemoveAll(entry => removedItems.Contains(entry.Item));
        searchResultEntries?.RemoveAll(entry => removedItems.Contains(entry.Item));

        // Each pending thumbnail and release-status set drops the removed items so that no later
        // work is queued for disposed objects.
        pendingThumbnailRequests.ExceptWith(removedItems);
        thumbnailViewportItems.ExceptWith(removedItems);
        pendingReleaseStatusRequests.ExceptWith(removedItems);

        foreach (ImageFileItem removed in removedItems)
        {
            releaseStatusLoadedPaths.Remove(removed.FilePath);
            SetItemSelected(removed, false);
        }

        // The anchor item is looked up before removal, because its index shifts afterwards. For
        // example, an anchor at index 5 with two removed items before it is found again at index 3
        // through IndexOf; if the anchor itself is removed, the index becomes null.
        ImageFileItem? anchor = selectionAnchorIndex is int anchorIndex && anchorIndex >= 0 && anchorIndex < Images.Count
            ? Images[anchorIndex]
            : null;

        RemoveVisibleImages(Images, removedItems);
        selectionAnchorIndex = anchor is null || removedItems.Contains(anchor)
            ? null
            : Images.IndexOf(anchor);

        bool groupsChanged = false;
        // Iterates backwards so that RemoveAt(i) never shifts a group not yet visited. Groups
        // whose Images is not an ObservableCollection are left as they are, and a group emptied by
        // the removal is dropped.
        for (int i = PreviewGroups.Count - 1; i >= 0; i--)
        {
            ImageGroupViewModel group = PreviewGroups[i];
            if (group.Images is not ObservableCollection<ImageFileItem> items)
                continue;

            if (!RemoveVisibleImages(items, removedItems))
                continue;

            group.RefreshCount();
            if (group.Count == 0)
            {
                PreviewGroups.RemoveAt(i);
                groupsChanged = true;
            }
        }

        // Clears the selection only when the selected image was removed; otherwise the status
        // counters are refreshed directly.
        if (SelectedImage is not null && removedItems.Contains(SelectedImage))
            SelectedImage = null;
        else
            RefreshStatusCounters();

        // Disposal comes last, after every collection, set and the selection have released the
        // items.
        foreach (ImageFileItem removed in removedItems)
            removed.Dispose();

        if (groupsChanged)
        {
            OnPropertyChanged(nameof(HasPreviewGroups));
            OnPropertyChanged(nameof(CatalogLocalGroupingLabel));
        }

        // The search node and its status text are refreshed only when search results actually lost
        // items while search mode is on.
        if (searchRemoved > 0 && IsSearchMode)
        {
            UpdateSearchResultsNode();
            OnPropertyChanged(nameof(SearchStatusText));
        }
    }

    /// <summary>
    /// Removes, from the end towards the start, every entry found in removedItems. Returns true if
    /// at least one entry was removed, which the group loop uses to decide whether to recount.
    /// </summary>
    private static bool RemoveVisibleImages(
        ObservableCollection<ImageFileItem> images,
        HashSet<ImageFileItem> removedItems)
    {
        bool removed = false;

        // Reverse order keeps the indices of unvisited entries stable while RemoveAt runs.
        for (int i = images.Count - 1; i >= 0; i--)
        {
            if (!removedItems.Contains(images[i]))
                continue;

            images.RemoveAt(i);
            removed = true;
        }

        return removed;
    }

    public async Task RemoveDeletedFilesAsync(
        IReadOnlySet<string> deletedFullPaths,
        CancellationToken ct = default)
    {
        if (deletedFullPaths.Count == 0)
            return;

        // Catalog pruning needs a current folder, because catalog entries are addressed by paths
        // relative to it.
        if (catalogService is not null && !string.IsNullOrWhiteSpace(CurrentFolderPath))
        {
            string root = CurrentFolderPath!;
            // Turns full paths into trimmed, forward-slash paths relative to the current folder.
            // With root /photos, /photos/a/b.jpg becomes a/b.jpg, while /other/x.jpg becomes
            // ../other/x.jpg and is dropped by the ".." filter. Duplicates differing only in case
            // collapse to one.
            List<string> deletedRelativePaths = deletedFullPaths
                .Select(path => Path.GetRelativePath(root, path).Trim().Replace('\\', '/'))
                .Where(relative => !string.IsNullOrWhiteSpace(relative) && !relative.StartsWith("..", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (deletedRelativePaths.Count > 0)
            {
                try
                {
                    await catalogService
                        .DeleteFilesByRelativePathsAsync(deletedRelativePaths, ct)
                        .ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // A failed prune is only logged; the in-memory removal below still runs.
                    Log.Warning(ex, "Failed to prune deleted files from the catalog.");
                }
            }
        }

        RemoveImagesByPath(deletedFullPaths);
    }

    public void UpdateAiDraftStateByPath(string filePath, bool hasDraft, bool hasError)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // Updates every loaded item whose path matches under PathStringComparison, so duplicates
        // all receive the same flags.
        foreach (ImageFileItem image in allImages.Where(image => string.Equals(image.FilePath, filePath, PathStringComparison)))
        {
            image.HasStoredAiDraft = hasDraft;
            image.HasStoredAiError = hasError;
        }
    }

    public void RenameImageInPlace(ImageFileItem image, string newFullPath)
    {
        if (image is null || string.IsNullOrWhiteSpace(newFullPath))
            return;

        // The old key is taken before ApplyRename, which changes FilePath. The dictionary is then
        // re-keyed under the normalized new path and the presentation is reapplied.
        string oldPath = NormalizePath(image.FilePath);
        image.ApplyRename(newFullPath);
        filesByPath.Remove(oldPath);
        filesByPath[NormalizePath(newFullPath)] = image;
        ApplyPresentation();
    }

    private static void ApplyAiDraftPresentation(ImageFileItem image, string aiMetadataJson)
    {
        if (string.IsNullOrWhiteSpace(aiMetadataJson))
            return;

        try
        {
            // The draft flag is set only when the deserialized result holds some value. Malformed
            // JSON throws, and the catch leaves both flags unchanged.
            StoredAiMetadataDraft? draft = System.Text.Json.JsonSerializer.Deserialize<StoredAiMetadataDraft>(aiMetadataJson);
            image.HasStoredAiDraft = draft?.Result.HasAnyValues == true;
            image.HasStoredAiError = draft?.HasError == true;
        }
        catch
        {
        }
    }

    private static void ApplyReviewBadgePresentation(ImageFileItem image, string appMetadataJson)
    {
        // All four flags are reset first, so an image whose metadata no longer lists a badge loses
        // it even when the JSON is empty or has no matching entry.
        image.HasPossibleOutOfFocusIssue = false;
        image.HasPossibleCorrectableCompositionIssue = false;
        image.HasPossibleInvalidCompositionIssue = false;
        image.HasRetouchSuggested = false;

        if (string.IsNullOrWhiteSpace(appMetadataJson))
            return;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(appMetadataJson);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return;

            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
                    continue;
                // Entries with a non-empty Section other than "File" are skipped; entries without
                // a Section, or with an empty one, are still considered.
                if (element.TryGetProperty("Section", out var sectionEl) &&
                    sectionEl.GetString() is { Length: > 0 } section &&
                    !string.Equals(section, "File", StringComparison.Ordinal))
                    continue;

                if (!element.TryGetProperty("TagKey", out var keyEl) ||
                    !string.Equals(keyEl.GetString(), "ReviewBadges", StringComparison.Ordinal))
                    continue;

                var raw = element.TryGetProperty("Value", out var valEl) ? valEl.GetString() : null;
                ApplyReviewBadgeCodes(image, ReviewBadgeMetadata.Parse(raw));
                // Only the first matching ReviewBadges entry is applied.
                break;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each flag is set from the presence of one code: "PO", "PC", "PI" and "RN" map in that order
    /// to the four flags, and any other code in the set has no effect.
    /// </summary>
    private static void ApplyReviewBadgeCodes(ImageFileItem image, IReadOnlySet<string> badges)
    {
        image.HasPossibleOutOfFocusIssue = badges.Contains("PO");
        image.HasPossibleCorrectableCompositionIssue = badges.Contains("PC");
        image.HasPossibleInvalidCompositionIssue = badges.Contains("PI");
        image.HasRetouchSuggested = badges.Contains("RN");
    }

    public void ClearReviewBadgeOnItems(
        IReadOnlyCollection<ImageFileItem> items,
        string badgeCode)
    {
        // Normalize returning null ends the call without changes. A normalized code outside the
        // four cases falls through the switch and changes nothing.
        string? code = ReviewBadgeMetadata.Normalize(badgeCode);
        if (code is null)
        {
            return;
        }

        foreach (ImageFileItem image in items)
        {
            switch (code)
            {
                case "PO":
                    image.HasPossibleOutOfFocusIssue = false;
                    break;
                case "PC":
                    image.HasPossibleCorrectableCompositionIssue = false;
                    break;
                case "PI":
                    image.HasPossibleInvalidCompositionIssue = false;
                    break;
                case "RN":
                    image.HasRetouchSuggested = false;
                    break;
            }
        }
    }

    public void UpdateMetadataDraftStateByPath(string filePath, bool hasDraft)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        foreach (ImageFileItem image in allImages.Where(image => string.Equals(image.FilePath, filePath, PathStringComparison)))
            image.HasStoredMetadataDraft = hasDraft;
    }

    private void RestoreIdleIndicators(long loadGeneration)
    {
        // Only the load whose generation is still active may reset the indicators, so a finished
        // stale load cannot hide the progress of a newer one.
        if (!IsActiveFolderLoad(loadGeneration))
        {
            return;
        }

        IsPreviewAreaBusy = false;
        IsProgressVisible = false;
        Progress = 0;
    }

    private async Task LoadFolderTreeRootsAsync(CancellationToken ct)
    {
        if (folderTreeService is null)
        {
            return;
        }

        // Archive subtrees are detached before Clear, so they are released before their nodes
        // leave the tree.
        DetachArchiveTree(FolderTree);
        FolderTree.Clear();
        IReadOnlyList<FolderNode> rootNodes = await folderTreeService
            .LoadRootsAsync(ct)
            .ConfigureAwait(true);
        foreach (FolderNode root in rootNodes)
        {
            FolderTree.Add(root);
        }

        // The rule set may not be loaded yet at startup; RefreshAllSafeWriteBadges
        // repaints once its initialization finishes.
        ApplySafeWriteBadges(rootNodes);
        ApplyFullFileVersionsBadgesAsync(rootNodes);

        if (IsSearchMode)
        {
            UpdateSearchResultsNode();
        }

        // The first few non-virtual roots get their child folders loaded immediately at startup.
        foreach (FolderNode root in rootNodes.Where(root => !root.IsVirtualGroup).Take(8))
        {
            await LoadFolderChildrenAsync(root, forceRefresh: false, ct)
                .ConfigureAwait(true);
        }
    }

    private void RemovableMediaMonitor_VolumesChanged(
        object? sender,
        MediaVolumesChangedEventArgs e)
    {
        // The unmounted list is captured on the raising thread and then used inside the posted UI
        // callback.
        IReadOnlyList<MediaVolume> unmounted = e.Unmounted;
        SytaRio.App.Avalonia.Services.UiStallWatchdog.Mark(
            $"volumes-changed raised mounted={e.Mounted.Count} unmounted={unmounted.Count}");

        // Mutates the FolderTree — UI thread only.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                SytaRio.App.Avalonia.Services.UiStallWatchdog.Mark("volumes-changed ui-start");

                // While the catalog view is blocked, the blocked folder counts as the current
                // location, so removing its volume is still handled.
                string? current = IsCatalogViewBlocked ? BlockedCatalogFolderPath : CurrentFolderPath;
                if (unmounted.Count > 0
                    && !string.IsNullOrWhiteSpace(current)
                    && unmounted.Any(v => IsPathAtOrUnder(current, v.Path)))
                {
                    SytaRio.App.Avalonia.Services.UiStallWatchdog.Mark("volumes-changed active-volume-removed");
                    await HandleActiveVolumeRemovedAsync(current).ConfigureAwait(true);
                }

                await MergeFolderTreeRootsAsync(CancellationToken.None).ConfigureAwait(true);
                SytaRio.App.Avalonia.Services.UiStallWatchdog.Mark("volumes-changed ui-done");
            }
            catch
            {
            }
        }, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Matches case-insensitively on normalized paths. An ancestor such as E:\ already ends with a
    /// separator and is used as the prefix as is; /media/usb becomes /media/usb/, so /media/usb2/x
    /// is not treated as lying under it.
    /// </summary>
    private static bool IsPathAtOrUnder(string path, string ancestor)
    {
        if (string.IsNullOrWhiteSpace(ancestor))
        {
            return false;
        }

        string normalizedPath = NormalizePath(path);
        string normalizedAncestor = NormalizePath(ancestor);
        if (string.Equals(normalizedPath, normalizedAncestor, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string prefix = normalizedAncestor.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedAncestor
            : normalizedAncestor + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private async Task HandleActiveVolumeRemovedAsync(string removedCurrentPath)
    {
        // Stop watching and loading the removed volume.
        StopCatalogAvailabilityWatch();
        // The catalog watch, the running folder load and the folder watcher are stopped before any
        // fallback load starts.
        folderLoadCts?.Cancel();
        StopFolderWatcher();

        string? fallback = ResolveFallbackFolderAfterRemoval(removedCurrentPath);
        // The fallback must still exist when checked; if it does, loading it replaces the view,
        // and the device-removed status is set afterwards.
        if (!string.IsNullOrWhiteSpace(fallback) && Directory.Exists(fallback))
        {
            await LoadFolderAsync(fallback).ConfigureAwait(true);
            StatusMessage = Localizer.Tr("MainWindowVm_Status_DeviceRemoved");
            return;
        }

        // Raising the generation makes in-flight loads inactive for IsActiveFolderLoad, so they
        // cannot restore a view of the removed folder after it is cleared here.
        Interlocked.Increment(ref folderLoadGeneration);
        openFolderLockService?.Release();
        ClearImages();
        ClearMetadataRows();
        SelectedImage = null;
        CurrentFolderPath = null;
        IsCatalogViewBlocked = false;
        BlockedCatalogFolderPath = null;
        engineRequestedFolderPath = null;
        RefreshNavigationCounters();
        StatusMessage = Localizer.Tr("MainWindowVm_Status_DeviceRemoved");
    }

    /// <summary>
    /// Releases the Open Folder lock when it holds the folder that is about to be changed.
    /// </summary>
    public void PrepareForFolderMutation(string targetFolderPath)
    {
        // With no lock service the condition is false, and nothing is released.
        if (openFolderLockService?.IsLocking(targetFolderPath) ?? false)
        {
            openFolderLockService.Release();
        }
    }

    private static string? ResolveFallbackFolderAfterRemoval(string removedPath)
    {
        string? candidate = removedPath;
        // Walks up parent directories, at most 64 levels, and returns the first one that still
        // exists. Separators are trimmed first, so a trailing slash does not yield the same folder
        // as its own parent.
        for (int i = 0; i < 64 && !string.IsNullOrWhiteSpace(candidate); i++)
        {
            string? parent = System.IO.Path.GetDirectoryName(candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(parent))
            {
                break;
            }

            if (StorageAvailabilityDirectoryExists(parent))
            {
                return parent;
            }

            candidate = parent;
        }

        // Outside Windows, no drive-root fallback is tried when no ancestor exists.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        return ResolveNearestAvailableWindowsDriveRoot(removedPath);
    }

    private static string? ResolveNearestAvailableWindowsDriveRoot(string removedPath)
    {
        string? removedRoot = Path.GetPathRoot(removedPath);
        // With no drive letter in the removed path, 'Z' is used, so every lettered drive below Z
        // qualifies in the first search.
        char removedLetter = !string.IsNullOrEmpty(removedRoot) && char.IsLetter(removedRoot[0])
            ? char.ToUpperInvariant(removedRoot[0])
            : 'Z';
        var roots = new List<string>();
        try
        {
            // A drive that throws while being queried is skipped; a failure to enumerate drives at
            // all returns null.
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                    {
                        continue;
                    }

                    roots.Add(drive.RootDirectory.FullName);
                }
                catch
                {
                }
            }
        }
        catch
        {
            return null;
        }

        // Prefers the nearest ready drive below the removed letter, and otherwise the lowest one.
        // With F removed and C, D and G ready, D is chosen; with C removed and D and G ready,
        // nothing is below C, so D is chosen. Roots for which GetDriveLetter gives 0 are excluded
        // in both searches.
        string? below = roots
            .Where(r => GetDriveLetter(r) != 0 && GetDriveLetter(r) < removedLetter)
            .OrderByDescending(GetDriveLetter)
            .FirstOrDefault();
        if (below is not null)
        {
            return below;
        }

        return roots
            .Where(r => GetDriveLetter(r) != 0)
            .OrderBy(GetDriveLetter)
            .FirstOrDefault();
    }

    /// <summary>
    /// Any exception from the existence check counts as not available.
    /// </summary>
    private static bool StorageAvailabilityDirectoryExists(string path)
    {
        try
        {
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private async Task MergeFolderTreeRootsAsync(CancellationToken ct)
    {
        if (folderTreeService is null)
        {
            return;
        }

        SytaRio.App.Avalonia.Services.UiStallWatchdog.Mark("merge-roots load-start");
        IReadOnlyList<FolderNode> freshRoots = await folderTreeService
            .LoadRootsAsync(ct)
            .ConfigureAwait(true);
        SytaRio.App.Avalonia.Services.UiStallWatchdog.Mark("merge-roots load-done");
        // Fresh root paths are compared case-insensitively, in the same way the insertion check
        // below compares them.
        var freshPaths = new HashSet<string>(
            freshRoots.Select(r => r.FullPath),
            StringComparer.OrdinalIgnoreCase);

        // Runs backwards so that RemoveAt is safe. Virtual groups and the search-results node are
        // never removed here; only real roots absent from the fresh list are removed.
        for (int i = FolderTree.Count - 1; i >= 0; i--)
        {
            FolderNode root = FolderTree[i];
            if (!root.IsVirtualGroup && !root.IsSearchResults && !freshPaths.Contains(root.FullPath))
            {
                // Detach archive subtrees under the vanished root and signal each of them.
                var removedArchives = DetachArchiveTree(new[] { root });
                FolderTree.RemoveAt(i);
                foreach (string archivePath in removedArchives)
                {
                    TreeArchiveInvalidated?.Invoke(this, archivePath);
                }
            }
        }

        for (int freshIndex = 0; freshIndex < freshRoots.Count; freshIndex++)
        {
            FolderNode fresh = freshRoots[freshIndex];
            if (!FolderTree.Any(n => string.Equals(n.FullPath, fresh.FullPath, StringComparison.OrdinalIgnoreCase)))
            {
                // When the search-results node sits at index 0, new roots are shifted by one so
                // that they keep their relative order after it. For example, fresh index 2 is
                // inserted at 3, clamped to the current count.
                int insertionOffset = FolderTree.Count > 0 && FolderTree[0].IsSearchResults ? 1 : 0;
                int insertIndex = Math.Min(freshIndex + insertionOffset, FolderTree.Count);
                FolderTree.Insert(insertIndex, fresh);

                // Only real new roots have their children loaded right away; virtual groups are
                // only inserted.
                if (!fresh.IsVirtualGroup)
                {
                    await LoadFolderChildrenAsync(fresh, forceRefresh: false, ct)
                        .ConfigureAwait(true);
                }
            }
        }
    }

    private async Task LoadFolderChildrenAsync(
        FolderNode node,
        bool forceRefresh = false,
        CancellationToken ct = default)
    {
        // Archive nodes are expanded by the archive loader, so the folder-tree service and the
        // loaded-state checks do not apply to them.
        if (node.IsArchiveLocation)
        {
            await LoadArchiveChildrenAsync(node, ct);
            return;
        }

        if (folderTreeService is null || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath))
        {
            return;
        }

        // An already loaded node is reloaded only when forceRefresh is set.
        if (node.IsLoaded && !forceRefresh)
        {
            return;
        }

        IReadOnlyList<FolderNode> children = await folderTreeService
            .GetTreeChildrenAsync(node.FullPath, ct)
            .ConfigureAwait(true);
        // Checked again after the await, so a cancelled load never changes the node's children.
        ct.ThrowIfCancellationRequested();

        // Virtual groups and network hosts have their children replaced wholesale, while ordinary
        // folders are reconciled with the existing child nodes.
        if (node.IsVirtualGroup || node.IsNetworkHost)
        {
            // Real children only; placeholders never enter the visible tree.
            DetachArchiveTree(node.Children);
            node.Children.Clear();
            foreach (FolderNode child in children.Where(child => !child.IsPlaceholder))
            {
                child.Parent = node;
                node.Children.Add(child);
            }
        }
        else
        {
            ReconcileTreeChildren(node, children);
        }

        // The node's has-children state follows the resulting child count, so a folder that turned
        // out empty is marked as having none.
        node.MarkLoaded(hasChildren: node.Children.Count > 0);
        ApplySafeWriteBadges(node.Children);
        ApplyFullFileVersionsBadgesAsync(node.Children);
    }

    private void ApplySafeWriteBadges(IEnumerable<FolderNode> nodes)
    {
        if (safeWritePolicy is null)
        {
            return;
        }

        foreach (FolderNode node in nodes)
        {
            // Placeholders, archive locations and nodes without a path are skipped and keep their
            // current badge.
            if (node.IsPlaceholder
                || node.IsArchiveLocation
                || string.IsNullOrWhiteSpace(node.FullPath))
            {
                continue;
            }

            SafeWriteResolution resolution = safeWritePolicy.Resolve(node.FullPath);
            // An enabled resolution shows Enabled when the rule is explicit and Inherited
            // otherwise; a disabled one shows None.
            node.SafeWriteBadge = resolution.Enabled
                ? (resolution.IsExplicit ? SafeWriteBadge.Enabled : SafeWriteBadge.Inherited)
                : SafeWriteBadge.None;
        }
    }

    private async Task InitializeSafeWritePolicyAsync(ISafeWritePolicy policy)
    {
        try
        {
            // Badges are repainted only after initialization succeeds; if it fails, the exception
            // is logged and the nodes keep their current badges.
            await policy.InitializeAsync().ConfigureAwait(true);
            RefreshAllSafeWriteBadges();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load the safe-write rules; folders will show no badge.");
        }
    }

    private void SafeWritePolicy_RulesChanged(object? sender, EventArgs e)
    {
        // May arrive on a background thread; the tree is UI-owned.
        Dispatcher.UIThread.Post(RefreshAllSafeWriteBadges);
    }

    private void RefreshAllSafeWriteBadges()
    {
        foreach (FolderNode root in FolderTree)
        {
            // Each root is badged itself, and the recursion then covers every child collection
            // below it, including nodes that were loaded earlier.
            ApplySafeWriteBadges([root]);
            RefreshSafeWriteBadgesRecursively(root);
        }

        // Raised once, after the whole tree has been repainted.
        SafeWriteBadgesRefreshed?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshSafeWriteBadgesRecursively(FolderNode node)
    {
        ApplySafeWriteBadges(node.Children);
        foreach (FolderNode child in node.Children)
        {
            RefreshSafeWriteBadgesRecursively(child);
        }
    }

    /// <summary>
    /// Raised after the safe-write badges of the whole folder tree were refreshed.
    /// </summary>
    public event EventHandler? SafeWriteBadgesRefreshed;
}

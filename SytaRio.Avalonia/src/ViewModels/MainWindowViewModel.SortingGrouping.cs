/*
 * Filters, sorts and groups the main window's images for the preview pane, and keeps the
 * catalog-backed metadata filter and the search in step with user input. Preview groups are built
 * two ways: BuildPreviewGroups groups the in-memory display list by a computed key, while
 * BuildPreviewGroupsFromEntries takes rows the catalog filter query has already grouped and
 * ordered. Both pass a list of titles and items to ReconcilePreviewGroups, which edits the
 * existing observable groups in place when their titles still line up, using a
 * longest-increasing-subsequence pass to move as few items as possible. Filter reloads and
 * searches are debounced through cancellation token sources that each new request cancels and
 * replaces, so a superseded request is not applied. Disk order is computed on a background thread
 * and written back to the items once that work completes.
 */
using SytaRio.Core.Comparers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Serilog;
using SytaRio.App.Avalonia.Views;
using SytaRio.Astro;
using System;
using System.Collections;
using SytaRio.App.Avalonia.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SytaRio.App.Avalonia.ViewModels;


public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Consecutive entries with the same GroupKey form one group, so the entries must already be
    /// ordered by group. A key that comes back later starts a second group with the same title:
    /// keys A, A, B, A give groups A(2), B(1), A(1).
    /// </summary>
    private void BuildPreviewGroupsFromEntries(List<LocalFilteredEntry> entries)
    {
        List<(string Title, IReadOnlyList<ImageFileItem> Images)> desired = new();

        if (entries.Count > 0)
        {
            // With grouping off, every entry goes into one localized group and the entries' keys
            // are ignored.
            if (CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.None)
            {
                desired.Add((Localizer.Tr("MainWindow_Group_AllImages"), entries.Select(e => e.Item).ToList()));
            }
            else
            {
                List<ImageFileItem> current = new();
                string? currentKey = null;
                string displayTitle = string.Empty;

                foreach (LocalFilteredEntry entry in entries)
                {
                    bool groupChanged = currentKey == null
                        || !string.Equals(entry.GroupKey, currentKey, StringComparison.Ordinal);

                    if (groupChanged)
                    {
                        // On the first entry the list is still empty, so no group is emitted
                        // before the first one opens.
                        if (current.Count > 0)
                        {
                            desired.Add((displayTitle, current));
                        }

                        // A new list is needed because the previous one now belongs to the tuple
                        // added to desired.
                        current = new List<ImageFileItem>();
                        currentKey = entry.GroupKey;
                        // A blank label is shown as the literal text "Unknown", not as a localized
                        // string.
                        displayTitle = string.IsNullOrWhiteSpace(entry.GroupLabel) ? "Unknown" : entry.GroupLabel;
                    }

                    current.Add(entry.Item);
                }

                // The loop only emits a group when the next one starts, so the last open group is
                // flushed here.
                if (current.Count > 0)
                {
                    desired.Add((displayTitle, current));
                }
            }
        }

        // This also runs when there are no entries; the empty desired list makes the reconcile
        // step clear all preview groups.
        ReconcilePreviewGroups(desired);
    }

    private IEnumerable<ImageFileItem> FilterImages(IEnumerable<ImageFileItem> source)
    {
        // Outside search mode, or with a blank query, the source sequence is returned unchanged.
        if (!IsSearchMode || string.IsNullOrWhiteSpace(SearchQuery))
        {
            return source;
        }

        // The query is trimmed so surrounding spaces don't block a match, and it is captured in a
        // local for the lazy Where below. Matching is a case-insensitive substring test on the
        // name or the full path, so a folder name in the query matches every file under that
        // folder.
        string searchQuery = SearchQuery.Trim();
        return source.Where(image =>
            image.FileName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ||
            image.FilePath.Contains(searchQuery, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Populates <see cref="ImageFileItem.DiskOrder"/> with the filesystem enumeration
    /// position, computed in one background pass over the images' directories.
    /// </summary>
    private static async Task AssignDiskOrderAsync(IReadOnlyList<ImageFileItem> images, CancellationToken ct)
    {
        // An empty list returns before any background work starts.
        if (images.Count == 0)
        {
            return;
        }

        // The background pass and the write-back loop both iterate this copy, not the caller's
        // list.
        List<ImageFileItem> snapshot = images.ToList();
        Dictionary<string, int> order = await Task.Run(() =>
        {
            Dictionary<string, int> map = new(PathStringComparer);
            HashSet<string> visited = new(PathStringComparer);
            // One counter runs across all directories, so every file of the first directory met
            // gets a lower number than any file of a later one. For example, if the first
            // directory holds 3 files, they get 0 to 2 and the next directory starts at 3.
            // Directories are ranked by the first image from each one in the input.
            int index = 0;
            foreach (ImageFileItem image in snapshot)
            {
                // Cancellation mid-pass returns a partial map. If the token is already cancelled
                // before the task starts, the await throws instead.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                string? directory = Path.GetDirectoryName(image.FilePath);
                // visited.Add returns false for a directory already enumerated, so each directory
                // is read once however many images it holds.
                if (string.IsNullOrEmpty(directory) || !visited.Add(directory))
                {
                    continue;
                }

                try
                {
                    foreach (string path in Directory.EnumerateFiles(directory))
                    {
                        // Every file in the directory is numbered, not just the listed images, so
                        // the positions images receive can have gaps. Both the map and the lookup
                        // go through DiskOrderKey so differently written paths to the same file
                        // still match.
                        map[DiskOrderKey(path)] = index++;
                    }
                }
                catch
                {
                    // Unreadable directory keeps whatever order it had.
                }
            }

            return map;
        }, ct).ConfigureAwait(true);

        foreach (ImageFileItem image in snapshot)
        {
            // Images without a position (unreadable directory, cancelled pass, or a key that
            // doesn't match) get int.MaxValue and sort after every located file.
            image.DiskOrder = order.TryGetValue(DiskOrderKey(image.FilePath), out int position) ? position : int.MaxValue;
        }
    }

    /// <summary>
    /// If GetFullPath throws, the raw path is used as the key, so one bad path does not abort the
    /// whole pass.
    /// </summary>
    private static string DiskOrderKey(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    private IEnumerable<ImageFileItem> SortImages(IEnumerable<ImageFileItem> source)
    {
        return SortImagesBy(source, CurrentSortField, IsSortDescending);
    }

    /// <summary>
    /// Custom and Diskorder return before the descending flag is read, so they always sort
    /// ascending.
    /// </summary>
    private static IEnumerable<ImageFileItem> SortImagesBy(IEnumerable<ImageFileItem> source, FileSortField sortField, bool descending)
    {
        // Items with a CustomOrder sort first (key 0 before 1). Their CustomOrder strings are
        // compared ordinally, so "10" sorts before "9". Items without one fall back to natural
        // name order.
        if (sortField == FileSortField.Custom)
        {
            // Manually placed images keep their dropped order on top; the rest follow as by name.
            return source
                .OrderBy(image => image.CustomOrder == null ? 1 : 0)
                .ThenBy(image => image.CustomOrder, StringComparer.Ordinal)
                .ThenBy(image => image.FileName, NaturalStringComparer.OrdinalIgnoreCase);
        }

        if (sortField == FileSortField.Diskorder)
        {
            // Filesystem enumeration order, with the file name as a tie-breaker.
            return source
                .OrderBy(image => image.DiskOrder)
                .ThenBy(image => image.FileName, NaturalStringComparer.OrdinalIgnoreCase);
        }

        // The default branch sorts by natural name order only, so "img2" sorts before "img10".
        IOrderedEnumerable<ImageFileItem> ordered = sortField switch
        {
            FileSortField.Size => source
                .OrderBy(image => image.FileSizeBytes)
                .ThenBy(image => image.FileName, NaturalStringComparer.OrdinalIgnoreCase),
            FileSortField.ImageType => source
                .OrderBy(image => image.FileType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(image => image.FileName, NaturalStringComparer.OrdinalIgnoreCase),
            FileSortField.ModifiedDate => source
                .OrderBy(image => image.Modified)
                .ThenBy(image => image.FileName, NaturalStringComparer.OrdinalIgnoreCase),
            FileSortField.ImageTakenTime => source
                .OrderBy(image => image.Modified)
                .ThenBy(image => image.FileName, NaturalStringComparer.OrdinalIgnoreCase),
            _ => source
                .OrderBy(image => image.FileName, NaturalStringComparer.OrdinalIgnoreCase)
        };

        // Reverse flips the whole ordering, including the name tie-breaker, so files of equal size
        // come out Z to A in descending mode.
        return descending ? ordered.Reverse() : ordered;
    }

    /// <summary>
    /// Each group key doubles as the group's title. Groups are ordered by key, ignoring case, so
    /// yyyy-MM-dd date keys come out in chronological order. GroupBy keeps the source order inside
    /// each group, so the prior sort still holds within a group.
    /// </summary>
    private void BuildPreviewGroups(IReadOnlyList<ImageFileItem> displayImages)
    {
        List<(string Title, IReadOnlyList<ImageFileItem> Images)> desired = new();

        if (displayImages.Count > 0)
        {
            if (CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.None)
            {
                desired.Add((Localizer.Tr("MainWindow_Group_AllImages"), displayImages));
            }
            else
            {
                foreach (IGrouping<string, ImageFileItem> group in displayImages
                             .GroupBy(GetGroupKey)
                             .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
                {
                    desired.Add((group.Key, group.ToList()));
                }
            }
        }

        ReconcilePreviewGroups(desired);
    }

    /// <summary>
    /// Updates <see cref="PreviewGroups"/> in place rather than rebuilding the collection
    /// from scratch so a debounced search that returns the same results does not clear and
    /// repopulate the tree. Groups are matched by position and their item collections are
    /// reconciled item-by-item, which keeps top-to-bottom order observable while
    /// minimising virtualisation churn for the common case of a one-step change.
    /// </summary>
    private void ReconcilePreviewGroups(IReadOnlyList<(string Title, IReadOnlyList<ImageFileItem> Images)> desired)
    {
        // Groups can be reused only when the count is unchanged and not zero. An empty desired
        // list always takes the rebuild branch, which just clears the groups.
        bool canReuseExistingGroups = desired.Count == PreviewGroups.Count && desired.Count > 0;

        if (canReuseExistingGroups)
        {
            for (int groupIndex = 0; groupIndex < desired.Count; groupIndex++)
            {
                // Positions must have ordinally equal titles and an ObservableCollection, the only
                // kind that can be edited in place. One mismatch at any position rebuilds every
                // group.
                if (!string.Equals(PreviewGroups[groupIndex].Title, desired[groupIndex].Title, StringComparison.Ordinal)
                    || PreviewGroups[groupIndex].Images is not ObservableCollection<ImageFileItem>)
                {
                    canReuseExistingGroups = false;
                    break;
                }
            }
        }

        if (canReuseExistingGroups)
        {
            for (int groupIndex = 0; groupIndex < desired.Count; groupIndex++)
            {
                // The cast holds because the loop above already confirmed every group's Images is
                // an ObservableCollection.
                ObservableCollection<ImageFileItem> target = (ObservableCollection<ImageFileItem>)PreviewGroups[groupIndex].Images;
                ReconcileImageCollection(target, desired[groupIndex].Images);
                // RefreshCount is called after the item edits so it sees the collection's final
                // contents.
                PreviewGroups[groupIndex].RefreshCount();
            }
        }
        else
        {
            // On the rebuild path, every group is replaced by a new view model built from the
            // desired title and items.
            PreviewGroups.Clear();
            foreach ((string title, IReadOnlyList<ImageFileItem> images) group in desired)
            {
                PreviewGroups.Add(new ImageGroupViewModel(group.title, group.images));
            }
        }

        // Both the reuse and rebuild paths raise these notifications.
        OnPropertyChanged(nameof(HasPreviewGroups));
        NotifyGroupingStateChanged();
    }

    /// <summary>
    /// Mutates <paramref name="target"/> so that it ends up with the same items in the same
    /// order as <paramref name="desired"/>. Items no longer wanted are removed, the longest
    /// run of items already in desired order stays in place, and the rest are reinserted.
    /// </summary>
    private static void ReconcileImageCollection(ObservableCollection<ImageFileItem> target, IReadOnlyList<ImageFileItem> desired)
    {
        // Items missing from desired are removed first. The loop runs backward so each removal
        // leaves the indices still to be visited unchanged.
        if (target.Count > 0)
        {
            HashSet<ImageFileItem> desiredSet = new(desired);
            for (int index = target.Count - 1; index >= 0; index--)
            {
                if (!desiredSet.Contains(target[index]))
                {
                    target.RemoveAt(index);
                }
            }
        }

        // When nothing survives, the desired items are appended in order and no subsequence work
        // is needed.
        if (target.Count == 0)
        {
            foreach (ImageFileItem image in desired)
            {
                target.Add(image);
            }

            return;
        }

        // Index map so we can compute remaining items in a single pass without an
        // O(n^2) IndexOf loop.
        Dictionary<ImageFileItem, int> desiredIndex = new(desired.Count);
        for (int index = 0; index < desired.Count; index++)
        {
            desiredIndex[desired[index]] = index;
        }

        // After the first pass every remaining item is in desired, so each lookup finds an index.
        // For example, target [C, A, B] with desired [A, B, C] gives positions [2, 0, 1].
        int[] currentPositions = new int[target.Count];
        for (int i = 0; i < target.Count; i++)
        {
            currentPositions[i] = desiredIndex[target[i]];
        }

        // The items whose relative order already matches the target survive in place.
        // Every other item is removed and later reinserted at its desired position.
        HashSet<ImageFileItem> keptInPlace = new(LongestIncreasingSubsequenceIndices(currentPositions).Select(index => target[index]));

        // Removal runs backward so it doesn't shift the indices of items not yet visited.
        for (int index = target.Count - 1; index >= 0; index--)
        {
            if (!keptInPlace.Contains(target[index]))
            {
                target.RemoveAt(index);
            }
        }

        // The kept items are already in desired relative order, so a forward walk only needs to
        // insert where the item at an index differs. In the example the target is [A, B]: indices
        // 0 and 1 match, and at index 2 the target is too short, so C is inserted there.
        for (int index = 0; index < desired.Count; index++)
        {
            ImageFileItem image = desired[index];
            if (index >= target.Count || !ReferenceEquals(target[index], image))
            {
                target.Insert(index, image);
            }
        }
    }

    /// <summary>
    /// Returns the indices (ascending) of one longest subsequence of <paramref name="values"/>
    /// whose values are strictly increasing — the items a reconcile pass can keep in place.
    /// </summary>
    private static List<int> LongestIncreasingSubsequenceIndices(int[] values)
    {
        // This is the patience-sorting method and runs in O(n log n). tailIndices[k] holds the
        // index of the smallest last value of any increasing run of length k+1, so the values it
        // points to rise strictly and can be binary searched.
        int count = values.Length;
        List<int> result = new List<int>();
        if (count == 0)
        {
            return result;
        }

        List<int> tailIndices = new List<int>();
        int[] predecessors = new int[count];

        for (int i = 0; i < count; i++)
        {
            // The search finds the first tail whose value is greater than or equal to values[i].
            // An equal value therefore replaces a tail instead of extending it, which keeps the
            // result strictly increasing.
            int lo = 0, hi = tailIndices.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (values[tailIndices[mid]] < values[i])
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            // The new element extends the best run of length lo, so its predecessor is that run's
            // tail, or -1 when it starts a new run.
            predecessors[i] = lo > 0 ? tailIndices[lo - 1] : -1;
            if (lo == tailIndices.Count)
            {
                tailIndices.Add(i);
            }
            else
            {
                tailIndices[lo] = i;
            }
        }

        // The walk starts at the tail of the longest run and follows predecessors down to -1, then
        // the list is reversed. For values [2, 0, 1], the tails end as [1, 2] with predecessor[2]
        // = 1, so the walk gives [2, 1], which reverses to [1, 2].
        int index = tailIndices[tailIndices.Count - 1];
        while (index >= 0)
        {
            result.Add(index);
            index = predecessors[index];
        }

        result.Reverse();
        return result;
    }

    private string GetGroupKey(ImageFileItem image)
    {
        // FileType falls back to a localized unknown label. Date uses the modified date as
        // yyyy-MM-dd. The camera, lens and ISO modes put every image into one localized unknown
        // group, because no such metadata is read here.
        return CurrentCatalogLocalGrouping switch
        {
            CatalogLocalGroupingMode.FileType => string.IsNullOrWhiteSpace(image.FileType) ? Localizer.Tr("MainWindow_Group_UnknownType") : image.FileType,
            CatalogLocalGroupingMode.Date => image.Modified.ToString("yyyy-MM-dd"),
            CatalogLocalGroupingMode.CameraModel => Localizer.Tr("MainWindow_Group_UnknownCamera"),
            CatalogLocalGroupingMode.LensModel => Localizer.Tr("MainWindow_Group_UnknownLens"),
            CatalogLocalGroupingMode.Iso => Localizer.Tr("MainWindow_Group_UnknownIso"),
            _ => Localizer.Tr("MainWindow_Group_AllImages")
        };
    }

    private void ScheduleCatalogLocalFilterReload()
    {
        // Any pending reload is cancelled first, so the result of a query still running is
        // discarded whatever branch follows.
        localFilterReloadCts?.Cancel();
        localFilterReloadCts?.Dispose();
        localFilterReloadCts = null;

        if (!HasCatalogLocalFilterPresentation)
        {
            // Metadata filters are cleared: fall back to presentation over allImages only.
            localFilteredEntries = null;
            ApplyPresentation();
            return;
        }

        // Without a filter service or a catalog database path, the view falls back to the
        // unfiltered presentation, as when the filters are cleared.
        if (catalogLocalFilterService is null
            || string.IsNullOrEmpty(catalogService?.Current?.DatabasePath))
        {
            localFilteredEntries = null;
            ApplyPresentation();
            return;
        }

        localFilterReloadCts = new CancellationTokenSource();
        // The task is not awaited; it catches its own exceptions.
        _ = ReloadCatalogLocalFilterAsync(localFilterReloadCts.Token);
    }

    private async Task ReloadCatalogLocalFilterAsync(CancellationToken ct)
    {
        try
        {
            // Debounce so rapid filter changes collapse into one query.
            await Task.Delay(80, ct).ConfigureAwait(true);

            // Paths are read after the delay so the latest catalog and folder are used. On early
            // return the current presentation stays as it is.
            string? catalogPath = catalogService?.Current?.DatabasePath;
            string? folderPath = CurrentFolderPath;
            if (ct.IsCancellationRequested
                || catalogLocalFilterService is null
                || string.IsNullOrWhiteSpace(catalogPath)
                || string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }

            CatalogLocalFilterQuery query = BuildCatalogLocalFilterQuery();
            CatalogLocalFilterResult result = await catalogLocalFilterService.QueryAsync(catalogPath, query, ct).ConfigureAwait(true);
            // A cancellation that arrives after the query finishes is still honored, so a
            // superseded result is never applied.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            List<LocalFilteredEntry> entries = new(result.Files.Count);
            foreach (CatalogLocalFilterFileRow row in result.Files)
            {
                // Rows hold paths relative to the current folder. They are combined and normalized
                // to match the filesByPath keys, and rows with no loaded item are dropped.
                string absolutePath = NormalizePath(Path.Combine(folderPath, row.RelativePath));
                if (filesByPath.TryGetValue(absolutePath, out ImageFileItem? item))
                {
                    entries.Add(new LocalFilteredEntry(item, row.GroupKey, row.GroupLabel));
                }
            }

            // Rows came back but no images are loaded yet: keep the current presentation.
            if (entries.Count == 0 && result.Files.Count > 0 && allImages.Count == 0)
            {
                return;
            }

            // Only entries matched to loaded items reach the presentation. An empty list here
            // means nothing passed the filters.
            localFilteredEntries = entries;
            ApplyPresentation();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Catalog local filter query failed.");
            StatusMessage = Localizer.Tr("MainWindowVm_Status_FilterFailed");
        }
    }

    private CatalogLocalFilterQuery BuildCatalogLocalFilterQuery()
    {
        // The stock id sets are copied with ToArray, so later changes to the filter sets don't
        // alter a query already built.
        return new CatalogLocalFilterQuery
        {
            FileType = CatalogLocalFilterFileType,
            DateTaken = CatalogLocalFilterDateTaken,
            CameraModel = CatalogLocalFilterCameraModel,
            LensModel = CatalogLocalFilterLensModel,
            Iso = CatalogLocalFilterIso,
            SubmissionReadiness = CatalogLocalFilterSubmissionReadiness,
            UploadedToStockIds = uploadedToStockFilterIds.ToArray(),
            NotUploadedToStockIds = notUploadedToStockFilterIds.ToArray(),
            Grouping = CurrentCatalogLocalGrouping,
            SortMode = MapCatalogLocalSortMode(),
            SortDescending = IsSortDescending
        };
    }

    private string MapCatalogLocalSortMode()
    {
        // Any field not listed, such as Diskorder, is sent to the catalog query as relative-path
        // order.
        return CurrentSortField switch
        {
            FileSortField.Size => "size",
            FileSortField.ImageType => "file_type",
            FileSortField.ImageTakenTime => "date_taken",
            FileSortField.ModifiedDate => "modified",
            FileSortField.Custom => "custom",
            _ => "relative_path"
        };
    }

    public async Task<CatalogLocalFilterOptions> GetCatalogLocalFilterOptionsAsync(CancellationToken ct = default)
    {
        string? catalogPath = catalogService?.Current?.DatabasePath;
        // A missing service, a missing path or a missing database file all give empty options
        // instead of an error.
        if (catalogLocalFilterService is null
            || string.IsNullOrWhiteSpace(catalogPath)
            || !File.Exists(catalogPath))
        {
            return new CatalogLocalFilterOptions();
        }

        try
        {
            return await catalogLocalFilterService.GetFilterOptionsAsync(catalogPath, ct);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to load catalog local filter options.");
            return new CatalogLocalFilterOptions();
        }
    }

    /// <summary>
    /// Switches the active query to a history entry; blank entries are ignored.
    /// </summary>
    public void ApplyRecentSearch(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        SearchQuery = query;
    }

    /// <summary>
    /// Each indexer state change only schedules a coalesced indicator refresh rather than
    /// a query per event.
    /// </summary>
    private void IdleIndexer_StateChanged(object? sender, EventArgs e)
    {
        // If the coalescing refresher has not been created, state events are ignored.
        _searchIndexIndicatorRefresh?.Request();
    }

    private async Task RefreshSearchIndexIndicatorAsync()
    {
        if (idleIndexerService is null)
        {
            return;
        }

        string text;
        try
        {
            // ConfigureAwait(false) lets the rest of this method run off the UI thread, which is
            // why the property write below goes through the dispatcher.
            IdleIndexerSnapshot snapshot = await idleIndexerService.GetSnapshotAsync(default).ConfigureAwait(false);
            // While no search-index work is active, the indicator text is set to empty and so
            // hidden.
            bool indexing = snapshot.RebuildAllActive || snapshot.CurrentWorkKind == IdleIndexerWorkKind.SearchIndex;
            if (!indexing)
            {
                text = string.Empty;
            }
            else
            {
                // The first resource with unfinished search-index work supplies the progress, for
                // example "Indexing search 40/100". If there is none, the generic rebuilding text
                // is shown.
                IdleIndexerResourceSnapshot? resource = snapshot.Resources
                    .FirstOrDefault(r => r.SearchIndexTotalFiles > 0 && r.SearchIndexProcessedFiles < r.SearchIndexTotalFiles);
                text = resource is not null
                    ? $"Indexing search {resource.SearchIndexProcessedFiles}/{resource.SearchIndexTotalFiles}"
                    : "Rebuilding search index…";
            }
        }
        catch (Exception ex)
        {
            // On failure the method returns without changing the current indicator text.
            Log.Warning(ex, "Failed to read idle indexer snapshot for the search-index indicator.");
            return;
        }

        // Off-thread read, but the property write goes back to the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => SearchIndexIndicatorText = text);
    }

    /// <summary>
    /// Rebuilds the current catalog's search index on demand. Runs on the ThreadPool so
    /// the rebuild does not block the UI thread.
    /// </summary>
    public async Task RebuildCurrentCatalogSearchIndexAsync()
    {
        // The catalog is read once, so the rebuild and the state update both use the same catalog
        // even if Current changes during the awaits.
        CatalogState? catalog = catalogService?.Current;
        if (searchIndexService is null || catalog is null)
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_NoCatalogToIndex");
            return;
        }

        try
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_RebuildingIndex");
            // Task.Run unwraps the async rebuild's Task<int>, so indexed receives the count that
            // the rebuild returns.
            int indexed = await Task.Run(() => searchIndexService.RebuildCatalogAsync(
                catalog.Id, catalog.FolderPath, catalog.DatabasePath)).ConfigureAwait(true);
            // The catalog's search state is recorded as the rebuild job does, so the search stops
            // counting this catalog as not indexed.
            if (libraryService is not null)
                await libraryService.SetCatalogSearchStateAsync(catalog.Id, CatalogSearchIndexState.Ready, DateTime.UtcNow, 1).ConfigureAwait(true);
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_IndexRebuiltFormat", indexed);

            // Re-run the active query so the grid reflects the freshly rebuilt index.
            if (IsSearchMode && !string.IsNullOrWhiteSpace(SearchQuery))
            {
                ScheduleSearch(SearchQuery, immediate: true);
            }
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Search index rebuild failed.");
            // The failure status includes the exception's own message.
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_IndexRebuildFailedFormat", exception.Message);
        }
    }

    private void CancelSearch()
    {
        // Both the pending debounce and any running search are cancelled, disposed and cleared, so
        // neither can later update the results.
        searchDebounceCts?.Cancel();
        searchDebounceCts?.Dispose();
        searchDebounceCts = null;

        searchExecutionCts?.Cancel();
        searchExecutionCts?.Dispose();
        searchExecutionCts = null;

        IsSearching = false;
    }

    /// <summary>
    /// Coalesces keystrokes and, when <paramref name="immediate"/> is set, dispatches right
    /// away. The search is skipped when the debounce was cancelled, so a stale query never runs.
    /// </summary>
    private void ScheduleSearch(string rawInput, bool immediate = false)
    {
        // Each call cancels the previous debounce, so of several keystrokes within 350 ms only the
        // last one runs. The token is also passed to the search, so a later call cancels a search
        // this call started.
        searchDebounceCts?.Cancel();
        searchDebounceCts?.Dispose();

        searchDebounceCts = new CancellationTokenSource();
        CancellationToken debounceToken = searchDebounceCts.Token;

        _ = ScheduleSearchAsync(rawInput, immediate, debounceToken);
    }

    private async Task ScheduleSearchAsync(string rawInput, bool immediate, CancellationToken debounceToken)
    {
        try
        {
            if (!immediate)
            {
                await Task.Delay(350, debounceToken).ConfigureAwait(true);
            }

            // This check covers the immediate path, which has no delay to throw, and a
            // cancellation that arrives just as the delay completes.
            if (!debounceToken.IsCancellationRequested)
            {
                await ExecuteSearchAsync(rawInput, debounceToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when user types/selects again before the debounce expires.
        }
    }
}

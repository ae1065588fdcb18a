/*
 * Keeps the folder-navigation side of the main window view model in step with the open folder:
 * breadcrumbs, subfolder cards, tree expansion and selection, the search-results pseudo-node,
 * versioning badges and the image presentation. UpdateFolderNavigationAsync drives a folder change
 * in order: breadcrumbs, header badge, subfolder cards, then a walk down the folder tree that ends
 * with a selection request sent through FolderTreeSelectionRequested. Versioning lookups for tree
 * badges run on a background task and are written back after resuming on the UI context, and a
 * settings change re-walks the whole tree. ApplyPresentation rebuilds Images from search entries,
 * catalog-filtered entries or the folder scan, and its isApplyingPresentation flag makes
 * OnCatalogLocalFilterStateChanged ignore changes it causes. Several async steps recheck the open
 * folder after awaiting so late results do not land on a newer folder.
 */
using System.Collections;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Resolves the full-file-versions verdict for each real folder node off the UI thread and
    /// stores it on the node for the tree badge.
    /// </summary>
    private async Task ApplyFullFileVersionsBadgesAsync(IReadOnlyList<FolderNode> nodes)
    {
        // The scope is entered before the null check, so it spans the whole call, including the
        // awaited background lookups, and is disposed when the method returns.
        using var passiveWork = CatalogWorkAccess.EnterPassiveScope();
        if (fileVersionService is null)
            return;

        // Only real folders are resolved; placeholders, virtual groups, the search pseudo-node,
        // archive locations and pathless nodes keep their current badge. The list is materialized
        // so its indices line up with the answers built below.
        var pending = nodes
            .Where(node => !node.IsPlaceholder &&
                !node.IsVirtualGroup &&
                !node.IsSearchResults &&
                !node.IsArchiveLocation &&
                !string.IsNullOrWhiteSpace(node.FullPath))
            .ToList();
        if (pending.Count == 0)
            return;

        var service = fileVersionService;
        // Lookups run one after another on a thread-pool thread; nodes are only read there, and
        // their badge properties are written after returning to the captured context.
        var badges = await Task.Run(async () =>
        {
            var answers = new List<FullFileVersionsBadge>(pending.Count);
            foreach (var node in pending)
            {
                try
                {
                    var resolution = await service.ResolveFullFileVersioningAsync(node.FullPath).ConfigureAwait(false);
                    // Disabled maps to None whatever IsExplicit says; enabled and explicit maps to
                    // Explicit; any other enabled result maps to Inherited. The header badge uses
                    // the same mapping.
                    answers.Add(resolution switch
                    {
                        { Enabled: false } => FullFileVersionsBadge.None,
                        { IsExplicit: true } => FullFileVersionsBadge.Explicit,
                        _ => FullFileVersionsBadge.Inherited
                    });
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Could not resolve versioning for {FolderPath}", node.FullPath);
                    // A failed lookup still adds an entry, so answers holds exactly one badge per
                    // pending node and the index loop below stays aligned.
                    answers.Add(FullFileVersionsBadge.None);
                }
            }
            return answers;
        }).ConfigureAwait(true);

        // badges[index] belongs to pending[index] because both lists were built in the same order;
        // the await above resumed on the captured context so these setters run where the tree
        // binds to them.
        for (var index = 0; index < pending.Count; index++)
            pending[index].FullFileVersionsBadge = badges[index];
    }

    private void FileVersionService_SettingsChanged(object? sender, EventArgs e)
    {
        // Posting moves the refresh onto the UI thread, since the badge properties and FolderTree
        // are touched there.
        Dispatcher.UIThread.Post(() => _ = RefreshAllFullFileVersionsBadgesAsync());
    }

    private async Task RefreshAllFullFileVersionsBadgesAsync()
    {
        // Each root is resolved on its own first, then its descendants one level per batch, giving
        // one full pass over the tree.
        foreach (var root in FolderTree)
        {
            await ApplyFullFileVersionsBadgesAsync([root]).ConfigureAwait(true);
            await RefreshFullFileVersionsBadgesRecursivelyAsync(root).ConfigureAwait(true);
        }
        // Raised only after every root and its descendants are updated; the per-card
        // stored-version marks for the open folder are then re-read as part of the same refresh.
        FullFileVersionsBadgesRefreshed?.Invoke(this, EventArgs.Empty);
        await RefreshStoredVersionBadgesAsync().ConfigureAwait(true);
    }

    private async Task RefreshFullFileVersionsBadgesRecursivelyAsync(FolderNode node)
    {
        // A whole level is resolved in one background batch before recursing. ToList snapshots the
        // children so the loop does not enumerate the live collection across awaits.
        await ApplyFullFileVersionsBadgesAsync(node.Children).ConfigureAwait(true);
        foreach (var child in node.Children.ToList())
            await RefreshFullFileVersionsBadgesRecursivelyAsync(child).ConfigureAwait(true);
    }

    /// <summary>Raised after the full-file-versions badges have been refreshed.</summary>
    public event EventHandler? FullFileVersionsBadgesRefreshed;

    /// <summary>The current folder's full-file-versions badge, for the header badge.</summary>
    public FullFileVersionsBadge CurrentFolderFullFileVersionsBadge
    {
        get => currentFolderFullFileVersionsBadge;
        private set => SetProperty(ref currentFolderFullFileVersionsBadge, value);
    }
    /// <summary>
    /// Resolves the full-file-versions verdict for the open folder and shows it in the
    /// header badge.
    /// </summary>
    private async Task RefreshCurrentFolderFullFileVersionsBadgeAsync()
    {
        // With no service or no open folder the header shows None instead of keeping the previous
        // folder's badge.
        if (fileVersionService is null || string.IsNullOrWhiteSpace(CurrentFolderPath))
        {
            CurrentFolderFullFileVersionsBadge = FullFileVersionsBadge.None;
            return;
        }
        try
        {
            // The plain await resumes on the caller's context before the bound property is set.
            var resolution = await fileVersionService.ResolveFullFileVersioningAsync(CurrentFolderPath!);
            CurrentFolderFullFileVersionsBadge = resolution switch
            {
                { Enabled: false } => FullFileVersionsBadge.None,
                { IsExplicit: true } => FullFileVersionsBadge.Explicit,
                _ => FullFileVersionsBadge.Inherited
            };
        }
        catch (Exception)
        {
            // Any lookup failure clears the header badge rather than leaving a stale verdict.
            CurrentFolderFullFileVersionsBadge = FullFileVersionsBadge.None;
        }
    }
    /// <summary>
    /// Marks every file card in the open folder that has stored versions, for the
    /// "this file has stored versions" badge. One query for the whole folder instead of one per
    /// card. Results for a folder that is no longer open are dropped rather than painted onto the
    /// new folder's cards.
    /// </summary>
    private async Task RefreshStoredVersionBadgesAsync()
    {
        if (fileVersionService is null || string.IsNullOrWhiteSpace(CurrentFolderPath))
            return;
        // The path is captured before awaiting because CurrentFolderPath can change while the
        // query runs.
        var folderPath = CurrentFolderPath!;
        IReadOnlySet<string> withVersions;
        try
        {
            withVersions = await fileVersionService.GetFilesWithVersionsAsync(folderPath);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read which files in {FolderPath} have versions", folderPath);
            return;
        }
        // If another folder was opened meanwhile, the results are discarded.
        if (!IsCurrentFolder(folderPath))
            return;

        // Every card is assigned, including false for paths not in the set, so marks from an
        // earlier query are cleared; Contains uses the set's own comparer.
        foreach (var image in allImages)
            image.HasStoredVersions = withVersions.Contains(image.FilePath);
    }
    /// <summary>The current folder's safe-write status, for the header badge.</summary>
    public SafeWriteBadge CurrentFolderSafeWriteBadge
    {
        get
        {
            // Computed synchronously on each read with no backing field, so bindings see a new
            // value only when a change notification for this property is raised.
            if (safeWritePolicy is null || string.IsNullOrWhiteSpace(CurrentFolderPath))
                return SafeWriteBadge.None;
            var resolution = safeWritePolicy.Resolve(CurrentFolderPath!);
            return resolution.Enabled
                ? resolution.IsExplicit ? SafeWriteBadge.Explicit : SafeWriteBadge.Inherited
                : SafeWriteBadge.None;
        }
    }
    private async Task UpdateFolderNavigationAsync(string folderPath, CancellationToken ct)
    {
        // Breadcrumbs and the header badge are updated first, and the refreshed event is raised,
        // before the slower subfolder listing and tree walk.
        BuildBreadcrumbs(folderPath);
        await RefreshCurrentFolderFullFileVersionsBadgeAsync();
        FullFileVersionsBadgesRefreshed?.Invoke(this, EventArgs.Empty);
        await LoadCurrentSubfoldersAsync(folderPath, ct);

        // The walk may stop at an ancestor or at the network root; the node is selected only when
        // it is exactly this folder, otherwise null is sent, which SelectTreeNode turns into the
        // search node in search mode.
        var selectedNode = await ExpandTreeToPathAsync(folderPath, ct);
        var selectsFolder = selectedNode is not null &&
            !selectedNode.IsVirtualGroup &&
            !selectedNode.IsSearchResults &&
            !string.IsNullOrWhiteSpace(selectedNode.FullPath) &&
            IsSamePath(selectedNode.FullPath, folderPath);
        SelectTreeNode(selectsFolder ? selectedNode : null);
    }

    private async Task LoadCurrentSubfoldersAsync(string folderPath, CancellationToken ct)
    {
        // Both collections are cleared before the service check, so with no service the counters
        // reflect zero subfolders. They are then filled in the same order, one card per
        // non-placeholder child.
        CurrentSubfolders.Clear();
        CurrentSubfolderCards.Clear();
        if (folderTreeService is null)
        {
            RefreshNavigationCounters();
            return;
        }

        var children = await folderTreeService.GetChildrenAsync(folderPath, ct);
        foreach (var child in children.Where(child => !child.IsPlaceholder))
        {
            CurrentSubfolders.Add(child);
            CurrentSubfolderCards.Add(new FolderCardViewModel(child, FolderCardWidth, FolderCardHeight));
        }
        RefreshNavigationCounters();
    }

    private async Task<FolderNode?> ExpandTreeToPathAsync(string folderPath, CancellationToken ct)
    {
        // UNC-style paths are walked from the virtual network group instead of a drive root.
        if (IsNetworkPath(folderPath))
            return await ExpandTreeToNetworkPathAsync(folderPath, ct);

        var normalized = NormalizePath(folderPath);
        // The first root that equals or contains the path is taken; the search pseudo-node and
        // pathless roots are skipped.
        var current = FolderTree
            .Where(candidate => !candidate.IsSearchResults && !string.IsNullOrWhiteSpace(candidate.FullPath))
            .FirstOrDefault(candidate => IsSamePath(candidate.FullPath, normalized) || IsPathBelow(normalized, candidate.FullPath));
        if (current is null)
            return null;

        await LoadFolderChildrenAsync(current, ct: ct);
        current.IsExpanded = true;
        // One level per iteration: find the child leading toward the target, load its children and
        // expand it. When no child leads further, the deepest node reached is returned, leaving
        // the tree partly expanded.
        while (!IsSamePath(current.FullPath, normalized))
        {
            var child = await FindChildTowardsPathAsync(current, normalized, ct);
            if (child is null)
                return current;

            current = child;
            await LoadFolderChildrenAsync(current, ct: ct);
            current.IsExpanded = true;
        }

        return current;
    }

    private async Task<FolderNode?> ExpandTreeToNetworkPathAsync(string folderPath, CancellationToken ct)
    {
        // The network root is the first virtual-group root in the tree.
        var networkRoot = FolderTree.FirstOrDefault(node => node.IsVirtualGroup);
        if (networkRoot is null)
            return null;

        await LoadFolderChildrenAsync(networkRoot, ct: ct);
        networkRoot.IsExpanded = true;

        // A path that cannot be split into server and share stops at the expanded network root.
        if (!TrySplitUncPath(folderPath, out var serverPath, out var shareName))
            return networkRoot;

        var hostNode = networkRoot.Children.FirstOrDefault(
            child => !child.IsPlaceholder && IsSamePath(child.FullPath, serverPath));
        // A host missing from the cached children triggers one forced reload of the network root
        // before giving up.
        if (hostNode is null)
        {
            await LoadFolderChildrenAsync(networkRoot, forceRefresh: true, ct);
            hostNode = networkRoot.Children.FirstOrDefault(
                child => !child.IsPlaceholder && IsSamePath(child.FullPath, serverPath));
        }

        if (hostNode is null)
            return networkRoot;

        await LoadFolderChildrenAsync(hostNode, ct: ct);
        hostNode.IsExpanded = true;
        // A bare server path with no share ends at the host node.
        if (shareName is null)
            return hostNode;

        var target = NormalizePath(folderPath);
        var current = hostNode;
        // Below the host the walk is the same level-by-level descent used for local paths.
        while (!IsSamePath(current.FullPath, target))
        {
            var child = await FindChildTowardsPathAsync(current, target, ct);
            if (child is null)
                return current;

            current = child;
            await LoadFolderChildrenAsync(current, ct: ct);
            current.IsExpanded = true;
        }

        return current;
    }

    private async Task<FolderNode?> FindChildTowardsPathAsync(
        FolderNode parent,
        string target,
        CancellationToken ct)
    {
        // A child qualifies when it is the target itself or an ancestor of it; placeholders never
        // match.
        static FolderNode? Find(FolderNode parent, string target) =>
            parent.Children.FirstOrDefault(candidate =>
                !candidate.IsPlaceholder &&
                (IsSamePath(candidate.FullPath, target) || IsPathBelow(target, candidate.FullPath)));

        if (Find(parent, target) is { } found)
            return found;

        // Only on a miss are the children force-reloaded, once, and searched again, so a stale
        // cached child list gets one more chance.
        await LoadFolderChildrenAsync(parent, forceRefresh: true, ct);
        return Find(parent, target);
    }

    /// <summary>
    /// Opens the file's folder, clears any active search or catalog filters that would keep it out
    /// of view, and selects the matching item when it is present.
    /// </summary>
    public async Task<ImageFileItem?> RevealInFolderAsync(string filePath, CancellationToken ct = default)
    {
        // Empty input or a path with no directory part returns null without changing the view.
        var folder = string.IsNullOrWhiteSpace(filePath) ? null : Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(folder))
            return null;

        // Search mode is left without restoring the tree selection, because the folder load that
        // follows sets it.
        if (IsSearchMode)
            ExitSearchModeCore(restoreTreeSelection: false);

        await LoadFolderAsync(folder!, ct);

        // The catalog filter reload is awaited so Images reflects the new folder before the item
        // is looked up.
        await SettleCatalogLocalFilterAsync(ct);
        var normalized = NormalizePath(filePath);
        var item = FindPresentedImage(normalized);
        // filesByPath is keyed by normalized path; filters are cleared only when the file is known
        // to be in the folder yet not presented.
        if (item is null && HasActiveCatalogLocalFilters && filesByPath.ContainsKey(normalized))
        {
            // The file is in the open folder but a catalog filter is hiding it. Drop the filters
            // rather than report the file missing.
            ClearCatalogLocalFilters();
            await SettleCatalogLocalFilterAsync(ct);
            item = FindPresentedImage(normalized);
            if (item is not null)
                StatusMessage = Localizer.TrFormat("MainWindowVm_Status_RevealClearedFilters", item.FileName);
        }
        if (item is not null) SelectImage(item, clearExisting: true);
        return item;
    }

    private ImageFileItem? FindPresentedImage(string normalizedPath)
    {
        // Linear scan comparing normalized paths with PathStringComparison, so case sensitivity
        // follows that comparison.
        return Images.FirstOrDefault(image =>
            string.Equals(NormalizePath(image.FilePath), normalizedPath, PathStringComparison));
    }
    private async Task SettleCatalogLocalFilterAsync(CancellationToken ct)
    {
        // Nothing to settle without a catalog filter presentation, its service, or an open catalog
        // database path.
        if (!HasCatalogLocalFilterPresentation ||
            catalogLocalFilterService is null ||
            string.IsNullOrEmpty(catalogService?.Current?.DatabasePath))
        {
            return;
        }

        // The previous reload's token is cancelled and its source disposed before a new source,
        // linked to the caller's token, replaces it.
        localFilterReloadCts?.Cancel();
        localFilterReloadCts?.Dispose();
        localFilterReloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await ReloadCatalogLocalFilterAsync(localFilterReloadCts.Token);
    }

    private void UpdateSearchResultsNode()
    {
        var resultCount = searchResultItems.Count;
        // The node exists only in search mode with at least one result. Leaving search mode
        // restores the folder selection; a search with zero results removes the node without
        // restoring it.
        if (!IsSearchMode || resultCount == 0)
        {
            RemoveSearchResultsNode(restoreTreeSelection: !IsSearchMode);
            return;
        }

        // Recreated when missing or no longer in the tree, and inserted at index 0 so it sits
        // above the real roots.
        if (searchResultsNode is null || !FolderTree.Contains(searchResultsNode))
        {
            searchResultsNode = new FolderNode
            {
                FullPath = string.Empty,
                Name = string.Empty,
                IsSearchResults = true
            };
            FolderTree.Insert(0, searchResultsNode);
        }
        // The count is refreshed on every call, including when the existing node is reused.
        searchResultsNode.SearchResultCount = resultCount;
        SelectTreeNode(searchResultsNode);
    }

    private void RemoveSearchResultsNode(bool restoreTreeSelection = true)
    {
        if (searchResultsNode is not null)
        {
            FolderTree.Remove(searchResultsNode);
            searchResultsNode = null;
        }
        if (restoreTreeSelection)
        {
            var folder = CurrentFolderPath;
            // If the folder node is not in the loaded tree, selection is cleared now and a
            // background expansion tries to reselect it; that task logs its own failures.
            var folderNode = string.IsNullOrWhiteSpace(folder) ? null : FindFolderNode(folder!);
            SelectTreeNode(folderNode);
            if (folderNode is null && !string.IsNullOrWhiteSpace(folder))
                _ = RestoreFolderTreeSelectionAsync(folder!);
        }
    }

    private async Task RestoreFolderTreeSelectionAsync(string folder)
    {
        try
        {
            var node = await ExpandTreeToPathAsync(folder, CancellationToken.None);
            // Rechecked after the await: search mode must still be off, the same folder still open
            // and the node exactly that folder, so a late result cannot override newer navigation.
            if (node is not null &&
                !IsSearchMode &&
                !string.IsNullOrWhiteSpace(CurrentFolderPath) &&
                IsSamePath(CurrentFolderPath!, folder) &&
                IsSamePath(node.FullPath, folder))
            {
                SelectTreeNode(node);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not reselect {Folder} in the tree after leaving search.", folder);
        }
    }

    /// <summary>
    /// Asks the side folder tree to mirror the active presentation. In search mode the search
    /// pseudo-node is selected.
    /// </summary>
    public event EventHandler<FolderNode?>? FolderTreeSelectionRequested;

    private void SelectTreeNode(FolderNode? selectedNode)
    {
        // In search mode any request for another node is redirected to the search node, which may
        // be null.
        if (IsSearchMode && (selectedNode is null || !selectedNode.IsSearchResults))
            selectedNode = searchResultsNode;
        FolderTreeSelectionRequested?.Invoke(this, selectedNode);
    }

    /// <summary>
    /// Depth-first preorder, yielded lazily: each node comes before all of its descendants.
    /// </summary>
    private static IEnumerable<FolderNode> EnumerateFolderNodes(IEnumerable<FolderNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateFolderNodes(node.Children))
                yield return child;
        }
    }

    private void BuildBreadcrumbs(string folderPath)
    {
        BreadcrumbNodes.Clear();
        var normalized = NormalizePath(folderPath);
        // Example: C:\Photos\2020 yields C: for C:\, then Photos for C:\Photos and 2020 for
        // C:\Photos\2020. A path with no root becomes a single crumb holding the whole path.
        var rootPath = Path.GetPathRoot(normalized);
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            BreadcrumbNodes.Add(new FolderNode { FullPath = normalized, Name = normalized });
            return;
        }

        var normalizedRoot = NormalizePath(rootPath);
        BreadcrumbNodes.Add(new FolderNode { FullPath = normalizedRoot, Name = normalizedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) });
        var relative = normalized.Substring(normalizedRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(relative))
            return;

        var current = normalizedRoot;
        foreach (var part in relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            BreadcrumbNodes.Add(new FolderNode { FullPath = NormalizePath(current), Name = part });
        }
    }
    private void OnCatalogLocalFilterStateChanged()
    {
        // Changes raised while ApplyPresentation runs are ignored, so applying a presentation
        // cannot schedule another reload of itself.
        if (isApplyingPresentation)
            return;

        OnPropertyChanged(nameof(HasActiveCatalogLocalFilters));
        OnPropertyChanged(nameof(HasCatalogLocalFilterPresentation));
        OnPropertyChanged(nameof(CatalogLocalFilterSummaryText));
        ScheduleCatalogLocalFilterReload();
    }

    /// <summary>
    /// Reloads catalog-backed filter presentation when available; otherwise falls back to the
    /// folder scan filter for non-catalog sessions.
    /// </summary>
    private void RefreshPresentationOrLocalFilter()
    {
        // The catalog path reloads asynchronously; the folder-scan path rebuilds synchronously
        // right away.
        if (HasCatalogLocalFilterPresentation)
            ScheduleCatalogLocalFilterReload();
        else
            ApplyPresentation();
    }
    private void ApplyPresentation()
    {
        // The flag covers the whole rebuild and is reset in finally, so an exception cannot leave
        // filter notifications suppressed.
        isApplyingPresentation = true;
        try
        {
            List<ImageFileItem> sorted;
            // Search entries and catalog entries keep their incoming order and only the
            // folder-scan branch sorts. Badge filters are not applied in search mode.
            if (IsSearchMode)
            {
                var entries = searchResultEntries ?? [];
                if (IsReleaseDisplayFilterActive)
                    entries = entries.Where(e => PassesReleaseDisplayFilter(e.Item)).ToList();
                sorted = entries.Select(e => e.Item).ToList();
                ReconcileImageCollection(Images, sorted);
                BuildPreviewGroupsFromEntries(entries);
            }
            else if (HasCatalogLocalFilterPresentation && localFilteredEntries is not null)
            {
                var visibleEntries = FilterLocalEntriesBySearch(localFilteredEntries);
                if (HasActiveBadgeFilters)
                    visibleEntries = visibleEntries.Where(e => MatchesActiveBadgeFilters(e.Item)).ToList();
                if (IsReleaseDisplayFilterActive)
                    visibleEntries = visibleEntries.Where(e => PassesReleaseDisplayFilter(e.Item)).ToList();
                sorted = visibleEntries.Select(e => e.Item).ToList();
                ReconcileImageCollection(Images, sorted);
                BuildPreviewGroupsFromEntries(visibleEntries);
            }
            else
            {
                sorted = FilterImages(allImages).ToList();
                if (HasActiveBadgeFilters)
                    sorted = sorted.Where(MatchesActiveBadgeFilters).ToList();
                if (IsReleaseDisplayFilterActive)
                    sorted = sorted.Where(PassesReleaseDisplayFilter).ToList();
                sorted = SortImages(sorted).ToList();
                ReconcileImageCollection(Images, sorted);
                BuildPreviewGroups(sorted);
            }

            // A selection filtered out of view is cleared so it does not point at a hidden item.
            if (SelectedImage is not null && !sorted.Contains(SelectedImage))
                SelectedImage = null;

            RefreshStatusCounters();
            OnPropertyChanged(nameof(SearchStatusText));
        }
        finally
        {
            isApplyingPresentation = false;
        }
    }
    /// <summary>Text filter — applies only in search mode.</summary>
    private List<LocalFilteredEntry> FilterLocalEntriesBySearch(List<LocalFilteredEntry> entries)
    {
        // With no filter to apply the same list instance is returned; otherwise a new list holds
        // entries whose name or full path contains the trimmed query, ignoring case.
        if (!IsSearchMode || string.IsNullOrWhiteSpace(SearchQuery))
            return entries;
        var q = SearchQuery.Trim();
        return entries.Where(e =>
            e.Item.FileName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            e.Item.FilePath.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}

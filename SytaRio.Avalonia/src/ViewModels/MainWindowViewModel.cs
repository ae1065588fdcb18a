/*
 * Builds and maintains the archive-aware part of the main window's folder tree: it opens archive
 * listings, turns them into directory indexes and expands archive nodes into child folder nodes.
 * Concurrent readers of the same archive share one pending read, keyed by full path plus length
 * and last-write ticks, which is released when its last user finishes. Each node's running
 * expansion is tracked by a cancellation source, so a second request returns early and branch
 * removal can stop it. ReconcileTreeChildren merges fresh child lists into the live collection
 * while keeping node identity. Invalid archives are stored as error entries with an empty index,
 * so later work on the same version neither reopens the file nor grafts paths onto it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.AI.Abstractions;
using SytaRio.AI.OnnxGpu;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.Astro;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Archives;
using SytaRio.Core.Threading;
using SytaRio.Data;
using SytaRio.Data.Repositories;
using SytaRio.Services.Logging;
using SytaRio.Services.Trial;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IFileMetadataService fileMetadataService;
    private readonly IThumbnailService thumbnailService;
    private readonly IThumbnailLoader thumbnailLoader;
    private readonly INavigationStateService navigationStateService;
    private readonly IFolderTreeService folderTreeService;
    private readonly IRemovableMediaMonitor removableMediaMonitor;
    private readonly IOpenFolderLockService openFolderLockService;
    private readonly ICatalogService catalogService;
    private readonly ICatalogLocalFilterService catalogLocalFilterService;
    private readonly ISearchService searchService;
    private readonly ISearchQueryParser searchQueryParser;
    private readonly ISearchIndexService searchIndexService;
    private readonly IIdleIndexerService idleIndexerService;
    private readonly ILibraryService? libraryService;
    private readonly IImageReleaseService imageReleaseService;
    private readonly IStockLibraryService stockLibraryService;
    private readonly ITrialService trialService;
    private readonly ITrialFeatureGate trialFeatureGate;
    private readonly ILicensingService licensingService;
    private readonly ISafeWritePolicy safeWritePolicy;
    private readonly IFileVersionService fileVersionService;
    private readonly IEngineCatalogSession engineCatalogSession;
    private long engineConnectionGeneration;
    private long engineLeaseGeneration;
    private string? engineRequestedFolderPath;
    private bool engineCatalogSessionStopped;
    private bool engineConnectionLost;
    private bool engineOperationBusy;
    private CancellationTokenSource? engineCatalogAvailabilityCts;
    private CancellationTokenSource? engineCatalogAvailabilityLoadCts;
    private DispatcherTimer? trialTimer;
    private bool trialExpiryNotified;
    private bool trialWatchStopped;
    private const int DiskFallbackMaxItems = 20000;
    private const int ThumbnailRequestDebounceMs = 130;
    private const int ThumbnailRequestMaxWaitMs = 600;
    private DispatcherTimer? thumbnailRequestTimer;
    private long thumbnailPendingSinceTick;
    private CancellationTokenSource? selectedImageLoadCts;
    private CancellationTokenSource? thumbnailLoadCts;
    private CancellationTokenSource? folderLoadCts;
    private bool isInitialized;
    private bool isRestoringViewState;
    private bool isApplyingPresentation;
    private bool isApplyingOneShotSort;
    private int? selectionAnchorIndex;
    private long thumbnailSessionId;
    private long folderLoadGeneration;
    private readonly CatalogFolderWatcher folderWatcher;
    private DispatcherTimer? folderTreeRefreshTimer;
    private List<LocalFilteredEntry>? localFilteredEntries;
    private CancellationTokenSource? localFilterReloadCts;
    private const int SearchPageSize = 200;
    private const int SearchResultCap = 2000;
    private const int MaxRecentSearches = 8;
    private List<LocalFilteredEntry>? searchResultEntries;
    private HashSet<string>? activeSearchRemovedPaths;
    private bool searchResultsCapped;
    private CancellationTokenSource? searchDebounceCts;
    private CancellationTokenSource? searchExecutionCts;

    [ObservableProperty]
    private ImageFileItem? selectedImage;

    [ObservableProperty]
    private bool hasSelectedImage;

    [ObservableProperty]
    private string? currentFolderPath;

    [ObservableProperty]
    private bool isCatalogViewBlocked;

    [ObservableProperty]
    private string? blockedCatalogFolderPath;

    [ObservableProperty]
    private bool isEditingBreadcrumbPath;

    [ObservableProperty]
    private bool isMetadataPanelCollapsed;

    private bool isMetadataPanelFloating;

    [ObservableProperty]
    private FileSortField currentSortField;

    [ObservableProperty]
    private bool isSortDescending;

    [ObservableProperty]
    private CatalogLocalGroupingMode currentCatalogLocalGrouping;

    [ObservableProperty]
    private string? catalogLocalFilterFileType;

    [ObservableProperty]
    private string? catalogLocalFilterDateTaken;

    [ObservableProperty]
    private string? catalogLocalFilterCameraModel;

    [ObservableProperty]
    private string? catalogLocalFilterLensModel;

    [ObservableProperty]
    private int? catalogLocalFilterIso;

    [ObservableProperty]
    private string? catalogLocalFilterSubmissionReadiness;

    [ObservableProperty]
    private bool isSearchMode;

    [ObservableProperty]
    private bool isSearching;

    [ObservableProperty]
    private bool hasSearched;

    [ObservableProperty]
    private bool hasSearchCompletenessWarning;

    [ObservableProperty]
    private bool hasSearchSyntaxError;

    [ObservableProperty]
    private bool isProgressVisible;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private bool isPreviewAreaBusy;

    private FileSortField? appliedOneShotSortField;
    private FullFileVersionsBadge currentFolderFullFileVersionsBadge;
    private FolderNode? searchResultsNode;
    private bool? activeSortBeforeCustom;
    private readonly CoalescingRunner _searchIndexIndicatorRefresh;
    private SearchParseErrorKind? _searchSyntaxErrorKind;
    private CancellationTokenSource? _selectionSummaryCts;
    private IEngineWindowManager? engineWindowManager;
    private DispatcherTimer? windowStatusTimer;
    private int refreshingWindowStatus;
    private int openingNewWindow;

    [ObservableProperty]
    private bool canOpenNewWindow;

    /// <summary>
    /// Raised once for each archive path found in branches that ReconcileTreeChildren removes,
    /// after the children collection has been fully updated.
    /// </summary>
    public event EventHandler<string>? TreeArchiveInvalidated;
    /// <summary>
    /// Raised by LoadArchiveChildrenAsync after ClearInvalidArchiveTree has run, with the archive
    /// root, the length and modified stamp seen before the failure, and the error.
    /// </summary>
    internal event Action<FolderNode, (long Length, long Modified), ArchiveNotSupportedException>? TreeArchiveRejected;

    internal ArchiveBrowserService? ArchiveBrowserService { get; }

    public event System.Action? AiFeaturesDisabledByTrial;
    public bool HasRecentSearches => RecentSearches.Count > 0;

    /// <summary>
    /// Runs on the thread pool. Every caller for the same file and version awaits the same
    /// PendingArchiveRead with its own callback and token. If the file's length or write time has
    /// changed, a new read replaces the map entry, while callers of the older read keep using it
    /// until they leave.
    /// </summary>
    public Task<ArchiveBrowserSession> OpenTreeArchiveAsync(
        string path,
        CancellationToken ct,
        Action<IReadOnlyList<ArchiveMediaEntry>>? onEntries = null) => Task.Run(async () =>
        {
            var service = ArchiveBrowserService ??
                throw new InvalidOperationException("Archive browser is unavailable.");
            // Normalising the path lets different spellings of one file, such as "x/../a.zip" and
            // "a.zip", share a single entry. Relative paths resolve against the current directory.
            path = Path.GetFullPath(path);
            var info = new FileInfo(path);
            // Length and write ticks together form the version. A file rewritten with the same
            // size but a newer write time therefore gets a fresh read instead of stale results.
            var version = (info.Length, info.LastWriteTimeUtc.Ticks);
            PendingArchiveRead read;
            lock (archiveReads)
            {
                if (!archiveReads.TryGetValue(path, out read!) || read.Version != version)
                {
                    read = new(service, path, version);
                    archiveReads[path] = read;
                }
                // The user count is raised inside the same lock as the lookup, so a finishing
                // caller cannot release the read between this caller finding it and registering
                // itself.
                read.Users++;
            }
            try { return await read.ObserveAsync(onEntries, ct).ConfigureAwait(false); }
            finally
            {
                lock (archiveReads)
                {
                    if (--read.Users == 0)
                    {
                        // If a newer version has replaced the entry, that slot belongs to the new
                        // read and is left alone. The old read is still released because its last
                        // user has gone.
                        if (archiveReads.TryGetValue(path, out var current) && ReferenceEquals(read, current))
                            archiveReads.Remove(path);
                        read.Release();
                    }
                }
            }
        }, ct);

    /// <summary>
    /// Only signals cancellation. The map entry is removed by the expansion's own finally block,
    /// and nodes with no recorded expansion are ignored.
    /// </summary>
    public void CancelArchiveTreeExpansion(FolderNode node)
    {
        if (archiveExpansions.TryGetValue(node, out var cts))
            cts.Cancel();
    }

    /// <summary>
    /// Rewrites the error text of every archive root whose cached index build recorded an error.
    /// Roots with a successful build keep their current text.
    /// </summary>
    private void RefreshArchiveTreeErrors()
    {
        foreach (var (root, cached) in archiveIndexes)
            if (cached.Error is not null)
                root.ArchiveReadError = ArchiveBrowserMessages.FormatError(cached.Error);
    }

    /// <summary>
    /// Turns a rejected archive into an empty, collapsed, loaded node. Later expansions of the same
    /// version find the already-completed empty index and do not reopen the file.
    /// </summary>
    internal void ClearInvalidArchiveTree(FolderNode root, (long Length, long Modified) version, ArchiveNotSupportedException error)
    {
        // A report is ignored when the node is not an archive, or when the node carries a
        // different version and the report is therefore stale. A node with no version yet is still
        // cleared.
        if (!root.IsArchive || root.ArchiveVersion is { } rootVersion && rootVersion != version)
            return;
        if (archiveIndexes.TryGetValue(root, out var current))
        {
            if (current.Version == version)
            {
                // An error entry already stored for this exact version means the tree was cleared
                // before, which makes repeated reports harmless.
                if (current.Error is not null)
                    return;
            }
        }
        CancelArchiveTreeExpansion(root);
        // Reconciling against an empty list removes every child and raises TreeArchiveInvalidated
        // for archives inside those branches.
        ReconcileTreeChildren(root, Array.Empty<FolderNode>());
        archiveIndexes.AddOrUpdate(root, new DirectoryIndexBuild(
            version, Task.FromResult(new ArchiveDirectory()), new(error.Reason, null)));
        root.ArchiveReadError = ArchiveBrowserMessages.FormatError(error);
        root.MarkLoaded(false);
        root.IsExpanded = false;
    }

    /// <summary>
    /// Loads a node's children from the shared directory index of its archive root, opening and
    /// indexing the archive only when no index exists for the file's current length and write time.
    /// </summary>
    private async Task LoadArchiveChildrenAsync(FolderNode node, CancellationToken ct)
    {
        // Returns early when a live expansion is already running for this node. A cancelled entry
        // still in the map does not block a new attempt.
        if (ArchiveBrowserService is null ||
            (archiveExpansions.TryGetValue(node, out var existingExpansion) &&
             !existingExpansion.IsCancellationRequested))
            return;
        var root = node;
        while (!root.IsArchive && root.Parent is { IsArchiveLocation: true } parent) root = parent;
        // The linked source lets either the caller's token or CancelArchiveTreeExpansion stop this
        // expansion.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
        // Registered before the first await so that a concurrent call for the same node sees it
        // and returns.
        archiveExpansions[node] = source;
        var token = source.Token;
        (long Length, long Modified)? stamp = null;
        try
        {
            var path = node.ArchivePath;
            // The file is checked on the thread pool to keep disk access off the UI thread.
            var currentVersion = await Task.Run(() =>
            {
                var f = new FileInfo(path);
                return (f.Length, f.LastWriteTimeUtc.Ticks);
            }, token);
            // The stamp is kept so that a later failure can be tied to the version that was
            // actually seen.
            stamp = currentVersion;
            if (!archiveIndexes.TryGetValue(root, out var current) || current.Version != currentVersion)
            {
                var session = await OpenTreeArchiveAsync(path, token);
                token.ThrowIfCancellationRequested();
                var version = (session.Listing.ArchiveLength, session.Listing.ModifiedUtcTicks);
                // The check is repeated after the await because another expansion of the same root
                // may already have stored an index for this listing's version in the meantime.
                if (!archiveIndexes.TryGetValue(root, out current) || current.Version != version)
                {
                    // The build task itself is stored, so other nodes of the same archive await
                    // one build instead of starting their own. Storing it also clears any earlier
                    // error for the root.
                    current = new(version, Task.Run(() => ArchiveDirectory.Build(session.Listing)),
                        null);
                    archiveIndexes.AddOrUpdate(root, current);
                    root.ArchiveReadError = null;
                }
            }
            // WaitAsync stops only this node's wait on cancellation. The shared build keeps
            // running for other waiters.
            var index = await current.Result.WaitAsync(token);
            token.ThrowIfCancellationRequested();
            var children = new List<FolderNode>();
            // A directory missing from the index yields no children, and the node is then marked
            // loaded without any.
            var directory = index.Find(node.ArchiveDirectory);
            if (directory is not null)
                foreach (var (name, child) in directory.Children.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    var folder = NewArchiveFolder(node, name);
                    // Subdirectories that have their own children get a placeholder, so the tree
                    // shows an expander before they are loaded.
                    if (child.Children.Count != 0) AddTreePlaceholder(folder);
                    children.Add(folder);
                }
            ReconcileTreeChildren(node, children);
            node.MarkLoaded(node.Children.Count != 0);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (token.IsCancellationRequested) return;
            // Only a failure marked as an invalid archive, and seen after the stamp was read,
            // clears the tree. Other failures, including a failed file check, only set the status
            // message.
            if (ex is ArchiveNotSupportedException { IsInvalidArchive: true } invalid && stamp is { } version)
            {
                ClearInvalidArchiveTree(root, version, invalid);
                TreeArchiveRejected?.Invoke(root, version, invalid);
            }
            StatusMessage = ArchiveBrowserMessages.FormatError(ex);
            Log.Debug(ex, "Could not expand archive {Path}.", node.ArchivePath);
        }
        }
        finally
        {
            // A newer expansion may have replaced a cancelled one, so only this expansion's own
            // entry is removed.
            if (archiveExpansions.TryGetValue(node, out var active) && ReferenceEquals(active, source))
                archiveExpansions.Remove(node);
        }
    }

    /// <summary>
    /// Finds or loads the archive's node, expands its ancestors, then walks or creates inner folder
    /// nodes and asks the view to select the deepest one. Returns null when the parent folder or
    /// the archive cannot be reached.
    /// </summary>
    public async Task<FolderNode?> SelectArchiveDirectoryAsync(
        string archivePath, string innerPath, CancellationToken ct = default)
    {
        archivePath = Path.GetFullPath(archivePath);
        var parentPath = Path.GetDirectoryName(archivePath);
        if (parentPath is null || folderTreeService is null) return null;
        var archive = FindFolderNode(archivePath);
        if (archive is null || !archive.IsArchive)
        {
            if (IsNetworkPath(parentPath))
                await folderTreeService.EnsureManualNetworkResourceAsync(parentPath, ct);
            if (FolderTree.Count == 0) await LoadFolderTreeRootsAsync(ct);
            var parent = await ExpandTreeToPathAsync(parentPath, ct);
            // Any result other than the exact parent folder means the path could not be reached.
            if (parent is null || !IsSamePath(parent.FullPath, parentPath)) return null;
            archive = parent.Children.FirstOrDefault(child => child.IsArchive && IsSamePath(child.FullPath, archivePath));
            if (archive is null)
            {
                // The archive may be missing from an earlier listing, so the parent's children are
                // loaded again before giving up.
                await LoadFolderChildrenAsync(parent, true, ct);
                archive = parent.Children.FirstOrDefault(child => child.IsArchive && IsSamePath(child.FullPath, archivePath));
                if (archive is null) return null;
            }
        }
        ct.ThrowIfCancellationRequested();
        for (var ancestor = archive.Parent; ancestor is not null; ancestor = ancestor.Parent)
            ancestor.IsExpanded = true;
        if (archiveIndexes.TryGetValue(archive, out var cached) && cached.Error is not null)
            innerPath = ""; // never graft an old child address onto an invalid tree
        // Empty segments are dropped, so "raw//2020/" walks "raw" and then "2020". Segment names
        // are compared ordinally.
        foreach (var name in innerPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var existing = archive.Children.FirstOrDefault(child => child.IsArchiveLocation && child.Name == name);
            if (existing is null)
            {
                existing = NewArchiveFolder(archive, name);
                AddTreePlaceholder(existing);
                // The placeholder is removed only when it is the sole child, which keeps an
                // already-loaded list intact.
                if (archive.Children.Count == 1 && archive.Children[0].IsPlaceholder) archive.Children.Clear();
                archive.Children.Add(existing);
                archive.HasChildren = true;
            }
            archive.IsExpanded = true;
            archive = existing;
        }
        FolderTreeSelectionRequested?.Invoke(this, archive);
        return archive;
    }

    /// <summary>
    /// Creates an inner folder node with an empty FullPath and a '/'-joined inner address. A parent
    /// address of "" plus "raw" gives "raw", and "raw" plus "2020" gives "raw/2020". The node is
    /// not added to the parent's children here.
    /// </summary>
    private static FolderNode NewArchiveFolder(FolderNode parent, string name) => new()
    {
        Parent = parent,
        Name = name,
        FullPath = "",
        ArchivePath = parent.ArchivePath,
        ArchiveDirectory = parent.ArchiveDirectory.Length == 0
            ? name : parent.ArchiveDirectory + "/" + name,
    };

    /// <summary>
    /// The dummy child makes HasChildren true, so an expander appears until a load replaces the
    /// dummy with real children.
    /// </summary>
    private static void AddTreePlaceholder(FolderNode node)
    {
        node.Children.Add(new FolderNode { Name = "__placeholder__", FullPath = "" });
        node.HasChildren = true;
    }

    // Cancels pending expansions in the given branches and returns the
    // paths of the archives they contain.
    private List<string> DetachArchiveTree(IEnumerable<FolderNode> nodes)
    {
        var archives = new List<string>();
        foreach (var node in EnumerateFolderNodes(nodes))
        {
            if (node.IsArchiveLocation) CancelArchiveTreeExpansion(node);
            if (node.IsArchive) archives.Add(node.ArchivePath);
        }
        return archives;
    }

    // Merges freshly enumerated children into the live collection so that
    // unchanged nodes keep their identity and expansion state.
    private void ReconcileTreeChildren(
        FolderNode parent, IReadOnlyList<FolderNode> fresh)
    {
        // Live children are keyed by name, so their names must be distinct for ToDictionary to
        // succeed.
        var existing = parent.Children.Where(child => !child.IsPlaceholder)
            .ToDictionary(node => node.Name, StringComparer.Ordinal);
        var merged = new List<FolderNode>(fresh.Count);
        foreach (var node in fresh)
        {
            if (node.IsPlaceholder) continue;
            // A fresh node replaces the old one when its name is new, its kind differs or its
            // archive version changed. A rewritten archive therefore gets a new node with no stale
            // contents.
            if (!existing.TryGetValue(node.Name, out var old) ||
                node.IsArchiveLocation != old.IsArchiveLocation ||
                node.ArchiveVersion != old.ArchiveVersion)
            {
                node.Parent = parent;
                merged.Add(node);
                continue;
            }
            // A kept node is reset to unloaded when its child flag changed and it was never
            // loaded, or when it is a loaded plain folder that was empty but now reports children.
            // Loaded content is otherwise preserved.
            if (old.HasChildren != node.HasChildren &&
                (!old.IsLoaded || (!old.IsArchiveLocation && old.Children.Count == 0 && node.HasChildren)))
            {
                old.MarkUnloaded();
                old.Children.Clear();
                old.HasChildren = node.HasChildren;
                if (node.HasChildren) AddTreePlaceholder(old);
            }
            merged.Add(old);
        }
        var keep = merged.ToHashSet();
        var archives = new List<string>();
        // Removal runs backwards so indexes stay valid. Archives from removed branches are
        // collected so their invalidation events can be raised later.
        for (var i = parent.Children.Count - 1; i >= 0; i--)
        {
            var child = parent.Children[i];
            if (!keep.Contains(child))
            {
                if (!child.IsPlaceholder) archives.AddRange(DetachArchiveTree([child]));
                parent.Children.RemoveAt(i);
            }
        }
        // Places merged nodes in order without clearing the list: surviving nodes are moved and
        // new nodes inserted. This keeps the identity and expansion state of each kept node.
        for (var i = 0; i < merged.Count; i++)
        {
            var node = merged[i];
            if (i == parent.Children.Count) parent.Children.Add(node);
            else if (!ReferenceEquals(parent.Children[i], node))
            {
                if (existing.TryGetValue(node.Name, out var current) && ReferenceEquals(current, node))
                    parent.Children.Move(parent.Children.IndexOf(node), i);
                else parent.Children.Insert(i, node);
            }
        }
        foreach (var archive in archives) TreeArchiveInvalidated?.Invoke(this, archive);
    }
}

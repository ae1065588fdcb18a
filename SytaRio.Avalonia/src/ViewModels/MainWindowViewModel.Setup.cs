/*
 * Holds the main window's shared state and wires its services together. The constructor stores the
 * injected services and subscribes handlers to indexer, folder-tree, removable-media, catalog,
 * license and language events. It also creates a coalescing refresher for the search-index
 * indicator and a catalog folder watcher, and starts the trial watch. Companion files are placed
 * by recording a new path and its source, then splicing the new row after its source once both are
 * indexed. The Stop methods cancel pending work and unhook handlers. Trial state is re-evaluated
 * on the UI thread by a dispatcher timer whose interval follows the remaining trial time.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Threading;
using SytaRio.Services.Trial;
using SytaRio.Services.Archives;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each archive folder node being expanded maps to the token source of its expansion;
    /// StopEngineCatalogSession cancels every entry.
    /// </summary>
    private readonly Dictionary<FolderNode, CancellationTokenSource> archiveExpansions = new();
    // Keyed by the model rather than expansion state: a same-named sibling archive
    // can share the view-model path after that expansion is released.
    private readonly ConditionalWeakTable<FolderNode, DirectoryIndexBuild> archiveIndexes = new();
    /// <summary>
    /// Case-insensitive on Windows and case-sensitive elsewhere, so two paths differing only by
    /// letter case are one pending read on Windows but two on other systems.
    /// </summary>
    private readonly Dictionary<string, PendingArchiveRead> archiveReads =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> engineCatalogLeases = new(PathStringComparer);
    /// <summary>
    /// A semaphore with one slot. WaitForCatalogNavigationToStopAsync takes it and releases it at
    /// once, so it only waits for the current holder to finish.
    /// </summary>
    private readonly SemaphoreSlim engineNavigationGate = new(1, 1);
    private readonly List<ImageFileItem> allImages = new();
    /// <summary>
    /// Keys are compared with PathStringComparer; ApplyPendingCompanionPlacements looks items up
    /// here with NormalizePath keys, matching how PlaceNextToSourceWhenIndexed stores them.
    /// </summary>
    private readonly Dictionary<string, ImageFileItem> filesByPath = new(PathStringComparer);
    private readonly HashSet<ImageFileItem> selectedItems = new();
    private readonly HashSet<ImageFileItem> pendingThumbnailRequests = new();
    /// <summary>
    /// Not readonly, unlike the sets around it, so the whole set can be swapped for a new one
    /// rather than edited in place.
    /// </summary>
    private HashSet<ImageFileItem> thumbnailViewportItems = new();
    private readonly HashSet<ImageFileItem> pendingReleaseStatusRequests = new();
    /// <summary>
    /// Always case-insensitive, unlike archiveReads, which uses case-insensitive comparison only on
    /// Windows.
    /// </summary>
    private readonly HashSet<string> releaseStatusLoadedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts equal to the default MetadataPanelWidth of 320.
    /// </summary>
    private double metadataPanelExpandedWidth = 320;
    private readonly Dictionary<string, FileSystemWatcher> folderTreeWatchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> pendingFolderTreeRefresh = new(StringComparer.OrdinalIgnoreCase);
    private readonly object folderTreeWatcherGate = new();
    /// <summary>
    /// Badge codes are compared case-sensitively, so "A" and "a" are distinct filter entries.
    /// </summary>
    private readonly HashSet<string> includedBadgeFilterCodes = new(StringComparer.Ordinal);
    private readonly HashSet<string> excludedBadgeFilterCodes = new(StringComparer.Ordinal);
    private readonly HashSet<Guid> uploadedToStockFilterIds = new();
    private readonly HashSet<Guid> notUploadedToStockFilterIds = new();
    private readonly List<ImageFileItem> searchResultItems = new();
    private readonly Dictionary<string, ImageFileItem> searchResultsByPath = new(PathStringComparer);
    public ObservableCollection<string> RecentSearches { get; } = new();
    /// <summary>
    /// Maps a normalized companion path to its normalized source path. PlaceNextToSourceWhenIndexed
    /// fills it, and ApplyPendingCompanionPlacements drains it once the companion has a row.
    /// </summary>
    private readonly Dictionary<string, string> pendingCompanionPlacements = new(PathStringComparer);

    [ObservableProperty]
    private string statusMessage = Localizer.Tr("MainWindow_Status_Ready");

    [ObservableProperty]
    private string editableBreadcrumbPath = string.Empty;
    /// <summary>
    /// Plain field with no change notification, unlike EditableBreadcrumbPath beside it.
    /// </summary>
    private string breadcrumbEditOriginalPath = string.Empty;

    [ObservableProperty]
    private bool isMetadataPanelVisible = true;

    [ObservableProperty]
    private double metadataPanelWidth = 320;

    [ObservableProperty]
    private bool isSubfolderStripExpanded = true;

    [ObservableProperty]
    private FolderCardIconSize subfolderIconSize = FolderCardIconSize.Medium;

    [ObservableProperty]
    private double thumbnailWidth = 144;

    [ObservableProperty]
    private bool isActiveSortEnabled = true;

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private string searchAppliedFiltersText = string.Empty;

    [ObservableProperty]
    private string searchCompletenessWarningText = string.Empty;

    [ObservableProperty]
    private string searchSyntaxErrorQuery = string.Empty;

    [ObservableProperty]
    private string searchSyntaxErrorPointer = string.Empty;

    [ObservableProperty]
    private string searchSyntaxErrorMessage = string.Empty;

    [ObservableProperty]
    private string searchIndexIndicatorText = string.Empty;

    [ObservableProperty]
    private double progressMaximum = 100;

    /// <summary>
    /// WindowTitle is recomputed from TrialWarning, so a change notification is raised for it
    /// whenever the warning changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private string trialWarning = string.Empty;

    [ObservableProperty]
    private string metadataTitle = Localizer.Tr("MetadataDockPanel_Default_FileName");

    public ObservableCollection<FolderNode> FolderTree { get; } = new();
    public ObservableCollection<FolderNode> BreadcrumbNodes { get; } = new();
    public ObservableCollection<FolderNode> CurrentSubfolders { get; } = new();
    public ObservableCollection<FolderCardViewModel> CurrentSubfolderCards { get; } = new();
    public ObservableCollection<ImageFileItem> Images { get; } = new();
    public ObservableCollection<ImageGroupViewModel> PreviewGroups { get; } = new();
    public ObservableCollection<string> MetadataRows { get; } = new();
    public ObservableCollection<string> FileMetadataRows { get; } = new();
    public ObservableCollection<string> ExifMetadataRows { get; } = new();
    public ObservableCollection<string> IptcMetadataRows { get; } = new();
    /// <summary>
    /// Fixed single placeholder rows; nothing in this file adds to or clears these three
    /// collections.
    /// </summary>
    public ObservableCollection<string> ReleaseMetadataRows { get; } = new() { "Release metadata is not connected in the Avalonia shell yet." };
    public ObservableCollection<string> StockMetadataRows { get; } = new() { "Stock metadata is not connected in the Avalonia shell yet." };
    public ObservableCollection<string> AiMetadataRows { get; } = new() { "AI metadata is not connected in the Avalonia shell yet." };
    private string selectionSummaryText = string.Empty;
    public IReadOnlyList<StockPlatformRecord> LastStockPlatforms { get; private set; } = Array.Empty<StockPlatformRecord>();
    private string releaseDisplayFilterCode = "all";
    private readonly CancellationTokenSource windowManagementShutdown = new();

    /// <summary>
    /// Subscribes to no events, starts no trial watch and creates no folder watcher; only the field
    /// initializers run.
    /// </summary>
    public MainWindowViewModel()
    {
    }

    /// <summary>
    /// The last seven services are optional; each optional one is null-checked before its events
    /// are hooked.
    /// </summary>
    public MainWindowViewModel(
        IFileMetadataService fileMetadataService,
        IThumbnailService thumbnailService,
        IThumbnailLoader thumbnailLoader,
        INavigationStateService navigationStateService,
        IFolderTreeService folderTreeService,
        ICatalogService catalogService,
        ICatalogLocalFilterService catalogLocalFilterService,
        ISearchService searchService,
        ISearchQueryParser searchQueryParser,
        ISearchIndexService searchIndexService,
        IIdleIndexerService idleIndexerService,
        IImageReleaseService imageReleaseService,
        IStockLibraryService stockLibraryService,
        IRemovableMediaMonitor removableMediaMonitor,
        IOpenFolderLockService openFolderLockService,
        ITrialService trialService,
        ITrialFeatureGate trialFeatureGate,
        ISafeWritePolicy? safeWritePolicy = null,
        IFileVersionService? fileVersionService = null,
        ILicensingService? licensingService = null,
        IEngineCatalogSession? engineCatalogSession = null,
        IEngineWindowManager? engineWindowManager = null,
        ArchiveBrowserService? archiveBrowserService = null,
        ILibraryService? libraryService = null)
    {
        // InitializeWindowManagement runs while ArchiveBrowserService is the only other service
        // assigned so far, so it receives the window manager as an argument rather than through a
        // field.
        ArchiveBrowserService = archiveBrowserService;
        InitializeWindowManagement(engineWindowManager);
        this.engineCatalogSession = engineCatalogSession;
        if (engineCatalogSession is not null)
            engineCatalogSession.Disconnected += EngineCatalogSession_Disconnected;
        this.safeWritePolicy = safeWritePolicy;
        if (safeWritePolicy is not null)
        {
            // Hooked before InitializeSafeWritePolicyAsync starts. That call is not awaited, so
            // the constructor continues while it runs, and a rules change raised during it still
            // reaches the handler.
            safeWritePolicy.RulesChanged += SafeWritePolicy_RulesChanged;
            InitializeSafeWritePolicyAsync(safeWritePolicy);
        }
        this.fileVersionService = fileVersionService;
        if (fileVersionService is not null)
            fileVersionService.VersioningSettingsChanged += FileVersionService_SettingsChanged;
        this.trialService = trialService;
        this.trialFeatureGate = trialFeatureGate;
        this.licensingService = licensingService;
        this.fileMetadataService = fileMetadataService;
        this.thumbnailService = thumbnailService;
        this.thumbnailLoader = thumbnailLoader;
        this.navigationStateService = navigationStateService;
        this.folderTreeService = folderTreeService;
        this.catalogService = catalogService;
        this.catalogLocalFilterService = catalogLocalFilterService;
        this.searchService = searchService;
        this.searchQueryParser = searchQueryParser;
        this.searchIndexService = searchIndexService;
        this.idleIndexerService = idleIndexerService;
        this.libraryService = libraryService;
        this.imageReleaseService = imageReleaseService;
        this.stockLibraryService = stockLibraryService;
        this.removableMediaMonitor = removableMediaMonitor;
        this.openFolderLockService = openFolderLockService;
        // The idle indexer fires after EVERY batch (and again on resume).
        // Coalesce so only one rebuilding refresh runs at a time: overlapping
        // refreshes previously suspended at the await points with snapshots
        // taken at different times and re-rendered stale state later,
        // undoing a freshly re-tokenized list.
        _searchIndexIndicatorRefresh = new CoalescingRunner(
            RefreshSearchIndexIndicatorAsync,
            ex => Serilog.Log.Warning(ex, "Search-index indicator refresh failed."));
        // These subscriptions hold the view model alive through each service. StopFolderWatcher
        // removes only the idle-indexer handler, and StopEngineCatalogSession only the
        // Disconnected one.
        idleIndexerService.StateChanged += IdleIndexer_StateChanged;
        folderTreeService.NetworkDiscoveryUpdated += FolderTreeService_NetworkDiscoveryUpdated;
        removableMediaMonitor.VolumesChanged += RemovableMediaMonitor_VolumesChanged;
        ConfigureThumbnailLoader(thumbnailLoader);
        catalogService.ScanProgress += CatalogService_ScanProgress;
        catalogService.FileIndexed += CatalogService_FileIndexed;
        catalogService.CatalogUpdated += CatalogService_CatalogUpdated;
        Localizer.Instance.LanguageChanged += OnUiLanguageChanged;
        // Must follow the assignment of trialService and licensingService above, because
        // StartTrialWatch returns early when both fields are still null.
        StartTrialWatch();

        // When the watcher reports a folder, an incremental catalog scan is started for that
        // folder.
        folderWatcher = new CatalogFolderWatcher(
            catalogService,
            folder => catalogService.StartIncrementalScan(folder));
    }

    /// <summary>
    /// Callers can always dispose the result in a using block; with no watcher they get
    /// NullDisposable.Instance.
    /// </summary>
    public IDisposable BeginFolderWatcherSuppression()
        => folderWatcher?.BeginSuppression() ?? NullDisposable.Instance;

    /// <summary>
    /// Remember that a converted companion must be inserted next to its source the
    /// moment the companion's row becomes available (the scan is asynchronous, so a
    /// temp→rename insert often arrives a moment later). Without this, a Custom-
    /// ordered folder drops the companion at the end.
    /// </summary>
    public void PlaceNextToSourceWhenIndexed(string newFilePath, string sourceFilePath)
    {
        // Blank paths are ignored. A second call for the same new path replaces the earlier
        // source.
        if (string.IsNullOrWhiteSpace(newFilePath) || string.IsNullOrWhiteSpace(sourceFilePath))
            return;
        pendingCompanionPlacements[NormalizePath(newFilePath)] = NormalizePath(sourceFilePath);
    }

    /// <summary>
    /// Place any pending companion that now has a row immediately after its
    /// source in the custom order.
    /// </summary>
    private void ApplyPendingCompanionPlacements()
    {
        if (pendingCompanionPlacements.Count == 0)
            return;

        var placements = new List<(ImageFileItem Item, ImageFileItem Source)>();
        // Iterates a snapshot, because entries are removed inside the loop and changing a
        // Dictionary while enumerating it throws.
        foreach (var (itemPath, sourcePath) in pendingCompanionPlacements.ToList())
        {
            // Not indexed yet: the entry stays pending for a later call.
            if (!filesByPath.TryGetValue(itemPath, out var item))
                continue;
            // Resolved or gone either way — never try this key again.
            pendingCompanionPlacements.Remove(itemPath);
            // If the source has no row, the companion is dropped from the pending set without
            // being moved.
            if (filesByPath.TryGetValue(sourcePath, out var source))
                placements.Add((item, source));
        }
        if (placements.Count == 0)
            return;
        // Placements collected above are already removed from the pending set. When the view is
        // not custom-sorted, or is in search or a local-filter presentation, they are discarded
        // and never retried.
        if (CurrentSortField != FileSortField.Custom || IsSearchMode || HasCatalogLocalFilterPresentation)
            return;

        // Example: Images [A, X, B, C] with X the companion of C. Removing X gives [A, B, C]; C is
        // at index 2, so X is inserted at 3, giving [A, B, C, X]. If the source is absent from the
        // list, the companion is appended at the end.
        var desired = Images.ToList();
        var placed = placements.Select(p => p.Item).ToHashSet();
        desired.RemoveAll(placed.Contains);
        foreach (var (item, source) in placements)
        {
            // Every placed item was removed first, so a source that is itself a companion is found
            // only if an earlier iteration already reinserted it.
            var sourceIndex = desired.IndexOf(source); // source may itself have just moved
            desired.Insert(sourceIndex < 0 ? desired.Count : sourceIndex + 1, item);
        }
        // Persists the new custom order, then rebuilds the visible presentation from it.
        ReindexAndPersistCustomOrder(desired);
        ApplyPresentation();
    }

    public void StopFolderWatcher()
    {
        // Also detaches the idle-indexer handler that the constructor attached.
        folderWatcher?.Dispose();
        if (idleIndexerService is not null)
            idleIndexerService.StateChanged -= IdleIndexer_StateChanged;
    }

    public void StopEngineCatalogSession()
    {
        // Cancels over a copy of the values, so the dictionary can change while tokens are being
        // cancelled.
        foreach (var expansion in archiveExpansions.Values.ToArray())
            expansion.Cancel();
        StopWindowManagement();
        engineCatalogSessionStopped = true;
        StopCatalogAvailabilityWatch();
        // Interlocked makes the increment atomic with respect to other threads touching the
        // counter.
        Interlocked.Increment(ref engineConnectionGeneration);
        if (engineCatalogSession is not null)
            engineCatalogSession.Disconnected -= EngineCatalogSession_Disconnected;
        folderLoadCts?.Cancel();
        localFilterReloadCts?.Cancel();
        selectedImageLoadCts?.Cancel();
        thumbnailLoadCts?.Cancel();
        thumbnailRequestTimer?.Stop();
        thumbnailLoader?.CancelAll();
        // Cancels folder, local-filter, selected-image and thumbnail loads, stops the thumbnail
        // request timer, and ends any running search.
        CancelSearch();
    }

    internal async Task WaitForCatalogNavigationToStopAsync()
    {
        await engineNavigationGate.WaitAsync();
        engineNavigationGate.Release();
    }

    private void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        // Properties computed from Localizer are re-announced here, since their values change with
        // the language even though no field changes.
        MetadataTitle = Localizer.Tr("MetadataDockPanel_Default_FileName");
        RefreshArchiveTreeErrors();
        OnPropertyChanged(nameof(CurrentImageCountText));
        OnPropertyChanged(nameof(CurrentFolderCountText));
        OnPropertyChanged(nameof(SelectedFileCountText));
        OnPropertyChanged(nameof(PreviewHeaderLabel));
        OnPropertyChanged(nameof(SearchHintText));
        OnPropertyChanged(nameof(CatalogViewBlockedMessage));
        // The stored error kind selects the resource key, so the message can be rebuilt in the new
        // language without parsing the query again.
        if (HasSearchSyntaxError && _searchSyntaxErrorKind is { } kind)
            SearchSyntaxErrorMessage = Localizer.Tr($"MainWindowVm_SearchError_{kind}");
        OnPropertyChanged(nameof(SearchStatusText));
        OnPropertyChanged(nameof(CatalogLocalGroupingLabel));

        // Precedence: a blocked catalog view, then a loaded-image count, then the open-a-folder
        // prompt. In search mode with an open folder, the current message is left unchanged.
        if (IsCatalogViewBlocked)
            StatusMessage = CatalogViewBlockedMessage;
        else if (!IsSearchMode
            && !string.IsNullOrWhiteSpace(CurrentFolderPath)
            && CurrentImageCount > 0)
        {
            StatusMessage = Localizer.TrFormat(
                "MainWindowVm_Status_LoadedFromFormat",
                CurrentImageCount,
                CurrentFolderPath);
        }
        else if (string.IsNullOrWhiteSpace(CurrentFolderPath))
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_OpenFolderToBegin");
        }
    }

    /// <summary>
    /// Precedence: a lost connection over a busy operation, and otherwise the view is reported as
    /// already open elsewhere.
    /// </summary>
    public string CatalogViewBlockedMessage => Localizer.Tr(engineConnectionLost
        ? "MainWindow_CatalogView_ConnectionLost"
        : engineOperationBusy
            ? "MainWindow_CatalogView_OperationBusy"
            : "MainWindow_CatalogView_AlreadyOpen");

    public bool IsMetadataPanelFloating
    {
        get => isMetadataPanelFloating;
        // Also announces IsMetadataPanelOpen, which is false while the panel floats.
        private set
        {
            if (isMetadataPanelFloating == value)
                return;

            isMetadataPanelFloating = value;
            OnPropertyChanged(nameof(IsMetadataPanelFloating));
            OnPropertyChanged(nameof(IsMetadataPanelOpen));
        }
    }

    public void SetMetadataPanelFloating(bool floating) => IsMetadataPanelFloating = floating;

    public bool HasSearchIndexIndicator => !string.IsNullOrWhiteSpace(SearchIndexIndicatorText);

    /// <summary>
    /// With a warning W the title reads BaseWindowTitle, two spaces, an em dash, two spaces, then
    /// W.
    /// </summary>
    public string WindowTitle
    {
        get
        {
            if (!string.IsNullOrEmpty(TrialWarning))
                return BaseWindowTitle + "  —  " + TrialWarning;

            return BaseWindowTitle;
        }
    }

    /// <summary>
    /// With neither service present, no timer is created. The timer is only constructed here;
    /// EvaluateTrial sets its interval and starts it. The first evaluation is queued on the UI
    /// thread at background priority.
    /// </summary>
    private void StartTrialWatch()
    {
        if (trialService is null && licensingService is null)
            return;

        if (licensingService is not null)
            licensingService.Changed += LicensingService_Changed;

        trialTimer = new global::Avalonia.Threading.DispatcherTimer();
        trialTimer.Tick += (_, _) => EvaluateTrial();
        global::Avalonia.Threading.Dispatcher.UIThread.Post(EvaluateTrial, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    public void StopTrialWatch()
    {
        // The flag makes any EvaluateTrial call already queued on the dispatcher return without
        // acting.
        trialWatchStopped = true;
        trialTimer?.Stop();
        if (licensingService is not null)
            licensingService.Changed -= LicensingService_Changed;
    }

    private void LicensingService_Changed(object? sender, EventArgs e)
    {
        // Runs the re-evaluation as a queued UI-thread call at background priority, not inside the
        // event call.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(EvaluateTrial, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// A present license wins over any trial state: it stops the timer, clears the warning and
    /// skips the trial service entirely.
    /// </summary>
    private void EvaluateTrial()
    {
        if (trialWatchStopped)
            return;

        if (licensingService?.Current is not null)
        {
            trialTimer?.Stop();
            TrialWarning = string.Empty;
            return;
        }

        if (trialService is null)
            return;

        TrialStatus status;
        // If Evaluate throws, the warning and the timer are left as they were; a running timer
        // keeps its previous interval and tries again.
        try { status = trialService.Evaluate(); }
        catch { return; }

        if (status.State == TrialState.Expired)
        {
            // Expiry is a feature-off, NEVER a shutdown: the app keeps running for
            // viewing, catalog work and file management. Refresh the feature gate
            // (it treats an unexpired license as superseding this evaluation) and
            // use the result as the source of truth — with a valid license
            // AiFeaturesEnabled reports true, and the expiry notification/title note
            // must not fire.
            trialTimer?.Stop();
            // Called only for an expired trial: the gate is refreshed before being read, so its
            // answer reflects the latest license state.
            trialFeatureGate?.Refresh();
            if (trialFeatureGate?.AiFeaturesEnabled == true)
            {
                TrialWarning = string.Empty;
                return;
            }
            Serilog.Log.Information(
                "[TRIAL] expired — AI + geolocation features disabled; app continues");
            TrialWarning = Localizer.Tr("Trial_Expired_TitleNote");
            // The callback fires at most once per view model, though the title note is set on
            // every expired evaluation.
            if (!trialExpiryNotified)
            {
                trialExpiryNotified = true;
                AiFeaturesDisabledByTrial?.Invoke();
            }
        }
        else if (status.State == TrialState.Licensed)
        {
            trialTimer?.Stop();
            TrialWarning = string.Empty;
        }
        else
        {
            // Stopping before setting Interval and starting again makes the next tick count from
            // now, at the interval the countdown chose.
            var countdown = TrialCountdown.FromRemaining(status.Remaining, trialService.Options);
            TrialWarning = status.ShouldWarn(trialService.Options.WarningThreshold)
                ? FormatTrialWarning(countdown)
                : string.Empty;
            Serilog.Log.Debug(
                "[TRIAL] state={State} remainingHours={Hours:0.0} nextCheck={Next} warning=\"{Warning}\"",
                status.State, status.Remaining.TotalHours, countdown.NextCheck, TrialWarning);
            if (trialTimer is not null)
            {
                trialTimer.Stop();
                trialTimer.Interval = countdown.NextCheck;
                trialTimer.Start();
            }
        }
    }

    /// <summary>
    /// Any unit other than days or hours is shown with the minutes format.
    /// </summary>
    private static string FormatTrialWarning(TrialCountdown countdown) => countdown.Unit switch
    {
        TrialCountdownUnit.Days => Localizer.TrFormat("Trial_Warning_DaysFormat", countdown.Value),
        TrialCountdownUnit.Hours => Localizer.TrFormat("Trial_Warning_HoursFormat", countdown.Value),
        _ => Localizer.TrFormat("Trial_Warning_MinutesFormat", countdown.Value)
    };

    public bool HasCurrentFolder => !string.IsNullOrWhiteSpace(CurrentFolderPath);

    public bool HasCurrentSubfolders => CurrentSubfolders.Count > 0;

    /// <summary>
    /// Hidden during search even when the current folder has subfolders.
    /// </summary>
    public bool IsSubfolderStripVisible => HasCurrentSubfolders && !IsSearchMode;

    public bool HasPreviewGroups => PreviewGroups.Count > 0;

    /// <summary>
    /// Open when shown or collapsed, but never while floating in its own window.
    /// </summary>
    public bool IsMetadataPanelOpen => (IsMetadataPanelVisible || IsMetadataPanelCollapsed) && !IsMetadataPanelFloating;

    public int CurrentImageCount => Images.Count;

    public int CurrentFolderCount => CurrentSubfolders.Count;

    public int SelectedFileCount => selectedItems.Count;

    public bool HasSelectedFiles => SelectedFileCount > 0;

    public string CurrentImageCountText => Localizer.TrFormat("MainWindow_ImageCountFormat", CurrentImageCount);

    public string CurrentFolderCountText => Localizer.TrFormat("MainWindow_FolderCountFormat", CurrentFolderCount);

    public string SelectedFileCountText => Localizer.TrFormat("MainWindow_SelectedCountFormat", SelectedFileCount);

    public string SelectionSummaryText
    {
        get => selectionSummaryText;
        // SetProperty raises a change notification only when the new text differs from the stored
        // one.
        private set => SetProperty(ref selectionSummaryText, value);
    }

    public string PreviewHeaderLabel => IsSearchMode
        ? Localizer.Tr("MainWindow_PreviewHeader_SearchResults")
        : Localizer.Tr("MainWindow_Folders_Header");

    public string SearchHintText => Localizer.Tr("MainWindow_Search_HintText");
}

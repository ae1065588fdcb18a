/*
 * View model for a duplicate-image review window. It builds a search request from the chosen mode,
 * data source and scope, plus a folder tree of include and exclude rules. It runs the search on a
 * background task and turns the result into group and member view models that the user marks for
 * deletion. Search, loading the last saved report and deletion share one operation slot: each
 * starts through BeginOperation, which cancels the previous token and bumps a generation counter,
 * and an outcome is applied only while IsCurrent still matches that generation. Marks are mirrored
 * across members with the same path, and previews decode one at a time under a semaphore.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

public sealed class DuplicateImagesWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// One comparer for every path comparison here (node keys, sorted sets, marks, deleted paths):
    /// case-insensitive on Windows and ordinal elsewhere, so all of these agree on whether two
    /// paths are the same.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly IDuplicateImageService searchService;
    private readonly IDuplicateImageDeletionService deletionService;
    private readonly IDuplicateImageReportStore? reportStore;
    private readonly DuplicateImageSearchRequest defaults;
    /// <summary>
    /// Parent of every operation and preview token. Dispose cancels it, which also cancels all
    /// tokens linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCts = new();
    /// <summary>
    /// Lets only one preview decode run at a time across all members.
    /// </summary>
    private readonly SemaphoreSlim previewGate = new(1, 1);
    /// <summary>
    /// Copied from the constructor argument. The tree is built from these paths until the indexed
    /// paths have loaded.
    /// </summary>
    private readonly string[] availableResourcePaths;
    /// <summary>
    /// Optional loader for indexed folders. It is only invoked when the resource pane opens and no
    /// load has succeeded yet.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? loadIndexedResourcePaths;
    /// <summary>
    /// Tree nodes keyed by ResourcePathKey. Because trailing separators are trimmed, "C:\Photos\"
    /// and "C:\Photos" share one node.
    /// </summary>
    private readonly Dictionary<string, DuplicateImageResourceNode> resourceNodes =
        new(PathComparer);
    /// <summary>
    /// Once true, RestoreResourceSelection builds from indexedResourcePaths instead of
    /// availableResourcePaths, and the loader is not called again.
    /// </summary>
    private bool resourceFoldersLoaded;
    private bool isResourcePaneOpen;
    private bool isLoadingResourceFolders;
    private IReadOnlyList<string> indexedResourcePaths = Array.Empty<string>();
    private CancellationTokenSource? operationCts;
    private CancellationTokenSource? previewCts;
    /// <summary>
    /// Incremented by BeginOperation, OptionsChanged and Dispose. A running operation keeps the
    /// value it started with and drops its outcome once the counter has moved on.
    /// </summary>
    private long generation;
    private bool disposed;
    /// <summary>
    /// True while a loaded report's request is written back into the option setters, so their
    /// OptionsChanged calls do not clear the report being applied.
    /// </summary>
    private bool applyingReport;
    /// <summary>
    /// Suppresses MemberChanged while this class sets IsMarked itself, so mirroring one mark does
    /// not recurse through the other copies.
    /// </summary>
    private bool synchronizingMarks;
    private bool isSearching;
    private bool isDeleting;
    private bool isLoadingReport;
    /// <summary>
    /// Reset by BeginOperation. It disables CancelCommand after the first request, and DeleteAsync
    /// checks it to stop before and after the confirmation dialog.
    /// </summary>
    private bool cancellationRequested;
    /// <summary>
    /// Status is kept as a resource key plus arguments rather than as text, so StatusText can be
    /// formatted again after a language change.
    /// </summary>
    private string statusKey = "Duplicates_Ready";
    private object[] statusArguments = Array.Empty<object>();
    private DuplicateImageSearchResult? report;
    private DuplicateImageSearchProgress? progress;
    private DuplicateImageGroupViewModel? selectedGroup;
    /// <summary>
    /// Recomputed by NotifySelection: marked, unprotected files, one entry per path.
    /// </summary>
    private IReadOnlyList<DuplicateImageFile> markedFiles = Array.Empty<DuplicateImageFile>();
    private long markedBytes;
    private DuplicateSearchChoice<DuplicateImageSearchMode> selectedMode;
    private DuplicateSearchChoice<DuplicateImageDataSource> selectedDataSource;
    private DuplicateSearchChoice<DuplicateImageSearchScope> selectedScope;

    /// <summary>
    /// Builds the initial resource tree from the request's rules and the passed paths, then picks
    /// choices matching the request. When a reference file is set, the mode is forced to Similar
    /// whatever request.Mode says. First throws if the request's data source or scope is not one of
    /// the listed choices. The language subscription made here is removed in Dispose.
    /// </summary>
    public DuplicateImagesWindowViewModel(
        IDuplicateImageService searchService,
        IDuplicateImageDeletionService deletionService,
        IDuplicateImageReportStore? reportStore,
        DuplicateImageSearchRequest request,
        IReadOnlyList<string>? resourcePaths = null,
        Func<CancellationToken, Task<IReadOnlyList<string>>>? loadIndexedResourcePaths = null)
    {
        this.searchService = searchService;
        this.deletionService = deletionService;
        this.reportStore = reportStore;
        defaults = request;
        availableResourcePaths = resourcePaths?.ToArray() ?? Array.Empty<string>();
        this.loadIndexedResourcePaths = loadIndexedResourcePaths;
        RestoreResourceSelection(request.ExcludedResourcePaths, request.IncludedResourcePaths);
        ScopeFolderPath = request.FolderPath;
        ReferenceFilePath = request.ReferenceFilePath;
        Modes =
        [
            new DuplicateSearchChoice<DuplicateImageSearchMode>(
                DuplicateImageSearchMode.Exact,
                "Duplicates_Mode_Exact"),
            new DuplicateSearchChoice<DuplicateImageSearchMode>(
                DuplicateImageSearchMode.Similar,
                "Duplicates_Mode_Similar")
        ];
        DataSources =
        [
            new DuplicateSearchChoice<DuplicateImageDataSource>(
                DuplicateImageDataSource.Database,
                "Duplicates_DataSource_Database"),
            new DuplicateSearchChoice<DuplicateImageDataSource>(
                DuplicateImageDataSource.FileSystem,
                "Duplicates_DataSource_Files")
        ];
        Scopes =
        [
            new DuplicateSearchChoice<DuplicateImageSearchScope>(
                DuplicateImageSearchScope.AllIndexedLibraries,
                "Duplicates_Scope_AllIndexed"),
            new DuplicateSearchChoice<DuplicateImageSearchScope>(
                DuplicateImageSearchScope.FolderDatabase,
                "Duplicates_Scope_CurrentCatalog"),
            new DuplicateSearchChoice<DuplicateImageSearchScope>(
                DuplicateImageSearchScope.FolderTree,
                "Duplicates_Scope_CurrentFolderTree")
        ];
        // HasReference reads ReferenceFilePath, so that property must be assigned before this line
        // runs.
        selectedMode = Modes.First(choice =>
            choice.Value == (HasReference ? DuplicateImageSearchMode.Similar : request.Mode));
        selectedDataSource = DataSources.First(choice => choice.Value == request.DataSource);
        selectedScope = Scopes.First(choice => choice.Value == request.Scope);

        // Each command's availability comes from these predicates. NotifyState and NotifySelection
        // raise CanExecuteChanged whenever the inputs may have changed.
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => CanSearch);
        CancelCommand = new RelayCommand(Cancel, () => IsBusy && !cancellationRequested);
        LoadLastReportCommand = new AsyncRelayCommand(
            LoadLastReportAsync,
            () => !IsBusy && reportStore is not null && !HasReference);
        DeleteSelectedCommand = new AsyncRelayCommand(
            DeleteSelectedAsync,
            () => CanDeleteSelection);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => !IsBusy && SelectedCount > 0);
        Localizer.Instance.LanguageChanged += OnLanguageChanged;
    }

    public IReadOnlyList<DuplicateSearchChoice<DuplicateImageSearchMode>> Modes { get; }
    public IReadOnlyList<DuplicateSearchChoice<DuplicateImageDataSource>> DataSources { get; }
    public IReadOnlyList<DuplicateSearchChoice<DuplicateImageSearchScope>> Scopes { get; }
    /// <summary>
    /// Replaced as a whole by RestoreResourceSelection whenever the tree is rebuilt.
    /// </summary>
    public IReadOnlyList<DuplicateImageResourceNode> ResourceRoots { get; private set; } =
        Array.Empty<DuplicateImageResourceNode>();
    public ObservableCollection<DuplicateImageGroupViewModel> Groups { get; } = new();
    public ObservableCollection<string> Issues { get; } = new();
    public bool HasResourceChoices => ResourceRoots.Count > 0;

    /// <summary>
    /// Only a change to true starts the indexed-folder load, as a fire-and-forget task. That method
    /// returns early when a load already succeeded or is in progress, so reopening the pane after a
    /// failure retries the load.
    /// </summary>
    public bool IsResourcePaneOpen
    {
        get => isResourcePaneOpen;
        set
        {
            if (disposed || !SetProperty(ref isResourcePaneOpen, value) || !value)
            {
                return;
            }

            _ = LoadIndexedResourcePathsAsync();
        }
    }

    public bool IsLoadingResourceFolders
    {
        get => isLoadingResourceFolders;
        private set => SetProperty(ref isLoadingResourceFolders, value);
    }

    /// <summary>
    /// Counts only nodes whose Rule is true, meaning explicit exclusions. Explicit inclusions
    /// (false) and nodes without a rule (null) are not counted.
    /// </summary>
    public string ResourceExclusionsTitle =>
        Localizer.TrFormat(
            "Duplicates_ResourceExclusionsFormat",
            resourceNodes.Values.Count(node => node.Rule == true));

    public IAsyncRelayCommand SearchCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand LoadLastReportCommand { get; }
    public IAsyncRelayCommand DeleteSelectedCommand { get; }
    public IRelayCommand ClearSelectionCommand { get; }

    /// <summary>
    /// Supplied by the view. DeleteAsync does nothing while this is null.
    /// </summary>
    public Func<DuplicateImageDeleteConfirmation, Task<bool>>? ConfirmDeletionAsync { get; set; }
    public event EventHandler<IReadOnlyList<string>>? FilesDeleted;
    public event EventHandler<DuplicateImageResourceSelection>? ExcludedResourcesChanged;

    public string? ScopeFolderPath { get; private set; }
    public string? ReferenceFilePath { get; private set; }
    public bool HasReference => !string.IsNullOrWhiteSpace(ReferenceFilePath);
    public string ReferenceText => HasReference
        ? Localizer.TrFormat("Duplicates_ReferenceFormat", ReferenceFilePath!)
        : string.Empty;
    /// <summary>
    /// For all-indexed scope a hint replaces the folder path. Otherwise the path is shown, or a
    /// no-folder text when none is set.
    /// </summary>
    public string ScopePathText => SelectedScope.Value == DuplicateImageSearchScope.AllIndexedLibraries
        ? Localizer.Tr("Duplicates_AllIndexedHint")
        : ScopeFolderPath ?? Localizer.Tr("Duplicates_NoFolder");
    /// <summary>
    /// The resource key is built from the enum name, for example
    /// "Duplicates_DataSourceHint_Database".
    /// </summary>
    public string DataSourceHint =>
        Localizer.Tr("Duplicates_DataSourceHint_" + SelectedDataSource.Value);

    /// <summary>
    /// Ignores null, any change during deletion, and any mode other than Similar while a reference
    /// file is set. A change during a search or report load is accepted, and OptionsChanged then
    /// abandons that operation.
    /// </summary>
    public DuplicateSearchChoice<DuplicateImageSearchMode> SelectedMode
    {
        get => selectedMode;
        set
        {
            if (disposed || value is null || IsDeleting ||
                (HasReference && value.Value != DuplicateImageSearchMode.Similar))
            {
                return;
            }

            if (SetProperty(ref selectedMode, value))
            {
                OptionsChanged();
            }
        }
    }

    /// <summary>
    /// Same guards as the other option setters. A real change discards the current report through
    /// OptionsChanged.
    /// </summary>
    public DuplicateSearchChoice<DuplicateImageSearchScope> SelectedScope
    {
        get => selectedScope;
        set
        {
            if (disposed || IsDeleting || value is null || !SetProperty(ref selectedScope, value))
            {
                return;
            }

            OptionsChanged();
        }
    }

    public DuplicateSearchChoice<DuplicateImageDataSource> SelectedDataSource
    {
        get => selectedDataSource;
        set
        {
            if (disposed || IsDeleting || value is null || !SetProperty(ref selectedDataSource, value))
            {
                return;
            }

            OptionsChanged();
        }
    }

    /// <summary>
    /// Reference equality means reselecting the same instance keeps its previews. Switching groups
    /// cancels preview loads still running for the old group and creates a fresh linked token for
    /// the new one. It then clears the previews of members in every other group, so only the
    /// selected group holds bitmaps.
    /// </summary>
    public DuplicateImageGroupViewModel? SelectedGroup
    {
        get => selectedGroup;
        set
        {
            if (disposed || ReferenceEquals(selectedGroup, value))
            {
                return;
            }

            previewCts?.Cancel();
            previewCts?.Dispose();
            previewCts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeCts.Token);
            selectedGroup = value;
            foreach (DuplicateImageGroupViewModel group in Groups)
            {
                if (!ReferenceEquals(group, value))
                {
                    foreach (DuplicateImageMemberViewModel member in group.Members)
                    {
                        member.ClearPreview();
                    }
                }
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedGroup));
        }
    }

    public bool HasSelectedGroup => SelectedGroup is not null;
    public bool IsSearching => isSearching;
    public bool IsDeleting => isDeleting;
    public bool IsCancellationRequested => cancellationRequested;
    /// <summary>
    /// True while any of the three operations (search, deletion, report load) runs.
    /// </summary>
    public bool IsBusy => isSearching || isDeleting || isLoadingReport;
    public bool IsReviewEnabled => !IsBusy && !disposed;
    public bool IsModeEditable => !IsBusy && !HasReference;
    /// <summary>
    /// A folder path is required unless the scope is all indexed libraries.
    /// </summary>
    public bool CanSearch => !disposed && !IsBusy &&
        (SelectedScope.Value == DuplicateImageSearchScope.AllIndexedLibraries ||
        !string.IsNullOrWhiteSpace(ScopeFolderPath));
    public bool HasReport => report is not null;
    public bool HasGroups => Groups.Count > 0;
    public bool HasIssues => Issues.Count > 0;
    public bool HasPartialWarning => report?.IsPartial == true;
    public bool CanDeleteSelection => IsReviewEnabled && SelectedCount > 0;
    public int SelectedCount => markedFiles.Count;
    public long SelectedBytes => markedBytes;
    public string SelectionText =>
        Localizer.TrFormat("Duplicates_SelectionFormat", SelectedCount, ByteSizeFormatter.Format(SelectedBytes));
    public string StatusText => Localizer.TrFormat(statusKey, statusArguments);

    /// <summary>
    /// Deletion and report loading report no counts. A search is shown as determinate only once a
    /// progress update carries a Total above zero.
    /// </summary>
    public bool IsProgressIndeterminate =>
        IsBusy && (isDeleting || isLoadingReport || progress is not { Total: > 0 });
    /// <summary>
    /// Kept at least 1 so the bar never has a zero range. Example: Total 0 gives a maximum of 1.
    /// With Total 120 and Completed 150, ProgressValue is clamped to 120.
    /// </summary>
    public double ProgressMaximum => Math.Max(1, progress?.Total ?? 0);
    public double ProgressValue => Math.Clamp(
        progress?.Completed ?? 0,
        0,
        ProgressMaximum);
    /// <summary>
    /// The stage name comes from the enum value appended to "Duplicates_Stage_".
    /// </summary>
    public string ProgressText => progress is null
        ? string.Empty
        : Localizer.TrFormat(
            "Duplicates_ProgressFormat",
            Localizer.Tr("Duplicates_Stage_" + progress.Stage),
            progress.Completed,
            progress.Total,
            progress.GroupsFound);
    /// <summary>
    /// The completion time is converted to local time and formatted with the short "g" pattern in
    /// the current UI culture.
    /// </summary>
    public string ReportSummary => report is null
        ? string.Empty
        : Localizer.TrFormat(
            "Duplicates_ReportFormat",
            report.Groups.Count,
            report.FilesChecked,
            report.FilesIndexed,
            report.CatalogsRead,
            report.CompletedAtUtc.ToLocalTime().ToString("g", Localizer.Instance.CurrentCulture));
    /// <summary>
    /// The folder is left empty for all-indexed scope, because that search had no single folder.
    /// </summary>
    public string ReportScopeText => report is null
        ? string.Empty
        : Localizer.TrFormat(
            "Duplicates_ReportScopeFormat",
            Localizer.Tr("Duplicates_Scope_" + report.Request.Scope),
            report.Request.Scope == DuplicateImageSearchScope.AllIndexedLibraries
                ? string.Empty
                : report.Request.FolderPath ?? string.Empty,
            Localizer.Tr("Duplicates_DataSource_" + report.Request.DataSource));
    /// <summary>
    /// Joins whichever messages apply with single spaces. Null entries are filtered out, so a
    /// complete run with no issues gives an empty string.
    /// </summary>
    public string PartialWarning => report is null ? string.Empty : string.Join(
        " ",
        new[]
        {
            report.WasCancelled ? Localizer.Tr("Duplicates_CancelledPartial") : null,
            report.ComparisonLimitReached ? Localizer.Tr("Duplicates_ComparisonLimit") : null,
            report.Issues.Count > 0
                ? Localizer.TrFormat("Duplicates_IssuesFormat", report.Issues.Count)
                : null
        }.Where(text => text is not null));

    /// <summary>
    /// Runs the loader on the thread pool with the lifetime token, then rebuilds the tree from the
    /// indexed paths while keeping the user's current rules. Cancellation is swallowed silently
    /// only after disposal. Any other failure, including cancellation that did not come from
    /// disposal, is logged, and resourceFoldersLoaded stays false so the next opening tries again.
    /// </summary>
    private async Task LoadIndexedResourcePathsAsync()
    {
        if (loadIndexedResourcePaths is null || resourceFoldersLoaded || IsLoadingResourceFolders)
        {
            return;
        }

        IsLoadingResourceFolders = true;
        try
        {
            var ct = lifetimeCts.Token;
            IReadOnlyList<string> indexed = await Task.Run(
                () => loadIndexedResourcePaths.Invoke(ct), ct);
            // The window may have been disposed while the loader ran, and the tree must not be
            // touched then.
            if (disposed)
            {
                return;
            }

            // The rules are captured before the flag changes, because RestoreResourceSelection
            // picks its path source from that flag and rebuilds every node from scratch.
            var selection = CaptureResourceSelection();
            indexedResourcePaths = indexed;
            resourceFoldersLoaded = true;
            RestoreResourceSelection(
                selection.ExcludedResourcePaths,
                selection.IncludedResourcePaths);
        }
        catch (OperationCanceledException) when (disposed)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load indexed folders for the duplicate search resource tree.");
        }
        finally
        {
            // No property notification is raised once disposed.
            if (!disposed)
            {
                IsLoadingResourceFolders = false;
            }
        }
    }

    /// <summary>
    /// Rebuilds the whole node tree. Its paths are the union of the rule paths and the available
    /// paths, canonicalized (paths that fail canonicalization are dropped) and sorted with
    /// PathComparer. Each path recursively creates its missing ancestors, so intermediate folders
    /// appear even when they are not listed. Expanded state is carried over from the old nodes by
    /// key.
    /// </summary>
    private void RestoreResourceSelection(
        IReadOnlyList<string> excludedPaths,
        IReadOnlyList<string> includedPaths)
    {
        // Expanded keys must be read before Clear discards the old nodes.
        var expanded = resourceNodes
            .Where(entry => entry.Value.IsExpanded)
            .Select(entry => entry.Key)
            .ToHashSet(PathComparer);
        resourceNodes.Clear();
        var roots = new List<DuplicateImageResourceNode>();
        var rules = new Dictionary<string, bool>(PathComparer);
        var paths = new SortedSet<string>(PathComparer);
        AddRuleCandidates(includedPaths, false);
        // Excluded rules are written after included ones, so a path listed in both ends up
        // excluded.
        AddRuleCandidates(excludedPaths, true);
        IReadOnlyList<string> available = resourceFoldersLoaded
            ? indexedResourcePaths
            : availableResourcePaths;
        foreach (string path in available)
        {
            string? canonical = DuplicateImageResourceExclusions.GetCanonicalPath(path);
            if (canonical is not null)
            {
                paths.Add(canonical);
            }
        }

        foreach (string path in paths)
        {
            GetOrCreateResourceNode(path);
        }

        // The roots list is filled as a side effect of GetOrCreateResourceNode; each root gets
        // RestoreState(false).
        foreach (var root in roots)
        {
            root.RestoreState(false);
        }

        // Ordering by the bool descending puts network roots before local ones; each group is then
        // ordered by name.
        ResourceRoots = roots
            .OrderByDescending(node => node.IsNetwork)
            .ThenBy(node => node.Name, PathComparer)
            .ToArray();
        OnPropertyChanged(nameof(ResourceRoots));
        OnPropertyChanged(nameof(HasResourceChoices));
        OnPropertyChanged(nameof(ResourceExclusionsTitle));

        void AddRuleCandidates(IReadOnlyList<string> candidates, bool excluded)
        {
            // A null list is treated as empty.
            foreach (string path in candidates ?? Array.Empty<string>())
            {
                string? canonical = DuplicateImageResourceExclusions.GetCanonicalPath(path);
                if (canonical is not null)
                {
                    paths.Add(canonical);
                    rules[ResourcePathKey(canonical)] = excluded;
                }
            }
        }

        // Returns the node already stored for the key, or creates it after its parent. Recursion
        // stops at a path with no directory name, or at one whose parent has the same key. Example
        // on Windows: "C:\A\B" creates "C:\A", then "C:\"; GetDirectoryName("C:\") is null, so
        // "C:\" becomes a root. Each node gets its explicit rule (true exclude, false include,
        // null none) and SetResourceExcluded as its toggle callback.
        DuplicateImageResourceNode GetOrCreateResourceNode(string path)
        {
            string key = ResourcePathKey(path);
            if (resourceNodes.TryGetValue(key, out var existing))
            {
                return existing;
            }

            string? parentPath = Path.GetDirectoryName(path);
            DuplicateImageResourceNode? parent = string.IsNullOrEmpty(parentPath) ||
                PathComparer.Equals(ResourcePathKey(parentPath), key)
                ? null
                : GetOrCreateResourceNode(parentPath);
            DuplicateImageResourceNode node = new(path, parent, SetResourceExcluded)
            {
                Rule = rules.TryGetValue(key, out bool excluded) ? excluded : null,
                IsExpanded = expanded.Contains(key)
            };
            resourceNodes.Add(key, node);
            if (parent is null)
            {
                roots.Add(node);
            }

            return node;
        }
    }

    /// <summary>
    /// Trims trailing separators so a folder with and without a final slash maps to one key. For
    /// example "C:\" becomes "C:".
    /// </summary>
    private static string ResourcePathKey(string path) => path.TrimEnd(
        Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Collects explicit rules only: true goes to excluded, false to included, and null is skipped.
    /// Inherited states are not recorded.
    /// </summary>
    private DuplicateImageResourceSelection CaptureResourceSelection()
    {
        var excluded = new List<string>();
        var included = new List<string>();
        foreach (var node in resourceNodes.Values)
        {
            if (node.Rule == true)
            {
                excluded.Add(node.Path);
            }
            else if (node.Rule == false)
            {
                included.Add(node.Path);
            }
        }

        return new DuplicateImageResourceSelection(excluded.ToArray(), included.ToArray());
    }

    /// <summary>
    /// Toggle callback from the nodes. It is ignored while busy or disposed, when the state would
    /// not change, or when the node is stale, meaning it is no longer the instance stored for its
    /// key because the tree was rebuilt. Otherwise it applies the change to the branch, discards
    /// the report and publishes the new explicit rules.
    /// </summary>
    private void SetResourceExcluded(DuplicateImageResourceNode node, bool excluded)
    {
        if (!IsReviewEnabled || node.IsExcluded == excluded ||
            !resourceNodes.TryGetValue(ResourcePathKey(node.Path), out var retained) ||
            !ReferenceEquals(retained, node))
        {
            return;
        }

        node.SetBranchExclusion(excluded);
        OptionsChanged();
        OnPropertyChanged(nameof(ResourceExclusionsTitle));
        ExcludedResourcesChanged?.Invoke(this, CaptureResourceSelection());
    }

    /// <summary>
    /// Any option change makes the current report invalid. Bumping the generation makes a running
    /// search or report load ignore its outcome, and its token is cancelled.
    /// </summary>
    private void OptionsChanged()
    {
        if (applyingReport)
        {
            return;
        }

        Interlocked.Increment(ref generation);
        operationCts?.Cancel();
        // Once the generation has moved, that operation's finally block skips these resets, so
        // they are cleared here. isDeleting is not touched because the option setters refuse
        // changes during deletion.
        isSearching = false;
        isLoadingReport = false;
        SetReport(null);
        SetStatus("Duplicates_Ready");
        NotifyState();
    }

    /// <summary>
    /// Builds the request from the defaults plus the current choices and explicit resource rules,
    /// then runs the search on the thread pool. A result marked WasCancelled is still shown, with a
    /// cancelled status. Exceptions and status changes are applied only while this run is current.
    /// </summary>
    public async Task SearchAsync()
    {
        if (!CanSearch)
        {
            return;
        }

        var resourceSelection = CaptureResourceSelection();
        var request = defaults with
        {
            Mode = HasReference ? DuplicateImageSearchMode.Similar : SelectedMode.Value,
            DataSource = SelectedDataSource.Value,
            Scope = SelectedScope.Value,
            FolderPath = ScopeFolderPath,
            ReferenceFilePath = ReferenceFilePath,
            ExcludedResourcePaths = resourceSelection.ExcludedResourcePaths,
            IncludedResourcePaths = resourceSelection.IncludedResourcePaths
        };
        // From here on, every step checks IsCurrent(run), so a newer operation or an option change
        // discards this run's outcome.
        long run = BeginOperation();
        isSearching = true;
        progress = null;
        // The previous groups are cleared before the new search starts, so stale results cannot be
        // reviewed or deleted meanwhile.
        SetReport(null);
        SetStatus("Duplicates_Searching");
        NotifyState();
        try
        {
            var ct = operationCts!.Token;
            // Progress<T> posts callbacks to the synchronization context captured here. Updates
            // from a superseded run are dropped.
            var updates = new Progress<DuplicateImageSearchProgress>(
                value =>
                {
                    if (!IsCurrent(run))
                    {
                        return;
                    }

                    progress = value;
                    NotifyProgress();
                });
            var result = await Task.Run(
                () => searchService.SearchAsync(request, updates, ct));
            if (!IsCurrent(run))
            {
                return;
            }

            SetReport(result);
            SetStatus(result.WasCancelled ? "Duplicates_Cancelled" : "Duplicates_Complete");
        }
        catch (OperationCanceledException)
        {
            if (IsCurrent(run))
            {
                SetStatus("Duplicates_Cancelled");
            }
        }
        catch (Exception ex)
        {
            if (IsCurrent(run))
            {
                ReportError(ex);
            }
        }
        finally
        {
            if (IsCurrent(run))
            {
                isSearching = false;
                NotifyState();
            }
        }
    }

    /// <summary>
    /// Not available with a reference file. Loads the latest saved report and writes its request
    /// back into the options while applyingReport is set, so the setters do not discard it. It then
    /// restores the report's resource rules and shows the report. A missing report only sets the
    /// no-report status, and cancellation is silent.
    /// </summary>
    public async Task LoadLastReportAsync()
    {
        if (disposed || IsBusy || reportStore is null || HasReference)
        {
            return;
        }

        long run = BeginOperation();
        isLoadingReport = true;
        SetStatus("Duplicates_LoadingReport");
        NotifyState();
        try
        {
            var result = await reportStore.LoadLatestAsync(operationCts!.Token);
            if (!IsCurrent(run))
            {
                return;
            }
            if (result is null)
            {
                SetStatus("Duplicates_NoReport");
                return;
            }

            applyingReport = true;
            ScopeFolderPath = result.Request.FolderPath;
            ReferenceFilePath = result.Request.ReferenceFilePath;
            // These setters raise PropertyChanged, but the applyingReport flag keeps
            // OptionsChanged from clearing the report being applied.
            SelectedScope = Scopes.First(choice => choice.Value == result.Request.Scope);
            SelectedDataSource = DataSources.First(
                choice => choice.Value == result.Request.DataSource);
            // ReferenceFilePath was just replaced from the report. When the report has one, only
            // Similar passes the setter's guard.
            SelectedMode = Modes.First(choice =>
                choice.Value == (HasReference
                    ? DuplicateImageSearchMode.Similar
                    : result.Request.Mode));
            RestoreResourceSelection(
                result.Request.ExcludedResourcePaths,
                result.Request.IncludedResourcePaths);
            applyingReport = false;
            SetReport(result);
            SetStatus("Duplicates_LoadedReport");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsCurrent(run))
            {
                ReportError(ex);
            }
        }
        finally
        {
            // Also reset here in case an exception escapes halfway through applying the options.
            applyingReport = false;
            if (IsCurrent(run))
            {
                isLoadingReport = false;
                NotifyState();
            }
        }
    }

    /// <summary>
    /// Cancels and disposes the previous operation's token, links a new one to the lifetime token
    /// and clears the cancel flag. It returns the incremented generation, which the caller keeps as
    /// its run id.
    /// </summary>
    private long BeginOperation()
    {
        operationCts?.Cancel();
        operationCts?.Dispose();
        operationCts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeCts.Token);
        cancellationRequested = false;
        return Interlocked.Increment(ref generation);
    }

    /// <summary>
    /// False after disposal, and false once any later BeginOperation, OptionsChanged or Dispose has
    /// moved the generation on.
    /// </summary>
    private bool IsCurrent(long run) => !disposed && generation == run;

    /// <summary>
    /// Only signals the token and shows a cancelling status. The operation's own handlers set the
    /// final status when it ends.
    /// </summary>
    public void Cancel()
    {
        if (!IsBusy)
        {
            return;
        }

        cancellationRequested = true;
        operationCts?.Cancel();
        SetStatus("Duplicates_Cancelling");
        NotifyState();
    }

    public Task DeleteSelectedAsync() => DeleteAsync(SelectedFiles());

    /// <summary>
    /// A single-file delete, only offered for members that can be marked.
    /// </summary>
    public Task DeleteFileAsync(DuplicateImageMemberViewModel member) =>
        member.CanMark
            ? DeleteAsync(new[] { member.File })
            : Task.CompletedTask;

    /// <summary>
    /// Requires an idle review, a loaded report, at least one file and a confirmation callback. The
    /// report is snapshotted because it is rebuilt from that copy afterwards. When CanRecycle
    /// returns false for the files, the deletion is flagged permanent, and the confirmation request
    /// carries that flag. The run stops if it is cancelled or superseded before or after the
    /// dialog.
    /// </summary>
    private async Task DeleteAsync(IReadOnlyList<DuplicateImageFile> files)
    {
        if (!IsReviewEnabled || report is null || files.Count == 0 || ConfirmDeletionAsync is null)
        {
            return;
        }

        var snapshot = report;
        long run = BeginOperation();
        isDeleting = true;
        NotifyState();
        try
        {
            var ct = operationCts!.Token;
            bool permanent = await Task.Run(() => !deletionService.CanRecycle(files), ct);
            if (!IsCurrent(run) || cancellationRequested)
            {
                return;
            }

            bool confirmed = await ConfirmDeletionAsync(
                new DuplicateImageDeleteConfirmation(files, permanent));
            if (!confirmed || !IsCurrent(run) || cancellationRequested)
            {
                return;
            }

            SetStatus("Duplicates_Deleting");
            var deletionRequest = new DuplicateImageDeletionRequest
            {
                Groups = snapshot.Groups,
                SelectedFiles = files,
                Permanent = permanent
            };
            var deletion = await Task.Run(
                () => deletionService.DeleteAsync(deletionRequest, ct));
            // Deleted paths are announced before the IsCurrent check, so observers hear of them
            // even when the rest of the outcome is discarded. An observer exception is logged so
            // it cannot abort the report update.
            if (deletion.DeletedPaths.Count > 0)
            {
                try
                {
                    FilesDeleted?.Invoke(this, deletion.DeletedPaths);
                }
                catch (Exception hookEx)
                {
                    Log.Warning(hookEx, "Duplicate-image deletion observer failed.");
                }
            }
            if (!IsCurrent(run))
            {
                return;
            }

            var deleted = deletion.DeletedPaths.ToHashSet(
                PathComparer);
            // Deleted members are removed, and groups left with fewer than two members are
            // dropped. Example: {A,B,C} minus B keeps {A,C}, while {A,B} minus B leaves one member
            // and disappears.
            var updatedGroups = snapshot.Groups
                .Select(group => group with
                {
                    Members = group.Members.Where(
                        member => !deleted.Contains(member.File.FullPath)).ToList()
                })
                .Where(group => group.Members.Count > 1)
                .ToList();
            // Issues are the snapshot's existing ones plus each rejection with the service's
            // reason, plus each failed path tagged "delete-failed".
            var issues = snapshot.Issues.Concat(
                    deletion.RejectedFiles.Select(
                        rejection => new DuplicateImageSearchIssue(
                            rejection.Path,
                            rejection.Reason)))
                .Concat(
                    deletion.FailedPaths.Select(
                        path => new DuplicateImageSearchIssue(path, "delete-failed")))
                .ToList();
            // Cleanup errors have no path of their own, so they are attached to the first deleted
            // path, or to an empty path.
            if (deletion.FirstError is "catalog-cleanup-failed" or "search-cleanup-failed")
            {
                issues.Add(
                    new DuplicateImageSearchIssue(
                        deletion.DeletedPaths.FirstOrDefault() ?? string.Empty,
                        deletion.FirstError));
            }
            SetReport(snapshot with { Groups = updatedGroups, Issues = issues });
            SetStatus(
                "Duplicates_DeletedFormat",
                deletion.DeletedPaths.Count,
                deletion.RejectedFiles.Count,
                deletion.FailedPaths.Count);
            // This status replaces the one just set whenever an error is reported. Known reason
            // codes are translated through FormatReason, and any other text is shown as given.
            if (!string.IsNullOrWhiteSpace(deletion.FirstError))
            {
                SetStatus(
                    "Duplicates_DeletedWithErrorFormat",
                    deletion.DeletedPaths.Count,
                    deletion.RejectedFiles.Count,
                    deletion.FailedPaths.Count,
                    deletion.FirstError is "catalog-cleanup-failed" or "search-cleanup-failed" or "delete-failed"
                        ? FormatReason(deletion.FirstError)
                        : deletion.FirstError);
            }
            OnPropertyChanged(nameof(HasIssues));
            // The report field now holds the rebuilt result from SetReport above, and it is saved
            // only if this run is still current.
            await SaveReportAsync(report, run);
        }
        catch (OperationCanceledException)
        {
            if (IsCurrent(run))
            {
                SetStatus("Duplicates_Cancelled");
            }
        }
        catch (Exception ex)
        {
            if (IsCurrent(run))
            {
                ReportError(ex);
            }
        }
        finally
        {
            if (IsCurrent(run))
            {
                isDeleting = false;
                NotifyState();
            }
        }
    }

    /// <summary>
    /// Marks every member of the selected group except the keeper and protected members. The marks
    /// are applied to matching paths in all groups, because one file can appear in several groups.
    /// Example: keeping A in {A,B,C} marks B and C everywhere they appear and unmarks A everywhere.
    /// Mirroring is suppressed during the loop, and the selection is recomputed once at the end.
    /// </summary>
    public void KeepThisAndMarkOthers(DuplicateImageMemberViewModel keeper)
    {
        if (!IsReviewEnabled || SelectedGroup is null ||
            !SelectedGroup.Members.Contains(keeper))
        {
            return;
        }

        var sameIdentity = SelectedGroup.Members
            .Select(member => member.File.FullPath)
            .ToHashSet(PathComparer);
        synchronizingMarks = true;
        try
        {
            foreach (var member in Groups.SelectMany(group => group.Members))
            {
                if (sameIdentity.Contains(member.File.FullPath))
                {
                    member.IsMarked = !member.IsProtected &&
                        !PathComparer.Equals(
                            member.File.FullPath,
                            keeper.File.FullPath);
                }
            }
        }
        finally
        {
            synchronizingMarks = false;
        }

        NotifySelection();
    }

    /// <summary>
    /// Unmarks every member, but only while idle.
    /// </summary>
    public void ClearSelection()
    {
        if (IsBusy)
        {
            return;
        }

        synchronizingMarks = true;
        try
        {
            foreach (var member in Groups.SelectMany(group => group.Members))
            {
                member.IsMarked = false;
            }
        }
        finally
        {
            synchronizingMarks = false;
        }

        NotifySelection();
    }

    private IReadOnlyList<DuplicateImageFile> SelectedFiles() => markedFiles;

    /// <summary>
    /// Handles a mark toggled on one member and copies it to every other member with the same path
    /// in any group. The flag keeps those assignments from re-entering this handler.
    /// </summary>
    private void MemberChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DuplicateImageMemberViewModel.IsMarked) ||
            synchronizingMarks ||
            sender is not DuplicateImageMemberViewModel changed)
        {
            return;
        }

        synchronizingMarks = true;
        foreach (var member in Groups.SelectMany(group => group.Members))
        {
            if (!ReferenceEquals(member, changed) &&
                PathComparer.Equals(member.File.FullPath, changed.File.FullPath))
            {
                member.IsMarked = changed.IsMarked;
            }
        }
        synchronizingMarks = false;
        NotifySelection();
    }

    /// <summary>
    /// Disposes the old member view models after unsubscribing from them, then rebuilds the groups.
    /// Protected paths are every member flagged IsReference in any group, plus the request's
    /// reference file. Each group receives these paths, and the members are synced with the current
    /// review state. It reselects the group with the previous Id, otherwise the first group. A null
    /// value clears everything.
    /// </summary>
    private void SetReport(DuplicateImageSearchResult? value)
    {
        string? selectedId = SelectedGroup?.Group.Id;
        // Clearing the selection first cancels preview loads and drops previews before the members
        // are disposed.
        SelectedGroup = null;
        foreach (var member in Groups.SelectMany(group => group.Members))
        {
            member.PropertyChanged -= MemberChanged;
            member.Dispose();
        }
        Groups.Clear();
        Issues.Clear();
        report = value;
        if (value is not null)
        {
            var protectedPaths = value.Groups
                .SelectMany(group => group.Members)
                .Where(member => member.IsReference)
                .Select(member => member.File.FullPath)
                .ToHashSet(PathComparer);
            if (!string.IsNullOrWhiteSpace(value.Request.ReferenceFilePath))
            {
                protectedPaths.Add(value.Request.ReferenceFilePath!);
            }

            foreach (var item in value.Groups)
            {
                var groupViewModel = new DuplicateImageGroupViewModel(item, protectedPaths);
                foreach (var member in groupViewModel.Members)
                {
                    member.IsReviewEnabled = IsReviewEnabled;
                    member.PropertyChanged += MemberChanged;
                }
                Groups.Add(groupViewModel);
            }
            RefreshIssues();
            SelectedGroup = Groups.FirstOrDefault(group => group.Group.Id == selectedId) ??
                Groups.FirstOrDefault();
        }
        NotifyReport();
        NotifySelection();
    }

    /// <summary>
    /// Rebuilt from report.Issues rather than kept as text, so a language change translates the
    /// issues again.
    /// </summary>
    private void RefreshIssues()
    {
        Issues.Clear();
        if (report is null)
        {
            return;
        }

        foreach (var issue in report.Issues)
        {
            Issues.Add(
                Localizer.TrFormat(
                    "Duplicates_IssuePathFormat",
                    issue.Path,
                    FormatReason(issue.Reason)));
        }
    }

    /// <summary>
    /// Looks up "Duplicates_Reason_" plus the code, for example "Duplicates_Reason_delete-failed".
    /// When the lookup returns the key unchanged, the generic unknown-reason text is used instead.
    /// </summary>
    public static string FormatReason(string reason)
    {
        string key = "Duplicates_Reason_" + reason;
        string text = Localizer.Tr(key);
        return !string.Equals(text, key, StringComparison.Ordinal)
            ? text
            : Localizer.Tr("Duplicates_Reason_Unknown");
    }

    /// <summary>
    /// Uses the lifetime token rather than the operation token, so a later Cancel does not abort
    /// the save. A failure is logged, and it changes the status only while the run is current.
    /// </summary>
    private async Task SaveReportAsync(DuplicateImageSearchResult value, long run)
    {
        if (reportStore is null || !IsCurrent(run))
        {
            return;
        }

        try
        {
            await reportStore.SaveAsync(value, lifetimeCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save duplicate-image report.");
            if (IsCurrent(run))
            {
                SetStatus("Duplicates_ReportSaveFailed");
            }
        }
    }

    /// <summary>
    /// Only runs for a member of the selected group that has no preview and no pending request. The
    /// member is flagged as requested first, so repeated calls do not queue duplicates. A cached
    /// thumbnail file decoded to width 440 is tried first, with service-generated bytes as the
    /// fallback. The bitmap is handed over only if nothing was disposed, cancelled or reselected
    /// meanwhile, and the member's PreviewVersion is unchanged.
    /// </summary>
    public async Task LoadPreviewAsync(DuplicateImageMemberViewModel member)
    {
        if (disposed || SelectedGroup is null ||
            !SelectedGroup.Members.Contains(member) ||
            member.Preview is not null || member.PreviewRequested)
        {
            return;
        }

        member.PreviewRequested = true;
        long previewVersion = member.PreviewVersion;
        // This token belongs to the current group selection and is cancelled when the selection
        // changes.
        CancellationToken ct = previewCts?.Token ?? lifetimeCts.Token;
        Bitmap? preview = null;
        bool publish = false;
        async Task<Bitmap?> CreateThumbnailAsync()
        {
            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(member.File.ThumbnailPath))
            {
                try
                {
                    using var cached = File.OpenRead(member.File.ThumbnailPath!);
                    return Bitmap.DecodeToWidth(
                        cached,
                        440,
                        global::Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                {
                    Log.Debug(ex, "Cached duplicate-review preview unavailable for {FilePath}.", member.File.FullPath);
                }
            }

            ct.ThrowIfCancellationRequested();
            byte[]? bytes = await searchService.CreatePreviewAsync(member.File, ct)
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // No bytes means the member gets no preview.
            if (bytes is null || bytes.Length == 0)
            {
                return null;
            }

            using var stream = new MemoryStream(bytes, writable: false);
            return new Bitmap(stream);
        }

        try
        {
            await previewGate.WaitAsync(ct);
            // Set only after the gate is acquired, so the finally block releases only a slot that
            // was actually taken. A cancelled wait releases nothing.
            publish = true;
            preview = await Task.Run(CreateThumbnailAsync, ct);
            if (disposed || ct.IsCancellationRequested ||
                member.PreviewVersion != previewVersion ||
                SelectedGroup is null || !SelectedGroup.Members.Contains(member))
            {
                return;
            }

            member.Preview = preview;
            // Ownership passes to the member, and clearing the local keeps the finally block from
            // disposing it.
            preview = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Debug(ex, "Duplicate review thumbnail unavailable for {FilePath}.", member.File.FullPath);
        }
        finally
        {
            // Disposes a bitmap that was decoded but not handed to the member.
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(preview);
            if (publish)
            {
                previewGate.Release();
            }
        }
    }

    /// <summary>
    /// Always logs. The status shows the exception message only while the window is alive.
    /// </summary>
    public void ReportError(Exception exception)
    {
        Log.Warning(exception, "Duplicate-image review operation failed.");
        if (disposed)
        {
            return;
        }

        SetStatus("Duplicates_ErrorFormat", exception.Message);
    }

    private void SetStatus(string key, params object[] arguments)
    {
        statusKey = key;
        statusArguments = arguments;
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Deduplicates by path, because one file can be marked in several groups. Protected members
    /// never count, and negative sizes add zero. Example: a 2 MB file marked in two groups gives
    /// one file and 2 MB.
    /// </summary>
    private void NotifySelection()
    {
        markedFiles = Groups.SelectMany(group => group.Members)
            .Where(member => member.IsMarked && !member.IsProtected)
            .Select(member => member.File)
            .DistinctBy(file => file.FullPath, PathComparer)
            .ToList();
        markedBytes = markedFiles.Sum(file => Math.Max(0, file.Size));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedBytes));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(CanDeleteSelection));
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
    }

    private void NotifyReport()
    {
        foreach (string name in new[]
        {
            nameof(HasReport), nameof(HasGroups), nameof(HasIssues), nameof(HasPartialWarning),
            nameof(ReportSummary), nameof(ReportScopeText), nameof(PartialWarning)
        })
        {
            OnPropertyChanged(name);
        }
    }

    private void NotifyProgress()
    {
        foreach (string name in new[]
        {
            nameof(IsProgressIndeterminate),
            nameof(ProgressMaximum),
            nameof(ProgressValue),
            nameof(ProgressText)
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Raises every state-derived property and pushes review enablement into each member. It then
    /// refreshes command availability and recomputes the selection and progress values, because
    /// both depend on IsBusy.
    /// </summary>
    private void NotifyState()
    {
        foreach (string name in new[]
        {
            nameof(IsBusy), nameof(IsSearching), nameof(IsDeleting), nameof(IsCancellationRequested),
            nameof(IsReviewEnabled), nameof(IsModeEditable), nameof(CanSearch), nameof(HasReference),
            nameof(ReferenceText), nameof(ScopePathText), nameof(DataSourceHint)
        })
        {
            OnPropertyChanged(name);
        }

        foreach (var member in Groups.SelectMany(group => group.Members))
        {
            member.IsReviewEnabled = IsReviewEnabled;
        }
        SearchCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        LoadLastReportCommand.NotifyCanExecuteChanged();
        NotifySelection();
        NotifyProgress();
    }

    /// <summary>
    /// Refreshes every translated text: choices, groups, issues, status and derived summaries.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        foreach (var choice in Modes) choice.RefreshText();
        foreach (var choice in DataSources) choice.RefreshText();
        foreach (var choice in Scopes) choice.RefreshText();
        foreach (var group in Groups) group.RefreshText();
        RefreshIssues();
        OnPropertyChanged(nameof(ResourceExclusionsTitle));
        OnPropertyChanged(nameof(StatusText));
        NotifyState();
        NotifyReport();
    }

    /// <summary>
    /// Safe to call more than once. Bumping the generation makes pending continuations drop their
    /// outcomes, and the busy flags are cleared. The tokens are cancelled before the members and
    /// token sources are disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        Interlocked.Increment(ref generation);
        isSearching = false;
        isDeleting = false;
        isLoadingReport = false;
        Localizer.Instance.LanguageChanged -= OnLanguageChanged;
        lifetimeCts.Cancel();
        operationCts?.Cancel();
        previewCts?.Cancel();
        foreach (var member in Groups.SelectMany(group => group.Members))
        {
            member.PropertyChanged -= MemberChanged;
            member.Dispose();
        }
        operationCts?.Dispose();
        previewCts?.Dispose();
        lifetimeCts.Dispose();
    }
}

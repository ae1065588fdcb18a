/*
 * A user control that shows metadata for the selected files as File, EXIF and IPTC field lists, a
 * release panel, a stocks panel and an AI draft tab, and binds to its own properties. Initialize
 * must run first, because LoadFilesAsync returns at once while the file metadata service is null.
 * LoadFilesAsync cancels any earlier load and filters the paths. For one file it loads only the
 * section of the selected tab and remembers which sections are loaded; for several files it shows
 * a quick count-and-size summary and defers EXIF/IPTC detail. The catalog service is preferred
 * over the file metadata service for reads, and it also stores AI drafts, whose prompt hints can
 * be edited and saved back.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace SytaRio.App.Avalonia.Controls;

public partial class MetadataDockPanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Keys into the two multi-selection lazy sets, which compare case-insensitively; "Fields"
    /// marks whether the detailed EXIF/IPTC tabs are loaded or loading.
    /// </summary>
    private const string LazySectionFields = "Fields";
    private const string LazySectionReleases = "Releases";
    private const string LazySectionStocks = "Stocks";
    private const string LazySectionAi = "AI";
    /// <summary>
    /// Keys compared against the key that ResolveTabSectionKey derives from the selected tab's Tag;
    /// they go into _loadedSingleSelectionSections, a different set from the lazy keys even where
    /// the strings match.
    /// </summary>
    private const string SingleSectionFile = "File";
    private const string SingleSectionExif = "Exif";
    private const string SingleSectionIptc = "IPTC";
    private const string SingleSectionReleases = "Releases";
    private const string SingleSectionStocks = "Stocks";
    private const string SingleSectionAi = "AI";
    /// <summary>
    /// Services stay null until Initialize; each load path checks for null before use, and the
    /// catalog is preferred when present.
    /// </summary>
    private IFileMetadataService? _fileMetadataService;
    private ICatalogService? _catalogService;
    private IOperationGate? _operationGate;
    private ISidecarConflictService? _sidecarConflicts;
    private INavigationStateService? _navigationStateService;
    private IAttributionQueueService? _attributionQueueService;
    /// <summary>
    /// The active, deduplicated selection; empty means nothing is loaded, one entry means
    /// single-selection mode, and more than one entry means lazy multi-selection mode.
    /// </summary>
    private IReadOnlyList<string> _currentFilePaths = Array.Empty<string>();
    /// <summary>
    /// Starts at localized defaults; ReapplyLocalizedDefaults replaces these when the language
    /// changes while nothing is selected.
    /// </summary>
    private string _fileName = Localizer.Tr("MetadataDockPanel_Default_FileName");
    private string _filePath = string.Empty;
    private string _statusMessage = Localizer.Tr("MetadataDockPanel_Default_StatusMessage");
    private bool _hasPendingChanges;
    private bool _isRefreshing;
    private bool _isMetadataOperationInProgress;
    private string _metadataOperationStatusMessage = string.Empty;
    /// <summary>
    /// Progress counters behind the three MetadataOperationProgress properties, which clamp
    /// completed to the range 0 to total.
    /// </summary>
    private int _metadataOperationCompletedUnits;
    private int _metadataOperationTotalUnits;
    private bool _isMetadataFieldTabSelected = true;
    private bool _isUpdatingViewMode;
    private bool _hasAiPendingChanges;
    private bool _hasAiResult;
    private string _aiStatusMessage = Localizer.Tr("MetadataDockPanel_Default_AiStatusMessage_Av");
    /// <summary>
    /// True while PopulateAiFields rebuilds the AI rows, so that property changes during the
    /// rebuild are not counted as user edits.
    /// </summary>
    private bool _isPopulatingAi;
    /// <summary>
    /// Path whose AI draft the AI tab shows; it is used to match commit events from the attribution
    /// queue and as the save target for hints.
    /// </summary>
    private string? _aiDraftPath;
    /// <summary>
    /// Last draft read or saved; it is the base that new prompt hints are merged into, so saving
    /// hints can keep an existing result.
    /// </summary>
    private StoredAiMetadataDraft? _loadedAiDraft;
    private MetadataDisplaySettings _displaySettings = MetadataDisplayFilter.CreateDefaultSettings();
    /// <summary>
    /// Multi-selection sections already loaded, and sections currently loading; both sets are
    /// cleared by ResetLazyMultiSelectionState on every new selection.
    /// </summary>
    private readonly HashSet<string> _lazyLoadedMultiSelectionSections = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _lazyLoadingMultiSelectionSections = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-selection sections already loaded for the current file; a key here makes
    /// EnsureCurrentSingleSelectionSectionLoadedAsync skip reloading that tab.
    /// </summary>
    private readonly HashSet<string> _loadedSingleSelectionSections = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced on each LoadFilesAsync call after the previous source is cancelled, so an older
    /// load sees cancellation and stops writing into the collections.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// Editable field rows per group; each item's PropertyChanged is hooked to
    /// FieldItem_PropertyChanged, and the matching DisplayItems lists are rebuilt from these.
    /// </summary>
    public ObservableCollection<MetadataFieldItem> FileFields { get; } = new();
    public ObservableCollection<MetadataFieldItem> ExifFields { get; } = new();
    public ObservableCollection<MetadataFieldItem> IptcFields { get; } = new();
    public ObservableCollection<MetadataDisplayItem> FileDisplayItems { get; } = new();
    public ObservableCollection<MetadataDisplayItem> ExifDisplayItems { get; } = new();
    public ObservableCollection<MetadataDisplayItem> IptcDisplayItems { get; } = new();

    /// <summary>
    /// Prompt-hint rows feeding the AI Metadata tab. Stable keys let the Apply button read the
    /// current values regardless of the row collection's enumeration order.
    /// </summary>
    public ObservableCollection<AiMetadataRow> AiHintFields { get; } = new();

    /// <summary>Read-only preview of the stored AI result ("grouped by section" view).</summary>
    public ObservableCollection<AiMetadataRow> AiResultFields { get; } = new();

    /// <summary>
    /// Makes the control its own DataContext so the XAML binds directly to these properties, and
    /// refreshes localized defaults whenever the language changes.
    /// </summary>
    public MetadataDockPanel()
    {
        InitializeComponent();
        DataContext = this;
        Localizer.Instance.LanguageChanged += (_, _) => ReapplyLocalizedDefaults();
    }

    // If nothing is loaded into the panel, the three English fallback strings wired as inline
    // XAML defaults / view-model ctor defaults stay visible after a language switch — refresh
    // them when they're still showing at their original value.
    private void ReapplyLocalizedDefaults()
    {
        // Field rows refresh their own localized text even when a file is loaded.
        foreach (var field in FileFields)
        {
            field.RefreshLocalizedText();
        }

        // With a selection loaded, the name and status show real file data, which must not be
        // overwritten with defaults.
        if (_currentFilePaths.Count != 0)
        {
            return;
        }

        FileName = Localizer.Tr("MetadataDockPanel_Default_FileName");
        StatusMessage = Localizer.Tr("MetadataDockPanel_Default_StatusMessage");
        AiStatusMessage = Localizer.Tr("MetadataDockPanel_Default_AiStatusMessage_Av");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<IReadOnlyList<string>>? ReleaseStateChanged;
    public event EventHandler<IReadOnlyList<string>>? StockStateChanged;
    public event EventHandler? GenerateAiMetadataRequested;
    public event EventHandler<MetadataDraftStateChangedEventArgs>? MetadataDraftStateChanged;

    public IReadOnlyList<string> CurrentFilePaths => _currentFilePaths;
    public string FileName { get => _fileName; private set => SetField(ref _fileName, value); }
    public string FilePath { get => _filePath; private set => SetField(ref _filePath, value); }
    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    /// <summary>
    /// CanApplyMetadataChanges and ShouldBlockSelectionSync depend on this flag, so their change
    /// notifications are raised only when the value actually changes.
    /// </summary>
    public bool HasPendingChanges
    {
        get => _hasPendingChanges;
        private set
        {
            if (SetField(ref _hasPendingChanges, value))
            {
                OnPropertyChanged(nameof(CanApplyMetadataChanges));
                OnPropertyChanged(nameof(ShouldBlockSelectionSync));
            }
        }
    }

    public bool ShouldBlockSelectionSync => HasPendingMetadataFieldChanges();
    public bool IsRefreshing { get => _isRefreshing; private set => SetField(ref _isRefreshing, value); }
    public bool IsMetadataOperationInProgress
    {
        get => _isMetadataOperationInProgress;
        private set
        {
            if (SetField(ref _isMetadataOperationInProgress, value))
            {
                OnPropertyChanged(nameof(CanApplyMetadataChanges));
            }
        }
    }

    public bool IsMetadataFieldTabSelected
    {
        get => _isMetadataFieldTabSelected;
        private set
        {
            if (SetField(ref _isMetadataFieldTabSelected, value))
            {
                OnPropertyChanged(nameof(ShowMetadataFieldToolbar));
            }
        }
    }

    public bool HasAiPendingChanges { get => _hasAiPendingChanges; private set => SetField(ref _hasAiPendingChanges, value); }

    public bool HasAiResult
    {
        get => _hasAiResult;
        private set
        {
            if (SetField(ref _hasAiResult, value))
            {
                OnPropertyChanged(nameof(CanApplyAiToIptc));
            }
        }
    }

    /// <summary>
    /// AI results can be applied to IPTC only for exactly one selected file.
    /// </summary>
    public bool CanApplyAiToIptc => _hasAiResult && _currentFilePaths.Count == 1;
    public string AiStatusMessage { get => _aiStatusMessage; private set => SetField(ref _aiStatusMessage, value); }
    /// <summary>
    /// Several selected files turn on lazy mode: EXIF/IPTC placeholders stay visible until the
    /// "Fields" lazy section loads. For example, with three files and nothing loaded, both
    /// placeholders show, the field toolbar is hidden, and CanLoadDetailedMetadataTabs is true
    /// unless a load is already in progress.
    /// </summary>
    public bool IsMultiSelectionLazyMode => _currentFilePaths.Count > 1;
    public bool ShowMetadataFieldToolbar => IsMetadataFieldTabSelected && (!IsMultiSelectionLazyMode || AreDetailedMetadataTabsLoaded);
    public bool ShowExifLazyPlaceholder => IsMultiSelectionLazyMode && !AreDetailedMetadataTabsLoaded;
    public bool ShowExifTabContent => !ShowExifLazyPlaceholder;
    public bool ShowIptcLazyPlaceholder => IsMultiSelectionLazyMode && !AreDetailedMetadataTabsLoaded;
    public bool ShowIptcTabContent => !ShowIptcLazyPlaceholder;
    public bool CanLoadDetailedMetadataTabs => ShowExifLazyPlaceholder && !IsDetailedMetadataTabsLoading;
    public bool IsDetailedMetadataTabsLoading => _lazyLoadingMultiSelectionSections.Contains(LazySectionFields);
    /// <summary>
    /// In single-selection mode this is always true, so placeholders never show for one file.
    /// </summary>
    private bool AreDetailedMetadataTabsLoaded
        => !IsMultiSelectionLazyMode || _lazyLoadedMultiSelectionSections.Contains(LazySectionFields);
    public bool CanApplyMetadataChanges => HasPendingChanges && !IsMetadataOperationInProgress;
    public string MetadataOperationStatusMessage { get => _metadataOperationStatusMessage; private set => SetField(ref _metadataOperationStatusMessage, value); }
    /// <summary>
    /// The maximum is kept at least 1 so the progress bar never has a zero range. With total 5 and
    /// completed 7, the value is 5 and the text reads "5 / 5"; with total 0, the value is 0 and the
    /// text is empty.
    /// </summary>
    public int MetadataOperationProgressMaximum => Math.Max(1, _metadataOperationTotalUnits);
    public int MetadataOperationProgressValue => _metadataOperationTotalUnits > 0 ? Math.Clamp(_metadataOperationCompletedUnits, 0, _metadataOperationTotalUnits) : 0;
    public string MetadataOperationProgressText => _metadataOperationTotalUnits > 0
        ? $"{Math.Clamp(_metadataOperationCompletedUnits, 0, _metadataOperationTotalUnits)} / {_metadataOperationTotalUnits}"
        : string.Empty;

    /// <summary>
    /// Stores the services and subscribes to catalog indexing and, if a queue is given, to AI
    /// commit events, then starts loading display settings without awaiting them; the file metadata
    /// service must be set here before any load does work.
    /// </summary>
    public void Initialize(IFileMetadataService fileMetadataService, ICatalogService catalogService, INavigationStateService navigationStateService, IAttributionQueueService? attributionQueueService = null, IOperationGate? operationGate = null, ISidecarConflictService? sidecarConflicts = null)
    {
        _fileMetadataService = fileMetadataService;
        _catalogService = catalogService;
        _navigationStateService = navigationStateService;
        _operationGate = operationGate;
        _sidecarConflicts = sidecarConflicts;
        _catalogService.FileIndexed += CatalogService_FileIndexed;
        _attributionQueueService = attributionQueueService;
        if (_attributionQueueService is not null)
        {
            _attributionQueueService.ItemCommitted += AttributionQueue_ItemCommitted;
        }
        _ = LoadMetadataDisplaySettingsAsync();
    }

    /// <summary>
    /// Reacts only to commits that stored an AI draft or error for the file the AI tab is showing
    /// (compared case-insensitively). The reload is posted to the UI thread because it rebuilds
    /// bound collections.
    /// </summary>
    private void AttributionQueue_ItemCommitted(object? sender, AttributionItemCommittedEventArgs e)
    {
        if (!e.HasStoredAiDraft && !e.HasStoredAiError)
        {
            return;
        }
        var path = _aiDraftPath;
        if (string.IsNullOrWhiteSpace(path)
            || !string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        Dispatcher.UIThread.Post(() => _ = ReloadAiDraftAsync(path));
    }

    /// <summary>
    /// The selection may have changed between the post and this run, so the reload happens only if
    /// the same single file is still selected.
    /// </summary>
    private async Task ReloadAiDraftAsync(string path)
    {
        if (_currentFilePaths.Count != 1
            || !string.Equals(_currentFilePaths[0], path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Drop the "already loaded" mark so LoadAiTabAsync repopulates instead of
            // requiring a deselect/reselect of the tab.
            _loadedSingleSelectionSections.Remove(SingleSectionAi);
            // Not tied to the load token source, so a later selection change does not cancel this
            // reload midway; the loaded mark is restored afterwards.
            await LoadAiTabAsync(path, CancellationToken.None);
            _loadedSingleSelectionSections.Add(SingleSectionAi);
        }
        catch (Exception ex)
        {
            // A failed reload is only logged; the AI tab keeps whatever it showed before.
            Serilog.Log.Warning(ex, "Failed to reload AI draft after generation. Path={Path}", path);
        }
    }

    public Task LoadFileAsync(string filePath, CancellationToken ct = default)
        => LoadFilesAsync(new[] { filePath }, ct);

    public async Task LoadFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        if (_fileMetadataService is null)
        {
            return;
        }
        // Cancels the previous load and links the new source to the caller's token, so either one
        // stops this load.
        _loadCts?.Cancel();
        _loadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var localCt = _loadCts.Token;

        // Drops blank or missing paths and case-insensitive duplicates; for example, "a.jpg",
        // "A.JPG" and "" become a single path, which takes the single-selection branch.
        var validPaths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // No usable path: resets everything to the empty defaults, as ShowSelectionMessage does,
        // but with localized default texts.
        if (validPaths.Count == 0)
        {
            _currentFilePaths = Array.Empty<string>();
            ResetLazyMultiSelectionState();
            _loadedSingleSelectionSections.Clear();
            OnPropertyChanged(nameof(CurrentFilePaths));
            OnPropertyChanged(nameof(CanLocatePlaceHint));
            FileName = Localizer.Tr("MetadataDockPanel_Default_FileName");
            FilePath = string.Empty;
            StatusMessage = Localizer.Tr("MetadataDockPanel_Default_StatusMessage");
            HasPendingChanges = false;
            IsRefreshing = false;
            ClearFieldCollections();
            ReleasePanel?.ClearSelection();
            StocksPanel?.ClearSelection();
            NotifyLazyStateChanged();
            return;
        }

        _currentFilePaths = validPaths;
        OnPropertyChanged(nameof(CurrentFilePaths));
        OnPropertyChanged(nameof(CanLocatePlaceHint));
        // ResolveDisplayName turns the valid paths into the header text; FilePath is left empty
        // for every selection size.
        FileName = ResolveDisplayName(validPaths);
        FilePath = string.Empty;
        StatusMessage = validPaths.Count == 1
            ? Localizer.Tr("MetadataDockPanel_Status_LoadingBuiltInMetadata")
            : Localizer.TrFormat("MetadataDockPanel_Status_LoadingSelectionSummaryFormat", validPaths.Count);
        HasPendingChanges = false;
        // Stays true until the finally block, unless a newer load cancelled this one.
        IsRefreshing = true;

        // Clears section tracking so every tab reloads its data for the new selection instead of
        // showing the previous file's data.
        ResetLazyMultiSelectionState();
        _loadedSingleSelectionSections.Clear();
        NotifyLazyStateChanged();

        try
        {
            if (validPaths.Count == 1)
            {
                // Single file: clears all display lists, then force-loads only the section behind
                // the currently selected tab, passing its Tag.
                RebuildDisplayItems(FileDisplayItems, Array.Empty<MetadataDisplayItem>());
                RebuildDisplayItems(ExifDisplayItems, Array.Empty<MetadataDisplayItem>());
                RebuildDisplayItems(IptcDisplayItems, Array.Empty<MetadataDisplayItem>());
                await EnsureCurrentSingleSelectionSectionLoadedAsync(true, localCt, (MetadataTabControl?.SelectedItem as TabItem)?.Tag as string);
            }
            else
            {
                // Several files: only the cheap summary is built; EXIF/IPTC wait for an explicit
                // lazy load.
                await LoadMultiSelectionSummaryAsync(localCt);
            }

            // Records the first path without awaiting it; a failure there does not affect this
            // load.
            _ = _navigationStateService?.UpdateLastSelectedPathAsync(validPaths[0], localCt);

            // Release and stock panels load concurrently; a missing panel counts as an already
            // completed task.
            var releasePanelTask = ReleasePanel?.LoadFilesAsync(validPaths, localCt) ?? Task.CompletedTask;
            var stockPanelTask = StocksPanel?.LoadFilesAsync(validPaths, localCt) ?? Task.CompletedTask;

            // When the release or stocks tab is the visible tab for one file, its single-selection
            // view is loaded now rather than on the next tab switch.
            if (validPaths.Count == 1 && IsCurrentSingleSelectionSectionSelected(SingleSectionReleases))
            {
                LoadReleaseTabForSingleSelection();
            }

            if (validPaths.Count == 1 && IsCurrentSingleSelectionSectionSelected(SingleSectionStocks))
            {
                LoadStockTabForSingleSelection();
            }

            await Task.WhenAll(releasePanelTask, stockPanelTask);

            // A superseded load must not overwrite the status of the newer one, so the final
            // summary is skipped after cancellation.
            if (!localCt.IsCancellationRequested)
            {
                StatusMessage = validPaths.Count == 1
                    ? Localizer.TrFormat("MetadataDockPanel_Status_FieldSummary_Format", FileFields.Count, ExifFields.Count, IptcFields.Count)
                    : Localizer.TrFormat("MetadataDockPanel_Status_ReleaseStatesLoadedFormat", validPaths.Count);
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation for superseded loads.
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to open metadata panel ExifTool process. Path={CurrentFilePath}", validPaths.FirstOrDefault() ?? FilePath);
            StatusMessage = $"Failed to open ExifTool. {DescribeLoadException(ex)}";
            NotifyLazyStateChanged();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to refresh metadata panel. Path={CurrentFilePath}", validPaths.FirstOrDefault() ?? FilePath);
            StatusMessage = $"Failed to read metadata. {DescribeLoadException(ex)}";
        }
        finally
        {
            // IsRefreshing is cleared only when the token source now held by the field has not
            // been cancelled.
            if (!_loadCts.IsCancellationRequested)
            {
                IsRefreshing = false;
            }
        }
    }

    /// <summary>
    /// Cancels any in-flight load and shows a plain title and message in place of metadata,
    /// resetting selection, fields and panels in the same way as an empty selection.
    /// </summary>
    public void ShowSelectionMessage(string title, string message)
    {
        _loadCts?.Cancel();
        _currentFilePaths = Array.Empty<string>();
        ResetLazyMultiSelectionState();
        _loadedSingleSelectionSections.Clear();
        OnPropertyChanged(nameof(CurrentFilePaths));
        OnPropertyChanged(nameof(CanLocatePlaceHint));
        FileName = title;
        FilePath = string.Empty;
        StatusMessage = message;
        HasPendingChanges = false;
        IsRefreshing = false;
        ClearFieldCollections();
        ReleasePanel?.ClearSelection();
        StocksPanel?.ClearSelection();
        NotifyLazyStateChanged();
    }

    /// <summary>
    /// Copies the paths before moving to the thread pool, so the background work does not read the
    /// field while a new selection reassigns it.
    /// </summary>
    private async Task LoadMultiSelectionSummaryAsync(CancellationToken ct)
    {
        HasPendingChanges = false;
        var paths = _currentFilePaths.ToList();

        var summaryItems = await Task.Run(() => BuildMultiSelectionSummaryItems(paths, ct), ct);
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Only the File list shows the summary; EXIF/IPTC are cleared because lazy mode shows
        // placeholders there.
        RebuildDisplayItems(FileDisplayItems, summaryItems.Select(MetadataDisplayItem.ForField));
        RebuildDisplayItems(ExifDisplayItems, Array.Empty<MetadataDisplayItem>());
        RebuildDisplayItems(IptcDisplayItems, Array.Empty<MetadataDisplayItem>());
        NotifyLazyStateChanged();
    }

    /// <summary>
    /// Sums the lengths of the files that still exist, skipping any that throw, and returns two
    /// read-only rows: the file count in invariant culture and the total size. For example, two
    /// files of 1,000 and 500 bytes give "2" and FormatFileSize(1500).
    /// </summary>
    private static List<MetadataFieldItem> BuildMultiSelectionSummaryItems(IReadOnlyList<string> paths, CancellationToken ct)
    {
        long totalBytes = 0;
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    totalBytes += fileInfo.Length;
                }
            }
            catch
            {
                // Ignore inaccessible paths in the quick summary.
            }
        }

        return new List<MetadataFieldItem>
        {
            new(new FileMetadataField
            {
                Section = "File",
                GroupName = string.Empty,
                TagKey = "SelectionCount",
                DisplayName = "Selected files",
                Value = paths.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ValueTypeName = "String",
                IsEditable = false
            }),
            new(new FileMetadataField
            {
                Section = "File",
                GroupName = string.Empty,
                TagKey = "SelectionTotalSize",
                DisplayName = "Total size",
                Value = FormatFileSize(totalBytes),
                ValueTypeName = "String",
                IsEditable = false
            })
        };
    }

    /// <summary>
    /// Fetches a document for every file concurrently, aggregates them on the thread pool, and
    /// applies only EXIF/IPTC, so the multi-selection summary in the File list stays in place.
    /// Results are dropped if the token is cancelled after either await.
    /// </summary>
    private async Task LoadDetailedMetadataTabsAsync(IReadOnlyList<string> snapshot, CancellationToken ct)
    {
        if (_fileMetadataService is null)
        {
            return;
        }

        // Prefer the catalog: re-indexed files already hold per-file metadata rows, so
        // this avoids re-spawning ExifTool across every selected file.
        var documents = _catalogService is not null
            ? await Task.WhenAll(snapshot.Select(path => _catalogService.GetFileMetadataAsync(path, ct)))
            : await Task.WhenAll(snapshot.Select(path => _fileMetadataService.LoadAsync(path, ct)));
        if (ct.IsCancellationRequested)
        {
            return;
        }
        var document = await Task.Run(() => MetadataAggregationHelper.Aggregate(snapshot, documents), ct);
        if (ct.IsCancellationRequested)
        {
            return;
        }
        ApplyDocumentToCollections(document, applyExif: true, applyIptc: true, applyFile: false);
        HasPendingChanges = false;
        StatusMessage = Localizer.TrFormat("MetadataDockPanel_Status_FieldSummary_Format", FileFields.Count, ExifFields.Count, IptcFields.Count);
        RefreshDisplayItems();
    }

    /// <summary>
    /// Works only for a single selection: resolves the section from the tab tag, drops its loaded
    /// mark when forcing, returns early if it is already loaded, and otherwise loads just that
    /// section. Releases and Stocks load nothing here because LoadFilesAsync feeds those panels.
    /// </summary>
    private async Task EnsureCurrentSingleSelectionSectionLoadedAsync(bool forceReload, CancellationToken ct, string? tabTag = null)
    {
        if (_currentFilePaths.Count != 1 || ct.IsCancellationRequested)
        {
            return;
        }

        var sectionKey = ResolveTabSectionKey(tabTag);
        if (string.IsNullOrWhiteSpace(sectionKey))
        {
            return;
        }

        if (forceReload)
        {
            _loadedSingleSelectionSections.Remove(sectionKey);
        }

        if (_loadedSingleSelectionSections.Contains(sectionKey))
        {
            return;
        }

        try
        {
            var path = _currentFilePaths[0];
            switch (sectionKey)
            {
                case SingleSectionFile:
                    await LoadSingleTabAsync(path, applyFile: true, applyExif: false, applyIptc: false, ct);
                    break;
                case SingleSectionExif:
                    await LoadSingleTabAsync(path, applyFile: false, applyExif: true, applyIptc: false, ct);
                    break;
                case SingleSectionIptc:
                    await LoadSingleTabAsync(path, applyFile: false, applyExif: false, applyIptc: true, ct);
                    break;
                case SingleSectionAi:
                    await LoadAiTabAsync(path, ct);
                    break;
                case SingleSectionReleases:
                    break;
                case SingleSectionStocks:
                    break;
            }

            // The section is marked loaded only when it finished uncancelled, so a superseded load
            // is retried the next time the tab is shown; exceptions other than cancellation
            // propagate to the caller.
            if (!ct.IsCancellationRequested)
            {
                _loadedSingleSelectionSections.Add(sectionKey);
            }
        }
        catch (OperationCanceledException)
        {
            // ignore cancellation for superseded loads
        }
    }

    // Load one metadata group into the FileFields/ExifFields/IptcFields collections. Avoids
    // the multi-second exiftool spawn when only a single tab is inspected. Catalog-backed
    // scoped fetch is preferred; ExifTool fallback covers the case without a catalog.
    private async Task LoadSingleTabAsync(string path, bool applyFile, bool applyExif, bool applyIptc, CancellationToken ct)
    {
        if (_fileMetadataService is null)
        {
            return;
        }
        // Builds the section mask from the flags; for example, applyExif alone gives a mask of
        // just Exif for the scoped catalog query.
        var sections = FileMetadataSections.None;
        if (applyFile)
        {
            sections |= FileMetadataSections.File;
        }
        if (applyExif)
        {
            sections |= FileMetadataSections.Exif;
        }
        if (applyIptc)
        {
            sections |= FileMetadataSections.Iptc;
        }

        FileMetadataDocument document;
        if (_catalogService is not null)
        {
            document = await _catalogService.GetFileMetadataAsync(path, sections, ct);
        }
        else
        {
            // Without a catalog the whole document is loaded, but only the requested collections
            // are replaced below.
            document = await _fileMetadataService.LoadAsync(path, ct);
        }
        if (ct.IsCancellationRequested)
        {
            return;
        }
        // Only the requested groups are rebuilt, so groups loaded earlier by other tabs keep their
        // rows.
        ApplyDocumentToCollections(document, applyExif, applyIptc, applyFile);
        HasPendingChanges = false;
        StatusMessage = Localizer.TrFormat("MetadataDockPanel_Status_FieldSummary_Format", FileFields.Count, ExifFields.Count, IptcFields.Count);
        RefreshDisplayItems();

        // catalog values can lag the file on disk (changed outside the app, or shared-IPTC
        // companions rejected at save time) — overlay any saved-but-unwritten draft from the edit cache.
        if (applyExif || applyIptc)
        {
            // An edit-cache draft can hold only EXIF/IPTC values, so the overlay is skipped for
            // the File tab.
            await OverlayMetadataEditDraftAsync(path, applyExif, applyIptc, ct);
        }
    }

    // Loads the stored AI metadata draft and fills the AI Metadata tab: the three prompt
    // hints (editable, reused on regeneration) and the generated result grouped in title /
    // descriptions / keywords sections. Empty state when nothing has been generated yet.
    private async Task LoadAiTabAsync(string path, CancellationToken ct)
    {
        // The path is set before any await so commit events and hint saves target this file even
        // if the draft read fails.
        _aiDraftPath = path;
        _loadedAiDraft = null;

        if (_catalogService is null || string.IsNullOrWhiteSpace(path))
        {
            PopulateAiFields(null);
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_Unavailable");
            return;
        }

        StoredAiMetadataDraft? draft;
        try
        {
            draft = await _catalogService.GetAiMetadataDraftAsync(path, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller treats the load as superseded and does not
            // mark the AI section as loaded.
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to load stored AI metadata draft. Path={Path}", path);
            PopulateAiFields(null);
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_LoadFailed");
            return;
        }

        if (ct.IsCancellationRequested)
        {
            return;
        }

        _loadedAiDraft = draft;
        PopulateAiFields(draft);
        // Order matters: a stored error wins over a result. A null draft, or one with neither an
        // error nor values, falls through to the empty-state text.
        AiStatusMessage = draft switch
        {
            { HasError: true } d => $"Last AI run failed: {d.ErrorMessage?.Trim()}. Adjust the hints and Generate with AI.",
            { Result.HasAnyValues: true } d => $"Generated {d.GeneratedAtUtc.ToLocalTime():g} — the result below feeds the IPTC tab.",
            _ => "No AI metadata yet. Add prompt hints for this image, then Generate with AI."
        };
    }

    /// <summary>
    /// Rebuilds the three hint rows and the six result rows from the draft, or empty rows for null,
    /// then clears the pending-edit flag because the rows now match the stored draft.
    /// </summary>
    private void PopulateAiFields(StoredAiMetadataDraft? draft)
    {
        _isPopulatingAi = true;
        try
        {
            // Handlers are detached from the old rows before clearing so the discarded rows stop
            // raising pending-edit changes.
            ClearAiHintFields();
            var prompt = draft?.Prompt;
            AddAiHintField("PlaceHint", "Place hint", prompt?.PlaceHint);
            AddAiHintField("ObjectHint", "Object / subject hint", prompt?.ObjectHint);
            AddAiHintField("PromptHint", "Extra prompt hint", prompt?.PromptHint, multiline: true);

            AiResultFields.Clear();
            var result = draft?.Result;
            AddResultRow("Title", result?.Title);
            AddResultRow("Headline", result?.Headline);
            AddResultRow("Description", result?.Description);
            AddResultRow("Primary category", result?.PrimaryCategoryText);
            AddResultRow("Supplemental categories", result?.SupplementalCategoriesText);
            AddResultRow("Keywords", result?.KeywordsText);
            // The result counts only when it exists and has at least one value; this also drives
            // CanApplyAiToIptc.
            HasAiResult = result is not null && result.HasAnyValues;
        }
        finally
        {
            _isPopulatingAi = false;
        }

        HasAiPendingChanges = false;
    }

    private void AddAiHintField(string key, string label, string? value, bool multiline = false)
    {
        var row = new AiMetadataRow(key, label, value, multiline);
        row.PropertyChanged += AiRow_PropertyChanged;
        AiHintFields.Add(row);
    }

    private void AddResultRow(string label, string? value)
    {
        // Blank values are shown as a dash; the label doubles as the row key.
        AiResultFields.Add(new AiMetadataRow(label, label, string.IsNullOrWhiteSpace(value) ? "—" : value!));
    }

    private void ClearAiHintFields()
    {
        foreach (var row in AiHintFields)
        {
            row.PropertyChanged -= AiRow_PropertyChanged;
        }

        AiHintFields.Clear();
    }

    private void AiRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_isPopulatingAi)
        {
            HasAiPendingChanges = true;
        }
    }

    /// <summary>
    /// Finds a row by its stable key; returns null when no row has that key.
    /// </summary>
    private string? GetAiHintValue(string key)
        => AiHintFields.FirstOrDefault(row => row.Key == key)?.Value;

    /// <summary>
    /// An async void event handler; SaveAiHintsAsync catches save failures itself, so they are not
    /// thrown into the UI event loop.
    /// </summary>
    private async void ApplyAiButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        => await SaveAiHintsAsync();

    private async Task SaveAiHintsAsync()
    {
        var path = _aiDraftPath;
        if (_catalogService is null || string.IsNullOrWhiteSpace(path))
        {
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_CannotSaveHints");
            return;
        }

        // Merges the edited hints into the last loaded draft; the result can be null, which the
        // status message reports as cleared hints.
        var updated = AiPromptDraftHelper.WithPromptHints(
            _loadedAiDraft,
            GetAiHintValue("PlaceHint"),
            GetAiHintValue("ObjectHint"),
            GetAiHintValue("PromptHint"));

        try
        {
            // Not cancellable, so a selection change during the save does not abandon the write.
            await _catalogService.SaveAiMetadataDraftAsync(path, updated, CancellationToken.None);
            _loadedAiDraft = updated;
            // Repopulating from the saved draft resets HasAiPendingChanges to false.
            PopulateAiFields(updated);
            AiStatusMessage = updated is null ? "Prompt hints cleared." : $"Prompt hints saved {DateTime.Now:g}.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to save AI prompt hints. Path={Path}", path);
            AiStatusMessage = Localizer.TrFormat("MetadataDockPanel_Ai_SaveHintsFailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Each requested group is rebuilt the same way: detach handlers from the old items, clear the
    /// list, then wrap each field and hook FieldItem_PropertyChanged. Groups not requested stay
    /// untouched.
    /// </summary>
    private void ApplyDocumentToCollections(FileMetadataDocument doc, bool applyExif, bool applyIptc, bool applyFile)
    {
        if (applyFile)
        {
            UnsubscribeFieldHandlers(FileFields);
            FileFields.Clear();
            foreach (var field in doc.FileFields)
            {
                var fieldItem = new MetadataFieldItem(field);
                fieldItem.PropertyChanged += FieldItem_PropertyChanged;
                FileFields.Add(fieldItem);
            }
        }

        if (applyExif)
        {
            UnsubscribeFieldHandlers(ExifFields);
            ExifFields.Clear();
            foreach (var field in doc.ExifFields)
            {
                var exifItem = new MetadataFieldItem(field);
                exifItem.PropertyChanged += FieldItem_PropertyChanged;
                ExifFields.Add(exifItem);
            }
        }

        if (applyIptc)
        {
            UnsubscribeFieldHandlers(IptcFields);
            IptcFields.Clear();
            foreach (var field in doc.IptcFields)
            {
                var iptcItem = new MetadataFieldItem(field);
                iptcItem.PropertyChanged += FieldItem_PropertyChanged;
                IptcFields.Add(iptcItem);
            }
        }
    }

    /// <summary>
    /// Rebuilds all three display lists from the field collections; File rows are flat, while EXIF
    /// and IPTC rows are grouped.
    /// </summary>
    private void RefreshDisplayItems()
    {
        BuildGroupedDisplayItems(FileDisplayItems, FileFields, withGroups: false);
        BuildGroupedDisplayItems(ExifDisplayItems, ExifFields, withGroups: true);
        BuildGroupedDisplayItems(IptcDisplayItems, IptcFields, withGroups: true);
    }
}

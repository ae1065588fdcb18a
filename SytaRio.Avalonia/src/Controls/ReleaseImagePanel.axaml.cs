/*
 * Shows and edits the release state of the selected image files, with the control acting as its
 * own binding source. The constructor resolves two services and seeds the override choices.
 * LoadFilesAsync fetches the library lists and a per-file state in parallel, then hands a single
 * state to ApplySingleState or several to ApplyAggregateState. Every load cancels the previous one
 * through the shared _loadCts, so an older load cannot clear the busy flag of a newer one. While
 * _isPopulatingState is set, programmatic writes to the override option and notes skip
 * UpdatePendingChangesState; the original values are recorded separately for later comparison.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using SytaRio.App.Avalonia;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Controls;

public partial class ReleaseImagePanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Both services may be null when App.Services is null or lacks a registration, in which case
    /// LoadFilesAsync does nothing.
    /// </summary>
    private readonly IReleaseLibraryService? _releaseLibraryService;
    private readonly IImageReleaseService? _imageReleaseService;

    /// <summary>
    /// Owned by the most recent LoadFilesAsync call and replaced, cancelled and disposed by the
    /// next one.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private IReadOnlyList<string> _currentFilePaths = Array.Empty<string>();
    /// <summary>
    /// Subset of the loaded paths whose state reports an indexed catalog entry; it can be smaller
    /// than _currentFilePaths.
    /// </summary>
    private IReadOnlyList<string> _editableFilePaths = Array.Empty<string>();
    /// <summary>
    /// Guard flag set around programmatic assignments so that SelectedOverrideOption and
    /// OverrideNotes do not call UpdatePendingChangesState.
    /// </summary>
    private bool _isPopulatingState;
    private bool _hasActiveSelection;
    private bool _canEdit;
    private bool _isBusy;
    private bool _hasPendingChanges;
    /// <summary>
    /// Baseline override values captured after each populate; they are compared against the current
    /// selection to judge pending changes.
    /// </summary>
    private string _originalOverrideCode = "inherit";
    private string _originalOverrideNotes = string.Empty;
    private string _statusText = string.Empty;
    private string _summaryText = Localizer.Tr("ReleaseImagePanel_Av_SelectSingle");
    private string _infoText = string.Empty;
    private IBrush _statusBrush = PendingBrush;
    private string _validationProfileName = string.Empty;
    private string _commercialReadinessText = string.Empty;
    private IBrush _commercialReadinessBrush = ErrorBrush;
    private string _busyText = string.Empty;
    private ReleaseDocumentRecord? _selectedReleaseDocumentToAttach;
    private ImageAssignedReleaseView? _selectedAssignedReleaseDocument;
    private OverrideOption _selectedOverrideOption = null!;
    private string _overrideNotes = string.Empty;
    private ReleasePersonRecord? _selectedPersonToAttach;
    private ImageReleasePersonLinkView? _selectedLinkedPerson;
    private PropertySubjectRecord? _selectedPropertySubjectToAttach;
    private ImageReleasePropertyLinkView? _selectedLinkedPropertySubject;

    public ObservableCollection<ReleaseDocumentRecord> AvailableReleaseDocuments { get; } = [];
    public ObservableCollection<ImageAssignedReleaseView> AssignedReleaseDocuments { get; } = [];
    public ObservableCollection<ValidationReasonItem> ValidationReasons { get; } = [];
    public ObservableCollection<OverrideOption> OverrideOptions { get; } = [];
    public ObservableCollection<ReleasePersonRecord> AvailablePeople { get; } = [];
    public ObservableCollection<ImageReleasePersonLinkView> LinkedPeople { get; } = [];
    public ObservableCollection<PropertySubjectRecord> AvailablePropertySubjects { get; } = [];
    public ObservableCollection<ImageReleasePropertyLinkView> LinkedPropertySubjects { get; } = [];

    public ReleaseImagePanel()
    {
        InitializeComponent();
        // XAML bindings resolve against this control's own properties and collections.
        DataContext = this;

        IServiceProvider? sp = App.Services;
        _releaseLibraryService = sp?.GetService<IReleaseLibraryService>();
        _imageReleaseService = sp?.GetService<IImageReleaseService>();

        // Order matters: ApplySingleState falls back to the first entry, so "inherit" must stay
        // first.
        OverrideOptions.Add(new OverrideOption { Code = "inherit", DisplayName = "Inherit (automatic)" });
        OverrideOptions.Add(new OverrideOption { Code = "no_release_needed", DisplayName = "No release needed" });
        OverrideOptions.Add(new OverrideOption { Code = "editorial_only", DisplayName = "Editorial only" });
        OverrideOptions.Add(new OverrideOption { Code = "review_needed", DisplayName = "Review needed" });
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public string SummaryText { get => _summaryText; private set => SetField(ref _summaryText, value); }
    /// <summary>
    /// HasInfoText is computed, so it is raised only when InfoText actually changes; the same
    /// pattern is used for HasValidationProfile, ShowSelectionMessage and the CanSave/CanRestore
    /// flags.
    /// </summary>
    public string InfoText { get => _infoText; private set { if (SetField(ref _infoText, value)) OnPropertyChanged(nameof(HasInfoText)); } }
    public bool HasInfoText => !string.IsNullOrWhiteSpace(InfoText);
    public IBrush StatusBrush { get => _statusBrush; private set => SetField(ref _statusBrush, value); }
    public string ValidationProfileName { get => _validationProfileName; private set { if (SetField(ref _validationProfileName, value)) OnPropertyChanged(nameof(HasValidationProfile)); } }
    public bool HasValidationProfile => !string.IsNullOrWhiteSpace(ValidationProfileName);
    public string CommercialReadinessText { get => _commercialReadinessText; private set => SetField(ref _commercialReadinessText, value); }
    public IBrush CommercialReadinessBrush { get => _commercialReadinessBrush; private set => SetField(ref _commercialReadinessBrush, value); }
    public bool HasActiveSelection { get => _hasActiveSelection; private set { if (SetField(ref _hasActiveSelection, value)) OnPropertyChanged(nameof(ShowSelectionMessage)); } }
    public bool ShowSelectionMessage => !HasActiveSelection;
    public bool CanEdit { get => _canEdit; private set { if (SetField(ref _canEdit, value)) OnPropertyChanged(nameof(CanSaveOverrideChanges)); } }
    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public string BusyText { get => _busyText; private set => SetField(ref _busyText, value); }
    /// <summary>
    /// Not raised automatically when ValidationReasons changes, so ClearSelection and
    /// ApplySingleState raise it explicitly after refilling.
    /// </summary>
    public bool HasValidationReasons => ValidationReasons.Count > 0;
    public bool HasPendingChanges
    {
        get => _hasPendingChanges;
        private set { if (SetField(ref _hasPendingChanges, value)) { OnPropertyChanged(nameof(CanSaveOverrideChanges)); OnPropertyChanged(nameof(CanRestoreOverrideChanges)); } }
    }
    public bool CanSaveOverrideChanges => CanEdit && HasPendingChanges;
    public bool CanRestoreOverrideChanges => HasPendingChanges;

    public ReleaseDocumentRecord? SelectedReleaseDocumentToAttach { get => _selectedReleaseDocumentToAttach; set => SetField(ref _selectedReleaseDocumentToAttach, value); }
    public ImageAssignedReleaseView? SelectedAssignedReleaseDocument { get => _selectedAssignedReleaseDocument; set => SetField(ref _selectedAssignedReleaseDocument, value); }
    public ReleasePersonRecord? SelectedPersonToAttach { get => _selectedPersonToAttach; set => SetField(ref _selectedPersonToAttach, value); }
    public ImageReleasePersonLinkView? SelectedLinkedPerson { get => _selectedLinkedPerson; set => SetField(ref _selectedLinkedPerson, value); }
    public PropertySubjectRecord? SelectedPropertySubjectToAttach { get => _selectedPropertySubjectToAttach; set => SetField(ref _selectedPropertySubjectToAttach, value); }
    public ImageReleasePropertyLinkView? SelectedLinkedPropertySubject { get => _selectedLinkedPropertySubject; set => SetField(ref _selectedLinkedPropertySubject, value); }
    public OverrideOption SelectedOverrideOption
    {
        get => _selectedOverrideOption;
        // SetField returns true only on a real change, so reassigning the same option neither
        // notifies nor recalculates pending state.
        set { if (SetField(ref _selectedOverrideOption, value) && !_isPopulatingState) UpdatePendingChangesState(); }
    }
    public string OverrideNotes
    {
        get => _overrideNotes;
        set { if (SetField(ref _overrideNotes, value) && !_isPopulatingState) UpdatePendingChangesState(); }
    }

    public async Task LoadFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        // Without services the call returns silently, leaving the current selection and busy state
        // untouched.
        if (_releaseLibraryService is null || _imageReleaseService is null)
            return;

        // Cancelling first stops an in-flight load from applying stale results. The linked source
        // lets either the caller's token or a newer load cancel this one.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken loadCt = _loadCts.Token;

        // Blank paths are dropped and duplicates removed ignoring case, e.g. ["a.jpg", "A.JPG", "
        // "] becomes ["a.jpg"].
        IReadOnlyList<string> normalizedPaths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty selection after normalizing resets the panel; the earlier cancel has already
        // stopped any previous load.
        if (normalizedPaths.Count == 0)
        {
            ClearSelection();
            return;
        }

        _currentFilePaths = normalizedPaths;
        // The selection and busy flag are set before awaiting, so the view shows loading text
        // while the services run.
        HasActiveSelection = true;
        IsBusy = true;
        BusyText = Localizer.Tr("ReleaseImagePanel_Av_LoadingState");

        // Cancellation is swallowed without a status message. Any other failure is logged and
        // shown as a load error, and the collections keep their previous contents.
        try
        {
            // The three library lookups and one state lookup per path start together and run
            // concurrently. WhenAll waits for all of them, and the first fault surfaces through
            // the await.
            Task<IReadOnlyList<ReleaseDocumentRecord>> documentsTask = _releaseLibraryService.GetReleaseDocumentsAsync(loadCt);
            Task<IReadOnlyList<ReleasePersonRecord>> peopleTask = _releaseLibraryService.GetPeopleAsync(loadCt);
            Task<IReadOnlyList<PropertySubjectRecord>> propertyTask = _releaseLibraryService.GetPropertySubjectsAsync(loadCt);
            Task<ImageReleasePanelState[]> statesTask = Task.WhenAll(
                normalizedPaths.Select(path => _imageReleaseService.GetImageReleaseStateAsync(path, loadCt)));

            await Task.WhenAll(documentsTask, peopleTask, propertyTask, statesTask);

            // Re-checked after the await so that results arriving for a superseded or cancelled
            // load are discarded without touching the collections.
            if (loadCt.IsCancellationRequested)
                return;

            AvailableReleaseDocuments.Clear();
            foreach (ReleaseDocumentRecord document in documentsTask.Result)
                AvailableReleaseDocuments.Add(document);

            AvailablePeople.Clear();
            foreach (ReleasePersonRecord person in peopleTask.Result)
                AvailablePeople.Add(person);

            AvailablePropertySubjects.Clear();
            foreach (PropertySubjectRecord subject in propertyTask.Result)
                AvailablePropertySubjects.Add(subject);

            ImageReleasePanelState[] states = statesTask.Result;
            // Example: three states where only two have indexed entries yield two editable paths;
            // a file path that appears twice is kept once, ignoring case.
            _editableFilePaths = states
                .Where(state => state.HasIndexedCatalogEntry && !string.IsNullOrWhiteSpace(state.FilePath))
                .Select(state => state.FilePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // statesTask yields one state per normalized path, so a length of 1 means exactly one
            // file is selected.
            if (states.Length == 1)
            {
                ApplySingleState(states[0]);
                return;
            }

            ApplyAggregateState(states, normalizedPaths.Count);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load release state.");
            StatusText = Localizer.Tr("ReleaseImagePanel_Av_LoadFailed");
        }
        finally
        {
            // CancellationToken equality compares the source. If a newer load has replaced
            // _loadCts, this older call leaves IsBusy alone so the newer load still shows as busy.
            if (_loadCts is not null && _loadCts.Token == loadCt)
            {
                IsBusy = false;
                BusyText = string.Empty;
            }
        }
    }

    public void ClearSelection()
    {
        _currentFilePaths = Array.Empty<string>();
        _editableFilePaths = Array.Empty<string>();
        AssignedReleaseDocuments.Clear();
        ValidationReasons.Clear();
        LinkedPeople.Clear();
        LinkedPropertySubjects.Clear();
        SelectedAssignedReleaseDocument = null;
        SelectedLinkedPerson = null;
        SelectedLinkedPropertySubject = null;
        HasActiveSelection = false;
        CanEdit = false;
        StatusText = string.Empty;
        SummaryText = Localizer.Tr("ReleaseImagePanel_Av_SelectSingle");
        InfoText = string.Empty;
        StatusBrush = PendingBrush;
        ValidationProfileName = string.Empty;
        CommercialReadinessText = string.Empty;
        CommercialReadinessBrush = PendingBrush;
        // The guard is lifted only after both fields are written, so neither assignment triggers a
        // pending-change check; HasPendingChanges is then reset directly.
        _isPopulatingState = true;
        SelectedOverrideOption = OverrideOptions.FirstOrDefault(o => o.Code == "inherit")!;
        OverrideNotes = string.Empty;
        _isPopulatingState = false;
        _originalOverrideCode = "inherit";
        _originalOverrideNotes = string.Empty;
        HasPendingChanges = false;
        IsBusy = false;
        BusyText = string.Empty;
        OnPropertyChanged(nameof(HasValidationReasons));
    }

    private void ApplySingleState(ImageReleasePanelState state)
    {
        HasActiveSelection = true;

        LinkedPeople.Clear();
        foreach (ImageReleasePersonLinkView link in state.LinkedPeople)
            LinkedPeople.Add(link);

        LinkedPropertySubjects.Clear();
        foreach (ImageReleasePropertyLinkView prop in state.LinkedPropertySubjects)
            LinkedPropertySubjects.Add(prop);

        AssignedReleaseDocuments.Clear();
        foreach (ImageAssignedReleaseView document in state.AssignedReleaseDocuments)
            AssignedReleaseDocuments.Add(document);

        ValidationReasons.Clear();
        foreach (ValidationReasonItem item in state.ValidationReasons.Select(CreateValidationReasonItem))
            ValidationReasons.Add(item);

        SelectedAssignedReleaseDocument = null;
        // Editing is allowed only when the single file has an indexed catalog entry;
        // CanSaveOverrideChanges also requires pending changes.
        CanEdit = state.HasIndexedCatalogEntry;
        StatusText = state.StatusText;
        SummaryText = state.SummaryText;
        InfoText = state.InfoText;
        StatusBrush = ResolveStatusBrush(state.StatusCode);
        ValidationProfileName = state.ValidationProfileName;
        CommercialReadinessText = state.CommercialReadinessText;
        CommercialReadinessBrush = ResolveReadinessBrush(state.CommercialReadinessCode);

        _isPopulatingState = true;
        // Matching ignores case, and an unknown or empty mode falls back to the first option,
        // which is "inherit".
        SelectedOverrideOption = OverrideOptions.FirstOrDefault(o => string.Equals(o.Code, state.OverrideMode, StringComparison.OrdinalIgnoreCase))
            ?? OverrideOptions.FirstOrDefault()!;
        OverrideNotes = state.OverrideNotes ?? string.Empty;
        _isPopulatingState = false;
        // The baseline keeps the service's raw casing and maps a blank mode to "inherit", matching
        // the fallback chosen above.
        _originalOverrideCode = string.IsNullOrWhiteSpace(state.OverrideMode) ? "inherit" : state.OverrideMode;
        _originalOverrideNotes = state.OverrideNotes ?? string.Empty;
        HasPendingChanges = false;

        // Preselects the first document not yet assigned. Example: available D1, D2, D3 with D1
        // assigned gives D2; if all are assigned it gives D1, and an empty list gives null. People
        // and property subjects follow the same rule.
        SelectedReleaseDocumentToAttach = AvailableReleaseDocuments.FirstOrDefault(d =>
            state.AssignedReleaseDocuments.All(a => a.ReleaseDocumentId != d.ReleaseDocumentId))
            ?? AvailableReleaseDocuments.FirstOrDefault();

        SelectedPersonToAttach = AvailablePeople.FirstOrDefault(p =>
            state.LinkedPeople.All(l => l.PersonId != p.PersonId))
            ?? AvailablePeople.FirstOrDefault();

        SelectedPropertySubjectToAttach = AvailablePropertySubjects.FirstOrDefault(s =>
            state.LinkedPropertySubjects.All(l => l.PropertySubjectId != s.PropertySubjectId))
            ?? AvailablePropertySubjects.FirstOrDefault();

        SelectedLinkedPerson = null;
        SelectedLinkedPropertySubject = null;
        // Raised once after the ValidationReasons refill above so the view can show or hide the
        // reasons section.
        OnPropertyChanged(nameof(HasValidationReasons));
    }
}

/*
 * Hosts the release-document library admin UI: the window is its own binding source and exposes
 * the library's documents, people, property subjects and groups through observable collections.
 * When the window opens, all four lists load from the library service, and then the saved searches
 * load. Choosing a document resets the editable drafts, rebuilds the replacement list and starts
 * an asynchronous reload of that document's attached subjects. A version counter discards stale
 * results from that reload, and the preview bitmap is swapped and the old one disposed. The import
 * and maintenance handlers call their services, report through StatusText and reload the lists
 * with the affected document selected again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Admin window for the release-document library (import, list, tag, search, preview).
/// </summary>
public partial class ReleaseManagerWindow : Window, INotifyPropertyChanged
{
    private readonly IReleaseLibraryService _library;
    private readonly IReleaseImportService _import;
    private readonly IReleaseMaintenanceService? _maintenance;
    private readonly ILibraryService? _settings;
    private ReleaseSubjectLibraryWindow? _subjectLibraryWindow;
    private bool _isMaintenanceBusy;
    /// <summary>
    /// Incremented on every subject reload; a reload whose number no longer matches on completion
    /// drops its results.
    /// </summary>
    private int _subjectLoadVersion;
    /// <summary>
    /// Full unfiltered document list from the last successful reload; ReplacementDocuments is built
    /// from this rather than from Documents.
    /// </summary>
    private readonly List<ReleaseDocumentRecord> _allDocuments = new();
    private ReleaseDocumentKind _importReleaseKind;
    private ReleaseDocumentRecord? _selectedDocument;
    /// <summary>
    /// The window owns this bitmap: the SelectedPreviewImage setter disposes it when a different
    /// value replaces it.
    /// </summary>
    private Bitmap? _selectedPreviewImage;
    private ReleaseDocumentStatus _statusDraft = ReleaseDocumentStatus.Active;
    private ReleaseDocumentRecord? _selectedReplacementDocument;
    private ReleasePersonRecord? _selectedPersonToAttach;
    private ReleasePersonRecord? _selectedDocumentPerson;
    private PropertySubjectRecord? _selectedPropertyToAttach;
    private PropertySubjectRecord? _selectedDocumentProperty;
    private ReleaseGroupRecord? _selectedGroupToAttach;
    private ReleaseGroupRecord? _selectedDocumentGroup;
    private const string SavedSearchesSettingKey = "release_manager_saved_searches_v1";
    private bool _suppressSavedSearchApply;
    private ReleaseManagerQuickFilterOption? _selectedQuickFilter;
    private ReleaseManagerSavedSearch? _selectedSavedSearch;
    private string _statusText = string.Empty;

    public ObservableCollection<ReleaseDocumentRecord> Documents { get; } = new();
    public ObservableCollection<ReleaseDocumentRecord> ReplacementDocuments { get; } = new();
    private string _effectiveFrom = string.Empty;
    private string _effectiveTo = string.Empty;
    private string _issuerNotes = string.Empty;
    public ObservableCollection<ReleasePersonRecord> AvailablePeople { get; } = new();
    public ObservableCollection<ReleasePersonRecord> DocumentPeople { get; } = new();
    public ObservableCollection<PropertySubjectRecord> AvailablePropertySubjects { get; } = new();
    public ObservableCollection<PropertySubjectRecord> DocumentPropertySubjects { get; } = new();
    public ObservableCollection<ReleaseGroupRecord> AvailableGroups { get; } = new();
    public ObservableCollection<ReleaseGroupRecord> DocumentGroups { get; } = new();
    public ObservableCollection<ReleaseManagerQuickFilterOption> QuickFilters { get; } = new();
    public ObservableCollection<ReleaseManagerSavedSearch> SavedSearches { get; } = new();
    private string _filterText = string.Empty;

    public ReleaseManagerWindow(
        IReleaseLibraryService library,
        IReleaseImportService import,
        IReleaseMaintenanceService? maintenance = null,
        ILibraryService? settings = null)
    {
        // The option arrays are get-only and raise no change notification, so they are filled
        // before DataContext is set and the bindings see them populated.
        InitializeComponent();
        _library = library;
        _import = import;
        _maintenance = maintenance;
        _settings = settings;
        ReleaseKindOptions = Enum.GetValues<ReleaseDocumentKind>();
        DocumentStatusOptions = Enum.GetValues<ReleaseDocumentStatus>();
        DataContext = this;
        ImportReleaseKind = default;
        InitializeQuickFilters();
        // Loading waits for Opened, and the saved searches load only after the main reload has
        // finished.
        Opened += async (_, _) =>
        {
            await ReloadAllAsync();
            await LoadSavedSearchesAsync();
        };
    }


    public ReleaseDocumentKind[] ReleaseKindOptions
    {
        get;
    }

    public ReleaseDocumentStatus[] DocumentStatusOptions { get; }

    public ReleaseDocumentKind ImportReleaseKind
    {
        get => _importReleaseKind;
        set => SetField(ref _importReleaseKind, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    /// <summary>
    /// Setting SelectedDocument starts dependent work only when SetField reports a change, so
    /// assigning the same instance again does nothing.
    /// </summary>
    public ReleaseDocumentRecord? SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            if (SetField(ref _selectedDocument, value))
            {
                // Drafts are synced first so the edit fields match the new document; the subject
                // reload is not awaited and catches its own errors; the preview is read from disk
                // synchronously.
                SyncDocumentDraft();
                _ = ReloadDocumentSubjectsAsync();
                LoadSelectedPreview();
                OnPropertyChanged(nameof(HasSelectedDocument));
                OnPropertyChanged(nameof(SelectedDocumentMetaText));
            }
        }
    }

    public Bitmap? SelectedPreviewImage
    {
        get => _selectedPreviewImage;
        private set
        {
            // The old bitmap is captured before the swap and disposed only if the value actually
            // changed, so reassigning the current bitmap never disposes the image in use.
            var previous = _selectedPreviewImage;
            if (!SetField(ref _selectedPreviewImage, value))
            {
                return;
            }

            previous?.Dispose();
            OnPropertyChanged(nameof(HasSelectedPreviewImage));
            OnPropertyChanged(nameof(PreviewPlaceholderText));
            OnPropertyChanged(nameof(ShowPreviewPlaceholder));
        }
    }

    public bool HasSelectedPreviewImage => SelectedPreviewImage is not null;
    public bool ShowPreviewPlaceholder => SelectedPreviewImage is null;

    /// <summary>
    /// Yields one of three messages. With no selection it asks the user to pick a document, while a
    /// loaded image gives an empty string. Otherwise the text depends on PreviewState, so Failed
    /// reports a load failure and every other state reports no preview yet.
    /// </summary>
    public string PreviewPlaceholderText
    {
        get
        {
            if (SelectedDocument is null)
            {
                return "Select a release document to preview it.";
            }

            if (SelectedPreviewImage is not null)
            {
                return string.Empty;
            }

            return SelectedDocument.PreviewState switch
            {
                ReleasePreviewState.Failed => "Preview could not be loaded.",
                _ => "No preview available for this document yet."
            };
        }
    }

    private void LoadSelectedPreview()
    {
        // Cleared first so the previous document's bitmap is disposed even when the new selection
        // has no usable preview file.
        SelectedPreviewImage = null;
        var path = ResolvePreviewPath(SelectedDocument);
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            return;
        }

        try
        {
            SelectedPreviewImage = new Bitmap(path);
        }
        catch (Exception ex)
        {
            // A file that exists but cannot be decoded is logged, and the preview stays empty
            // instead of raising an error.
            Log.Warning(ex, "Failed to load release document preview. Path={Path}", path);
            SelectedPreviewImage = null;
        }
    }

    /// <summary>
    /// Prefers PrimaryPreviewPath and falls back to the managed file only for image MIME types.
    /// With no preview path, "image/png" returns ManagedFullPath while "application/pdf" returns
    /// null.
    /// </summary>
    private static string? ResolvePreviewPath(ReleaseDocumentRecord? document)
    {
        if (document is null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(document.PrimaryPreviewPath))
        {
            return document.PrimaryPreviewPath;
        }

        if (string.IsNullOrWhiteSpace(document.ManagedFullPath))
        {
            return null;
        }

        if (!document.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return document.ManagedFullPath;
    }

    public bool HasSelectedDocument => SelectedDocument is not null;

    public string SelectedDocumentMetaText
    {
        get
        {
            var document = SelectedDocument;
            if (document is null)
            {
                return string.Empty;
            }

            // Size uses integer division, so 1536 bytes shows as 1 KB and anything under 1024
            // bytes shows as 0 KB; the import time is converted to local time in the short "g"
            // pattern.
            return $"{document.ReleaseKind} · imported {document.ImportedUtc.ToLocalTime():g} · {document.FileSizeBytes / 1024L} KB · {document.SourceState}";
        }
    }

    public ReleaseDocumentStatus DocumentStatusDraft
    {
        get => _statusDraft;
        set
        {
            if (SetField(ref _statusDraft, value))
            {
                // IsReplacementSelectionEnabled is derived from this draft, so its binding has to
                // be notified whenever the draft changes.
                OnPropertyChanged(nameof(IsReplacementSelectionEnabled));
            }
        }
    }

    public ReleaseDocumentRecord? SelectedReplacementDocument
    {
        get => _selectedReplacementDocument;
        set => SetField(ref _selectedReplacementDocument, value);
    }

    /// <summary>
    /// The replacement picker is enabled only while the draft status is Superseded.
    /// </summary>
    public bool IsReplacementSelectionEnabled => DocumentStatusDraft == ReleaseDocumentStatus.Superseded;

    /// <summary>
    /// Candidates exclude the selected document, so a document cannot be chosen to replace itself,
    /// and they are sorted by DisplayName ignoring case. With no selection, selectedId is null and
    /// every document is listed.
    /// </summary>
    private void RefreshReplacementDocuments()
    {
        var selectedId = SelectedDocument?.ReleaseDocumentId;
        var replacementId = SelectedDocument?.ReplacedByDocumentId;

        ReplacementDocuments.Clear();
        foreach (var doc in _allDocuments
                     .Where(document => document.ReleaseDocumentId != selectedId)
                     .OrderBy(document => document.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            ReplacementDocuments.Add(doc);
        }

        // The stored replacement is reselected by id from the rebuilt list; if that document is
        // gone, the selection becomes null.
        SelectedReplacementDocument = replacementId is null
            ? null
            : ReplacementDocuments.FirstOrDefault(document => document.ReleaseDocumentId == replacementId.Value);
    }

    public string EffectiveFromDraft
    {
        get => _effectiveFrom;
        set => SetField(ref _effectiveFrom, value);
    }

    public string EffectiveToDraft
    {
        get => _effectiveTo;
        set => SetField(ref _effectiveTo, value);
    }

    public string IssuerNotesDraft
    {
        get => _issuerNotes;
        set => SetField(ref _issuerNotes, value);
    }

    public ReleasePersonRecord? SelectedPersonToAttach
    {
        get => _selectedPersonToAttach;
        set => SetField(ref _selectedPersonToAttach, value);
    }

    public ReleasePersonRecord? SelectedDocumentPerson
    {
        get => _selectedDocumentPerson;
        set => SetField(ref _selectedDocumentPerson, value);
    }

    public PropertySubjectRecord? SelectedPropertyToAttach
    {
        get => _selectedPropertyToAttach;
        set => SetField(ref _selectedPropertyToAttach, value);
    }

    public PropertySubjectRecord? SelectedDocumentProperty
    {
        get => _selectedDocumentProperty;
        set => SetField(ref _selectedDocumentProperty, value);
    }

    public ReleaseGroupRecord? SelectedGroupToAttach
    {
        get => _selectedGroupToAttach;
        set => SetField(ref _selectedGroupToAttach, value);
    }

    public ReleaseGroupRecord? SelectedDocumentGroup
    {
        get => _selectedDocumentGroup;
        set => SetField(ref _selectedDocumentGroup, value);
    }

    /// <summary>
    /// Pass selectDoc to keep a specific document selected after the reload; without it, the first
    /// entry in Documents is selected.
    /// </summary>
    private async Task ReloadAllAsync(Guid? selectDoc = null)
    {
        try
        {
            var docsTask = _library.GetReleaseDocumentsAsync();
            var peopleTask = _library.GetPeopleAsync();
            var propsTask = _library.GetPropertySubjectsAsync();
            var groupsTask = _library.GetReleaseGroupsAsync();
            // The four queries run concurrently, and .Result is read only after WhenAll, so every
            // task has already completed.
            await Task.WhenAll(docsTask, peopleTask, propsTask, groupsTask);

            // Collections are cleared only after all queries succeed, so if any query fails the
            // previous contents and selection stay in place.
            _allDocuments.Clear();
            _allDocuments.AddRange(docsTask.Result);
            ApplyDocumentFilter();

            AvailablePeople.Clear();
            foreach (var person in peopleTask.Result)
            {
                AvailablePeople.Add(person);
            }

            AvailablePropertySubjects.Clear();
            foreach (var p in propsTask.Result)
            {
                AvailablePropertySubjects.Add(p);
            }

            AvailableGroups.Clear();
            foreach (var g in groupsTask.Result)
            {
                AvailableGroups.Add(g);
            }

            // Selection is picked from Documents as it stands after ApplyDocumentFilter; if the
            // requested id is not there, the selection becomes null.
            SelectedDocument = selectDoc.HasValue
                ? Documents.FirstOrDefault(d => d.ReleaseDocumentId == selectDoc.Value)
                : Documents.FirstOrDefault();

            StatusText = $"{Documents.Count} release document(s).";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load release library.");
            StatusText = Localizer.TrFormat("ReleaseBatchAttachWindowCb_LoadFailedFormat", ex.Message);
        }
    }

    private async Task ReloadDocumentSubjectsAsync()
    {
        // Example: selecting A takes version 1 and selecting B before A's queries finish takes
        // version 2. A then sees 1 != 2 and discards its results, so B's subjects are never mixed
        // with A's.
        var version = ++_subjectLoadVersion;
        // Cleared before any await so the previous document's subjects vanish immediately,
        // including when the new selection is null.
        DocumentPeople.Clear();
        DocumentPropertySubjects.Clear();
        DocumentGroups.Clear();
        var doc = SelectedDocument;
        if (doc is null)
        {
            return;
        }

        try
        {
            var peopleTask = _library.GetDocumentPeopleAsync(doc.ReleaseDocumentId);
            var propsTask = _library.GetDocumentPropertySubjectsAsync(doc.ReleaseDocumentId);
            var groupsTask = _library.GetDocumentGroupsAsync(doc.ReleaseDocumentId);
            await Task.WhenAll(peopleTask, propsTask, groupsTask);
            if (version != _subjectLoadVersion)
            {
                return;
            }

            foreach (var person in peopleTask.Result)
            {
                DocumentPeople.Add(person);
            }

            foreach (var p in propsTask.Result)
            {
                DocumentPropertySubjects.Add(p);
            }

            foreach (var g in groupsTask.Result)
            {
                DocumentGroups.Add(g);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the subject lists stay empty and no status text is set.
            Log.Warning(ex, "Failed to load document subjects.");
        }
    }

    /// <summary>
    /// With no selection, the drafts fall back to Active and empty strings. The replacement list is
    /// refreshed last because it reads the selected document's ReplacedByDocumentId.
    /// </summary>
    private void SyncDocumentDraft()
    {
        DocumentStatusDraft = SelectedDocument?.DocumentStatus ?? ReleaseDocumentStatus.Active;
        EffectiveFromDraft = FormatDate(SelectedDocument?.EffectiveFromUtc);
        EffectiveToDraft = FormatDate(SelectedDocument?.EffectiveToUtc);
        IssuerNotesDraft = SelectedDocument?.IssuerNotes ?? string.Empty;
        RefreshReplacementDocuments();
    }

    private static string FormatDate(DateTime? utc)
    {
        if (!utc.HasValue) return string.Empty;
        // Uses the invariant culture and the fixed yyyy-MM-dd pattern, which is the format
        // TryParseDate accepts.
        return utc.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Blank text counts as success with a null date, so clearing a field is allowed. Any text not
    /// in exactly yyyy-MM-dd form returns false. AssumeUniversal with AdjustToUniversal yields
    /// midnight UTC with Kind set to Utc.
    /// </summary>
    private static bool TryParseDate(string text, out DateTime? utc)
    {
        utc = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            utc = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// This async void handler must catch everything itself, because an exception escaping it would
    /// not reach any caller.
    /// </summary>
    private async void ImportButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var provider = StorageProvider;
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.Tr("RM_Cb_ImportTitle"),
                AllowMultiple = false
            });
            // No file means the picker was cancelled, which ends the handler without changing the
            // status.
            var file = files.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            // Storage items without a local file system path yield no path and cannot be imported.
            var path = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = Localizer.Tr("RM_Cb_CannotResolvePath");
                return;
            }

            StatusText = Localizer.Tr("RM_Cb_Importing");
            var result = await _import.ImportDocumentAsync(path, ImportReleaseKind);
            // The reload selects the imported document by id, and the status text then tells a
            // newly added file apart from one the import service matched to an existing record.
            await ReloadAllAsync(result.Document.ReleaseDocumentId);
            StatusText = result.ReusedExistingDocument
                ? "Document already in library: " + result.Document.DisplayName
                : "Imported: " + result.Document.DisplayName;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Release import failed.");
            StatusText = Localizer.TrFormat("RM_Cb_ImportFailedFormat", ex.Message);
        }
    }

    private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        // Reloads while keeping the current document selected by its id.
        await ReloadAllAsync(SelectedDocument?.ReleaseDocumentId);
    }

    /// <summary>
    /// False when no maintenance service was supplied or a maintenance run is in progress;
    /// SetMaintenanceBusy raises its change notification.
    /// </summary>
    public bool CanRunMaintenance => _maintenance is not null && !_isMaintenanceBusy;

    private void SetMaintenanceBusy(bool busy)
    {
        _isMaintenanceBusy = busy;
        OnPropertyChanged(nameof(CanRunMaintenance));
    }

    private async void RecheckStorageButton_Click(object? sender, RoutedEventArgs e)
    {
        // The busy flag stops a second click from starting an overlapping run while the first is
        // still awaiting.
        if (_maintenance is null || _isMaintenanceBusy)
        {
            return;
        }

        try
        {
            SetMaintenanceBusy(true);
            StatusText = Localizer.Tr("RM_Cb_RecheckingStorage");
            var result = await _maintenance.RecheckReleaseDocumentsAsync();
            // The recheck can change document source and preview states, so the lists reload
            // before the counts are reported.
            await ReloadAllAsync(SelectedDocument?.ReleaseDocumentId);
            StatusText = Localizer.TrFormat("RM_Cb_StorageRecheckFormat", result.DocumentsUpdated, result.DocumentsScanned);
            await ShowInfoAsync(
                "Release document maintenance",
                BuildDocumentMaintenanceMessage(result));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Release document recheck failed.");
            StatusText = Localizer.TrFormat("RM_Cb_StorageRecheckFailedFormat", ex.Message);
        }
        finally
        {
            // Cleared in finally so the maintenance buttons become usable again even after a
            // failed run.
            SetMaintenanceBusy(false);
        }
    }

    private async void RecomputeValidationButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_maintenance is null || _isMaintenanceBusy)
        {
            return;
        }

        try
        {
            SetMaintenanceBusy(true);
            StatusText = Localizer.Tr("RM_Cb_Recomputing");
            // Unlike the storage recheck, this run does not reload the document list afterwards.
            var result = await _maintenance.RecomputeValidationSnapshotsAsync();
            StatusText = Localizer.TrFormat("RM_Cb_RecomputeFormat", result.FilesProcessed, result.CatalogsSucceeded, result.CatalogsScanned);
            await ShowInfoAsync(
                "Release validation maintenance",
                BuildValidationMaintenanceMessage(result));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Release validation recompute failed.");
            StatusText = Localizer.TrFormat("RM_Cb_RecomputeFailedFormat", ex.Message);
        }
        finally
        {
            SetMaintenanceBusy(false);
        }
    }

    private static string BuildDocumentMaintenanceMessage(ReleaseDocumentMaintenanceResult result)
    {
        // The empty entries become blank lines that separate the scan totals, the source-state
        // counts and the preview-state counts.
        var lines = new[]
        {
            $"Documents scanned: {result.DocumentsScanned}",
            $"Documents updated: {result.DocumentsUpdated}",
            string.Empty,
            $"Source available: {result.SourceAvailableCount}",
            $"Source missing: {result.SourceMissingCount}",
            $"Source unreachable: {result.SourceUnreachableCount}",
            $"Imported copy only: {result.SourceImportedOnlyCount}",
            string.Empty,
            $"Preview ready: {result.PreviewReadyCount}",
            $"Preview missing: {result.PreviewMissingCount}",
            $"Preview failed: {result.PreviewFailedCount}"
        };

        return string.Join(Environment.NewLine, lines);
    }
}

/*
 * Manages a window of release documents: it filters a full document list into a visible one, edits
 * the selected document, links people, property subjects and groups to it, and stores named
 * searches as JSON in a settings store. _allDocuments holds every loaded record, Documents holds
 * the filtered view, and SelectedDocument is the item that edits and attach/detach calls act on.
 * Changes to the quick filter or the search text re-run ApplyDocumentFilter, while choosing a
 * saved search sets both fields directly and filters once. Actions that change the library go
 * through RunAsync and then reload either everything or just the selected document's subjects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseManagerWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Builds a multi-line summary of a validation maintenance run: four count lines, then, only if
    /// any catalog failed, a blank line, a heading and one bulleted path per failure, all joined
    /// with the platform newline. For example, 3 scanned, 2 succeeded and 1 failed gives seven
    /// lines.
    /// </summary>
    private static string BuildValidationMaintenanceMessage(ReleaseValidationMaintenanceResult result)
    {
        var lines = new List<string>
        {
            $"Catalogs scanned: {result.CatalogsScanned}",
            $"Catalogs succeeded: {result.CatalogsSucceeded}",
            $"Catalogs failed: {result.CatalogsFailed}",
            $"Files processed: {result.FilesProcessed}"
        };

        if (result.FailedCatalogs.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Failed catalogs:");
            lines.AddRange(result.FailedCatalogs.Select(path => "  • " + path));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Refilters only when the value actually differs, because SetField returns false for an equal
    /// value.
    /// </summary>
    public ReleaseManagerQuickFilterOption SelectedQuickFilter
    {
        get => _selectedQuickFilter;
        set
        {
            if (SetField(ref _selectedQuickFilter, value))
                ApplyDocumentFilter();
        }
    }

    /// <summary>
    /// Selecting a saved search applies its filter and text; setting null changes nothing else, so
    /// the current filter stays as it is.
    /// </summary>
    public ReleaseManagerSavedSearch? SelectedSavedSearch
    {
        get => _selectedSavedSearch;
        set
        {
            if (SetField(ref _selectedSavedSearch, value) && value is not null)
                ApplySavedSearch(value);
        }
    }

    /// <summary>
    /// A visible library window is brought forward instead of opening another. A library change
    /// reported by the new window reloads all data while trying to keep the current document
    /// selected. Closing it clears the field, so the next click creates a new window.
    /// </summary>
    private void SubjectLibraryButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_subjectLibraryWindow is { IsVisible: true })
        {
            _subjectLibraryWindow.Activate();
            return;
        }

        _subjectLibraryWindow = new ReleaseSubjectLibraryWindow(_library);
        _subjectLibraryWindow.LibraryChanged += async (_, _) =>
            await ReloadAllAsync(SelectedDocument?.ReleaseDocumentId);
        _subjectLibraryWindow.Closed += (_, _) => _subjectLibraryWindow = null;
        _subjectLibraryWindow.Show(this);
    }

    /// <summary>
    /// Checks the drafts before touching the document: both date drafts must parse, and a
    /// Superseded status may not name the document itself as its replacement. Only then are the
    /// drafts copied onto the record inside RunAsync, so an error while saving is logged and shown
    /// rather than thrown.
    /// </summary>
    private async void SaveDocumentButton_Click(object? sender, RoutedEventArgs e)
    {
        var doc = SelectedDocument;
        if (doc is null) return;
        if (!TryParseDate(EffectiveFromDraft, out var effectiveFrom) ||
            !TryParseDate(EffectiveToDraft, out var effectiveTo))
        {
            StatusText = Localizer.Tr("RM_Cb_DatesInvalid");
            return;
        }
        if (DocumentStatusDraft == ReleaseDocumentStatus.Superseded &&
            SelectedReplacementDocument?.ReleaseDocumentId == doc.ReleaseDocumentId)
        {
            StatusText = Localizer.Tr("RM_Cb_CannotSupersedeSelf");
            return;
        }

        await RunAsync(async () =>
        {
            doc.DocumentStatus = DocumentStatusDraft;
            // The replacement id is kept only for Superseded; any other status clears it, so an
            // old link does not survive a status change.
            doc.ReplacedByDocumentId = DocumentStatusDraft == ReleaseDocumentStatus.Superseded
                ? SelectedReplacementDocument?.ReleaseDocumentId
                : null;
            doc.EffectiveFromUtc = effectiveFrom;
            doc.EffectiveToUtc = effectiveTo;
            // Blank or whitespace-only notes are stored as null, and other notes are trimmed.
            doc.IssuerNotes = string.IsNullOrWhiteSpace(IssuerNotesDraft) ? null : IssuerNotesDraft.Trim();
            var saved = await _library.SaveReleaseDocumentAsync(doc);
            // Reloads by the id returned from the save, so the saved document stays selected after
            // the lists are rebuilt.
            await ReloadAllAsync(saved.ReleaseDocumentId);
            StatusText = Localizer.TrFormat("RM_Cb_SavedFormat", saved.DisplayName);
        });
    }
    /// <summary>
    /// The attach and detach handlers share one shape: both the document and the chosen person,
    /// property subject or group must be selected, or the click does nothing. After the library
    /// call only the document's subject lists are reloaded, not the whole document list.
    /// </summary>
    private async void AttachDocumentPersonButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedDocument is not { } doc || SelectedPersonToAttach is not { } person) return;
        await RunAsync(async () =>
        {
            await _library.AttachPersonToDocumentAsync(doc.ReleaseDocumentId, person.PersonId);
            await ReloadDocumentSubjectsAsync();
        });
    }
    private async void DetachDocumentPersonButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedDocument is not { } doc || SelectedDocumentPerson is not { } person) return;
        await RunAsync(async () =>
        {
            await _library.DetachPersonFromDocumentAsync(doc.ReleaseDocumentId, person.PersonId);
            await ReloadDocumentSubjectsAsync();
        });
    }
    private async void AttachDocumentPropertyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedDocument is not { } doc || SelectedPropertyToAttach is not { } subject) return;
        await RunAsync(async () =>
        {
            await _library.AttachPropertySubjectToDocumentAsync(doc.ReleaseDocumentId, subject.PropertySubjectId);
            await ReloadDocumentSubjectsAsync();
        });
    }
    private async void DetachDocumentPropertyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedDocument is not { } doc || SelectedDocumentProperty is not { } subject) return;
        await RunAsync(async () =>
        {
            await _library.DetachPropertySubjectFromDocumentAsync(doc.ReleaseDocumentId, subject.PropertySubjectId);
            await ReloadDocumentSubjectsAsync();
        });
    }
    private async void AttachDocumentGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedDocument is not { } doc || SelectedGroupToAttach is not { } group) return;
        await RunAsync(async () =>
        {
            await _library.AttachGroupToDocumentAsync(doc.ReleaseDocumentId, group.GroupId);
            await ReloadDocumentSubjectsAsync();
        });
    }
    private async void DetachDocumentGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedDocument is not { } doc || SelectedDocumentGroup is not { } group) return;
        await RunAsync(async () =>
        {
            await _library.DetachGroupFromDocumentAsync(doc.ReleaseDocumentId, group.GroupId);
            await ReloadDocumentSubjectsAsync();
        });
    }

    /// <summary>
    /// Wraps library actions so that an exception becomes a warning log entry and a localized
    /// status message carrying the exception text, instead of escaping the async void handlers.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Release manager action failed.");
            StatusText = Localizer.TrFormat("ReleaseImagePanel_Av_ActionFailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Only a left-button press starts a drag, so the custom title bar can move the window.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Shows a modal message with one OK button and waits until it closes. dialog is declared first
    /// so the OK handler can close the window that is built after it. The background falls back to
    /// black when the app brush resource is not found.
    /// </summary>
    private async Task ShowInfoAsync(string title, string message)
    {
        Window? dialog = null;
        var ok = new Button { Content = Localizer.Tr("Common_OK"), Padding = new Thickness(16, 4), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        ok.Click += (_, _) => dialog!.Close();
        dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            MinHeight = 160,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = this.FindResource("AppWindowBackgroundBrush") as IBrush ?? Brushes.Black,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    ok
                }
            }
        };
        await dialog.ShowDialog(this);
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns false and raises nothing when the value is equal under the default comparer;
    /// otherwise it stores the value and raises PropertyChanged for the caller's name. Callers use
    /// the result to decide whether to refilter.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// Each change to the text refilters the whole list at once.
    /// </summary>
    public string? FilterText
    {
        get => _filterText;
        set
        {
            if (SetField(ref _filterText, value))
                ApplyDocumentFilter();
        }
    }

    /// <summary>
    /// Fills the options in a fixed order with "all" first. It sets the backing field directly, so
    /// no filtering or change notification runs during setup. These codes must match the cases in
    /// MatchesQuickFilter, where an unknown code shows every document.
    /// </summary>
    private void InitializeQuickFilters()
    {
        QuickFilters.Clear();
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("all", "All documents"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("needs_attention", "Needs attention"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("blocked_documents", "Blocked"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("warning_documents", "Warnings only"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("revoked_documents", "Revoked"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("superseded_documents", "Superseded"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("expired_documents", "Expired"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("source_unavailable", "Source unavailable"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("preview_problem", "Preview not ready"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("active_only", "Active only"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("model_only", "Model releases"));
        QuickFilters.Add(new ReleaseManagerQuickFilterOption("property_only", "Property releases"));
        _selectedQuickFilter = QuickFilters[0];
    }

    /// <summary>
    /// Rebuilds Documents from _allDocuments using both the quick filter and the trimmed search
    /// text. It then reselects the previous document if it passed the filter, else the first one,
    /// else null. For example, with 10 documents and 3 matching, the status reads "3 of 10 release
    /// document(s)."
    /// </summary>
    private void ApplyDocumentFilter()
    {
        var previousId = SelectedDocument?.ReleaseDocumentId;
        var filterCode = SelectedQuickFilter?.FilterCode ?? "all";
        var searchText = (FilterText ?? string.Empty).Trim();

        var filtered = _allDocuments
            .Where(document => MatchesQuickFilter(document, filterCode)
                               && MatchesSearchText(document, searchText))
            .ToList();

        Documents.Clear();
        foreach (var document in filtered)
            Documents.Add(document);

        var next = previousId is { } id
            ? Documents.FirstOrDefault(d => d.ReleaseDocumentId == id)
            : null;
        next ??= Documents.FirstOrDefault();
        SelectedDocument = next;
        StatusText = filtered.Count == _allDocuments.Count
            ? $"{_allDocuments.Count} release document(s)."
            : $"{filtered.Count} of {_allDocuments.Count} release document(s).";
    }

    /// <summary>
    /// An empty or whitespace search matches every document. Otherwise a case-insensitive substring
    /// match on the names, hash, paths, or the text of the three enum states counts as a hit, so
    /// typing "Revoked" also finds documents by status.
    /// </summary>
    private static bool MatchesSearchText(ReleaseDocumentRecord document, string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return true;

        return Contains(document.DisplayName, searchText)
               || Contains(document.OriginalFileName, searchText)
               || Contains(document.Sha256, searchText)
               || Contains(document.SourcePath, searchText)
               || Contains(document.ManagedRelativePath, searchText)
               || Contains(document.DocumentStatus.ToString(), searchText)
               || Contains(document.SourceState.ToString(), searchText)
               || Contains(document.PreviewState.ToString(), searchText);
    }

    /// <summary>
    /// A null or empty field never matches.
    /// </summary>
    private static bool Contains(string? haystack, string needle)
        => !string.IsNullOrEmpty(haystack) && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The health codes reuse ComputeHealthSeverity, so "needs_attention" is exactly the blocked or
    /// warning documents. The expired check compares the end date with the current UTC time on
    /// every call.
    /// </summary>
    private bool MatchesQuickFilter(ReleaseDocumentRecord document, string filterCode)
    {
        var (isBlocking, hasWarning) = ComputeHealthSeverity(document);
        return filterCode switch
        {
            "needs_attention" => isBlocking || hasWarning,
            "blocked_documents" => isBlocking,
            "warning_documents" => hasWarning,
            "revoked_documents" => document.DocumentStatus == ReleaseDocumentStatus.Revoked,
            "superseded_documents" => document.DocumentStatus == ReleaseDocumentStatus.Superseded,
            "expired_documents" => document.EffectiveToUtc is { } t && t < DateTime.UtcNow,
            "source_unavailable" => document.SourceState is ReleaseSourceState.Unreachable or ReleaseSourceState.Missing,
            "preview_problem" => document.PreviewState is ReleasePreviewState.NotBuilt or ReleasePreviewState.Failed or ReleasePreviewState.Stale,
            "active_only" => document.DocumentStatus == ReleaseDocumentStatus.Active,
            "model_only" => document.ReleaseKind is ReleaseDocumentKind.Model or ReleaseDocumentKind.GroupModel,
            "property_only" => document.ReleaseKind == ReleaseDocumentKind.Property,
            _ => true,
        };
    }

    /// <summary>
    /// A document is blocking when its source is unreachable or missing, it is revoked, it is
    /// superseded without a replacement, or its end date has passed. It has a warning when it is
    /// superseded with a replacement, is still a draft, is not yet effective, or its preview is not
    /// built, failed or stale. Both flags can be true at once, for example for an expired draft.
    /// </summary>
    private static (bool IsBlocking, bool HasWarning) ComputeHealthSeverity(ReleaseDocumentRecord document)
    {
        var now = DateTime.UtcNow;

        bool isBlocking =
            document.SourceState is ReleaseSourceState.Unreachable or ReleaseSourceState.Missing
            || document.DocumentStatus == ReleaseDocumentStatus.Revoked
            || (document.DocumentStatus == ReleaseDocumentStatus.Superseded && document.ReplacedByDocumentId is null)
            || (document.EffectiveToUtc is not null && document.EffectiveToUtc < now);

        bool hasWarning =
            (document.DocumentStatus == ReleaseDocumentStatus.Superseded && document.ReplacedByDocumentId is not null)
            || document.DocumentStatus is ReleaseDocumentStatus.Draft
            || (document.EffectiveFromUtc is not null && document.EffectiveFromUtc > now)
            || document.PreviewState is ReleasePreviewState.NotBuilt or ReleasePreviewState.Failed or ReleasePreviewState.Stale;

        return (isBlocking, hasWarning);
    }
    /// <summary>
    /// With no search selected, a new one with a fresh id is added; otherwise the selected one is
    /// overwritten. After persisting, the selection is set with the suppress flag raised, so
    /// ApplySavedSearch does not refilter to what is already shown.
    /// </summary>
    private async void SaveSearchButton_Click(object? sender, RoutedEventArgs e)
    {
        var search = SelectedSavedSearch;
        if (search is null)
        {
            search = new ReleaseManagerSavedSearch
            {
                SearchId = Guid.NewGuid()
            };
            SavedSearches.Add(search);
        }

        search.FilterCode = SelectedQuickFilter?.FilterCode ?? "all";
        search.SearchText = (FilterText ?? string.Empty).Trim();
        search.DisplayName = BuildSavedSearchName();

        await PersistSavedSearchesAsync();

        _suppressSavedSearchApply = true;
        SelectedSavedSearch = SavedSearches.FirstOrDefault(item => item.SearchId == search.SearchId);
        _suppressSavedSearchApply = false;
        StatusText = Localizer.TrFormat("RM_Cb_SavedSearchFormat", search.DisplayName);
    }

    private async void DeleteSearchButton_Click(object? sender, RoutedEventArgs e)
    {
        var search = SelectedSavedSearch;
        if (search is null)
            return;

        // Setting the selection to null applies nothing, so the current filter stays visible after
        // the delete.
        SavedSearches.Remove(search);
        SelectedSavedSearch = null;
        await PersistSavedSearchesAsync();
        StatusText = Localizer.Tr("RM_Cb_DeletedSearch");
    }

    /// <summary>
    /// Finds the quick filter by code, ignoring case, and falls back to the first option when the
    /// stored code is unknown. Both backing fields go through SetField with explicit names, which
    /// raises change notifications without the setters' own refilter, so the list is filtered once
    /// instead of twice.
    /// </summary>
    private void ApplySavedSearch(ReleaseManagerSavedSearch search)
    {
        if (_suppressSavedSearchApply)
            return;

        var quickFilter = QuickFilters.FirstOrDefault(option =>
                              string.Equals(option.FilterCode, search.FilterCode, StringComparison.OrdinalIgnoreCase))
                          ?? QuickFilters.FirstOrDefault();

        SetField(ref _selectedQuickFilter, quickFilter!, nameof(SelectedQuickFilter));
        SetField(ref _filterText, search.SearchText ?? string.Empty, nameof(FilterText));
        ApplyDocumentFilter();
    }

    /// <summary>
    /// Uses the quick filter label, plus the quoted trimmed text when there is any, e.g. Blocked —
    /// "contract".
    /// </summary>
    private string BuildSavedSearchName()
    {
        var filter = SelectedQuickFilter?.DisplayName ?? "All documents";
        var text = (FilterText ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(text))
            return $"{filter} — \"{text}\"";
        return filter;
    }

    /// <summary>
    /// Writes the whole saved-search list as one JSON array under a single settings key. It does
    /// nothing when there is no settings service, and a failure is only logged, so the list in
    /// memory may then differ from what is stored.
    /// </summary>
    private async Task PersistSavedSearchesAsync()
    {
        if (_settings is null)
            return;

        try
        {
            var payload = JsonSerializer.Serialize(SavedSearches.ToList());
            await _settings.SetSettingAsync(SavedSearchesSettingKey, payload);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to persist Release Manager saved searches.");
        }
    }

    /// <summary>
    /// Clears the list only after the stored value is read, so an empty value leaves no searches
    /// and a failed read leaves the list as it was. A parse failure leaves it empty, since nothing
    /// is added before deserializing. Loaded searches are sorted by name, ignoring case.
    /// </summary>
    private async Task LoadSavedSearchesAsync()
    {
        if (_settings is null)
            return;

        try
        {
            var payload = await _settings.GetSettingAsync(SavedSearchesSettingKey);
            SavedSearches.Clear();
            if (string.IsNullOrWhiteSpace(payload))
                return;

            var searches = JsonSerializer.Deserialize<List<ReleaseManagerSavedSearch>>(payload) ?? [];
            foreach (var search in searches.OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
                SavedSearches.Add(search);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load Release Manager saved searches.");
        }
    }
}

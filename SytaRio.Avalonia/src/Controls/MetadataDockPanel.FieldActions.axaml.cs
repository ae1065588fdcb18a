/*
 * Provides the metadata panel's per-field actions. It reads stored values back after a save,
 * tracks progress for long metadata operations, and reverts unsaved single-file edits. It also
 * copies an AI-generated result into IPTC fields, edits date fields through a picker dialog, fills
 * the place hint from a geo lookup, and builds a per-field context menu that raises
 * search-insertion requests or copies a field code. The methods share `_currentFilePaths`,
 * `_loadedSingleSelectionSections`, `_catalogService` and the progress counters. Revert and other
 * long actions sit between `BeginMetadataOperation` and `EndMetadataOperation`, and revert refuses
 * to start while `IsMetadataOperationInProgress` is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SytaRio.Services;
using SytaRio.App.Avalonia.Localization;
using System.Runtime.CompilerServices;

namespace SytaRio.App.Avalonia.Controls;

public partial class MetadataDockPanel : UserControl
{
    /// <summary>
    /// Backs `IsSearchActive`; the field context menu enables its insertion items only while this
    /// is true.
    /// </summary>
    public static readonly StyledProperty<bool> IsSearchActiveProperty =
        AvaloniaProperty.Register<MetadataDockPanel, bool>(nameof(IsSearchActive));

    /// <summary>
    /// Builds one (value, mixed) pair per (Section, TagKey) across all given files, or returns null
    /// when the catalog, its folder, a path or the read fails. A field holding "a" in every file
    /// yields ("a", false); "a" in one file and "b" in another yields (null, true). A field present
    /// in only one file collects just that one value, so it is reported as not mixed.
    /// </summary>
    private async Task<Dictionary<(string Section, string TagKey), (string? Value, bool IsMixed)>?> ReadStoredValuesAfterSaveAsync(IReadOnlyList<string> paths)
    {
        if (_catalogService is null || paths.Count == 0)
        {
            return null;
        }

        var catalogRoot = _catalogService.Current?.FolderPath;
        if (string.IsNullOrEmpty(catalogRoot))
        {
            return null;
        }

        try
        {
            var fullCatalogRoot = Path.GetFullPath(catalogRoot);
            // Converts each path to a catalog-relative form with forward slashes; for a root of
            // C:\Cat, the path C:\Cat\sub\x.jpg becomes "sub/x.jpg". A path outside the root
            // starts with "../" and aborts the read.
            var relativePaths = paths
                .Select(path => Path.GetRelativePath(fullCatalogRoot, Path.GetFullPath(path)).Trim().Replace('\\', '/'))
                .ToList();
            if (relativePaths.Any(relative => relative.StartsWith("../", StringComparison.Ordinal)))
            {
                return null;
            }

            var cataloguedFiles = await _catalogService.GetFilesByRelativePathsAsync(relativePaths, CancellationToken.None);
            // Requires the catalog to return exactly one entry per input path; any shortfall means
            // some file is not catalogued, and null is returned.
            if (cataloguedFiles.Count != paths.Count)
            {
                return null;
            }

            var byField = new Dictionary<(string Section, string TagKey), HashSet<string>>();
            foreach (var path in paths)
            {
                var document = await _catalogService.GetFileMetadataAsync(path, CancellationToken.None);
                foreach (var field in document.ExifFields.Concat(document.IptcFields).Concat(document.FileFields))
                {
                    if (!byField.TryGetValue((field.Section, field.TagKey), out var values))
                    {
                        values = new HashSet<string>(StringComparer.Ordinal);
                        byField[(field.Section, field.TagKey)] = values;
                    }

                    // Prefers the stored value over the display value. A field with neither counts
                    // as the empty string, which is a distinct value and can make a field mixed.
                    values.Add(field.StoredValue ?? field.Value ?? string.Empty);
                }
            }

            return byField.ToDictionary(
                entry => entry.Key,
                entry => entry.Value.Count == 1
                    ? ((string?)entry.Value.First(), false)
                    : ((string?)null, true));
        }
        catch (Exception ex)
        {
            // Every failure is logged and returns null, just like the early exits, so callers
            // cannot tell an error apart from "not available".
            Log.Warning(ex, "Could not read back stored values after saving {Count} file(s).", paths.Count);
            return null;
        }
    }

    #region Metadata Operation Progress

    /// <summary>
    /// Clamps the total to at least 1 so the progress maximum is never zero; a call with 0 units
    /// still shows a bar with a maximum of 1.
    /// </summary>
    private void BeginMetadataOperation(int totalUnits, string statusMessage)
    {
        _metadataOperationTotalUnits = Math.Max(1, totalUnits);
        _metadataOperationCompletedUnits = 0;
        MetadataOperationStatusMessage = statusMessage;
        IsMetadataOperationInProgress = true;
        NotifyMetadataOperationProgressChanged();
    }

    /// <summary>
    /// Only the total is clamped; `completedUnits` is stored exactly as passed.
    /// </summary>
    private void ReportMetadataOperation(int completedUnits, int totalUnits)
    {
        _metadataOperationTotalUnits = Math.Max(1, totalUnits);
        _metadataOperationCompletedUnits = completedUnits;
        NotifyMetadataOperationProgressChanged();
    }

    /// <summary>
    /// Resets both counters to 0 (not 1) once the operation ends, then raises change notifications
    /// so bound progress UI refreshes.
    /// </summary>
    private void EndMetadataOperation()
    {
        IsMetadataOperationInProgress = false;
        _metadataOperationTotalUnits = 0;
        _metadataOperationCompletedUnits = 0;
        NotifyMetadataOperationProgressChanged();
    }

    /// <summary>
    /// The three progress properties are derived from the counters, so each counter change must
    /// raise all three to keep the bindings current.
    /// </summary>
    private void NotifyMetadataOperationProgressChanged()
    {
        OnPropertyChanged(nameof(MetadataOperationProgressMaximum));
        OnPropertyChanged(nameof(MetadataOperationProgressValue));
        OnPropertyChanged(nameof(MetadataOperationProgressText));
    }

    #endregion

    /// <summary>
    /// Exceptions from the revert are caught inside `RevertMetadataFieldChangesAsync`, so this
    /// async void handler does not let them escape.
    /// </summary>
    private async void RevertButton_Click(object? sender, RoutedEventArgs e)
    {
        await RevertMetadataFieldChangesAsync();
    }

    private async Task RevertMetadataFieldChangesAsync()
    {
        // Reverting applies only to a single selected file with pending changes, and never while
        // another metadata operation is running.
        if (_currentFilePaths.Count != 1 || _catalogService is null || IsMetadataOperationInProgress || !HasPendingChanges)
        {
            return;
        }

        var path = _currentFilePaths[0];
        // Records which sections were loaded before the rollback; only those are reloaded
        // afterwards.
        var reloadExif = _loadedSingleSelectionSections.Contains(SingleSectionExif);
        var reloadIptc = _loadedSingleSelectionSections.Contains(SingleSectionIptc);

        try
        {
            BeginMetadataOperation(1, "Reverting unsaved changes…");

            await _catalogService.RollbackMetadataDraftAsync(path, CancellationToken.None);

            // The sections are marked unloaded before reloading. If the reload throws, they stay
            // unmarked, so a later ensure-load fetches them again instead of trusting stale
            // fields.
            _loadedSingleSelectionSections.Remove(SingleSectionExif);
            _loadedSingleSelectionSections.Remove(SingleSectionIptc);

            if (reloadExif || reloadIptc)
            {
                // Uses the panel's current load token when one exists, so a newer selection can
                // cancel this reload.
                var token = _loadCts?.Token ?? CancellationToken.None;
                await LoadSingleTabAsync(path, applyFile: false, reloadExif, reloadIptc, token);
                if (reloadExif)
                {
                    _loadedSingleSelectionSections.Add(SingleSectionExif);
                }

                if (reloadIptc)
                {
                    _loadedSingleSelectionSections.Add(SingleSectionIptc);
                }
            }

            UpdatePendingChangesState();
            // Announces that the file no longer has a metadata draft.
            RaiseMetadataDraftState(path, false, null, null);
            StatusMessage = Localizer.Tr("MetadataDockPanel_Status_Reverted");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to revert metadata edits. Path={Path}", path);
            StatusMessage = Localizer.TrFormat("MetadataDockPanel_Status_RevertFailedFormat", ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the in-progress flag never stays set after a
            // revert.
            EndMetadataOperation();
        }
    }

    #region AI Metadata Generation

    /// <summary>
    /// Saves the hints before raising the request so the generator sees the latest hint text. This
    /// panel does not generate anything itself; it only raises `GenerateAiMetadataRequested`.
    /// </summary>
    private async void GenerateAiButton_Click(object? sender, RoutedEventArgs e)
    {
        await SaveAiHintsAsync();
        AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_Generating");
        GenerateAiMetadataRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void ApplyAiToIptcButton_Click(object? sender, RoutedEventArgs e)
    {
        await ApplyAiResultToIptcAsync();
    }

    private async Task ApplyAiResultToIptcAsync()
    {
        // Works on the path the AI draft belongs to, not on the current selection.
        var path = _aiDraftPath;
        var result = _loadedAiDraft?.Result;
        if (string.IsNullOrWhiteSpace(path) || result is null || !result.HasAnyValues)
        {
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_NoResultToApply");
            return;
        }

        // Keys are matched case-insensitively against each IPTC field's `TagKey`.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddIptcValue(values, "Name", result.Title);
        AddIptcValue(values, "Headline", result.Headline);
        AddIptcValue(values, "Caption", result.Description);
        AddIptcValue(values, "Category", AttributionPrimaryCategoryCatalog.NormalizeCode(result.PrimaryCategory));
        AddIptcValue(values, "SupplementalCategories", result.SupplementalCategoriesText);
        AddIptcValue(values, "Keywords", result.KeywordsText);

        if (values.Count == 0)
        {
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_NoValuesToApply");
            return;
        }

        try
        {
            var token = _loadCts?.Token ?? CancellationToken.None;
            // Makes sure the IPTC section is loaded, so `IptcFields` holds rows to write into.
            await EnsureCurrentSingleSelectionSectionLoadedAsync(forceReload: false, token, SingleSectionIptc);

            var applied = 0;
            foreach (var field in IptcFields)
            {
                // Skips read-only fields and fields without a generated value. Fields whose text
                // already matches are skipped too, so `applied` counts only real changes.
                if (field.IsReadOnly || !values.TryGetValue(field.TagKey, out var value))
                {
                    continue;
                }

                if (string.Equals(field.EditableValue, value, StringComparison.Ordinal))
                {
                    continue;
                }

                field.EditableValue = value;
                applied++;
            }

            UpdatePendingChangesState();

            // Persists the edit draft before clearing the AI draft; if persisting throws, the
            // clear does not run and the AI result is kept.
            if (applied > 0)
            {
                await PersistMetadataEditDraftAsync(path, CancellationToken.None);
                await ClearAiDraftAfterTransferAsync(path);
                RaiseMetadataDraftState(path, true, false, false);
            }

            // Switches to the IPTC tab even when nothing changed, so the user sees the fields that
            // were compared.
            SelectTabByTag(SingleSectionIptc);
            AiStatusMessage = applied > 0
                ? $"Copied {applied} field(s) into IPTC and cleared the AI draft. Review, then click Apply to write them to the file."
                : "IPTC already matches the generated result.";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to copy AI result into IPTC fields. Path={Path}", path);
            AiStatusMessage = Localizer.TrFormat("MetadataDockPanel_Ai_ApplyToIptcFailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Clears the stored AI draft by saving null. A failure there is only logged; the in-memory
    /// draft and AI fields are cleared regardless.
    /// </summary>
    private async Task ClearAiDraftAfterTransferAsync(string path)
    {
        if (_catalogService is not null)
        {
            try
            {
                await _catalogService.SaveAiMetadataDraftAsync(path, null, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to clear AI draft after transfer. Path={Path}", path);
            }
        }

        _loadedAiDraft = null;
        PopulateAiFields(null);
        HasAiResult = false;
        AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_DraftApplied");
    }

    /// <summary>
    /// Ignores null or whitespace-only values and stores the rest trimmed; a later call with the
    /// same key overwrites the earlier value.
    /// </summary>
    private static void AddIptcValue(Dictionary<string, string> values, string tagKey, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            values[tagKey] = value.Trim();
        }
    }

    /// <summary>
    /// Selects the first tab whose string `Tag` matches exactly; if none matches, the selection is
    /// left unchanged.
    /// </summary>
    private void SelectTabByTag(string tag)
    {
        if (MetadataTabControl is null)
        {
            return;
        }

        foreach (var item in MetadataTabControl.Items)
        {
            if (item is TabItem tabItem && string.Equals(tabItem.Tag as string, tag, StringComparison.Ordinal))
            {
                MetadataTabControl.SelectedItem = tabItem;
                return;
            }
        }
    }

    #endregion

    /// <summary>
    /// Maps a <see cref="TabItem.Tag"/> value to the <c>sectionKey</c> used by
    /// <see cref="EnsureCurrentSingleSelectionSectionLoadedAsync"/>.
    /// A missing tag maps to the Exif section; unknown tags return <c>null</c>.
    /// </summary>
    private static string? ResolveTabSectionKey(string? tag) => tag switch
    {
        SingleSectionFile => SingleSectionFile,
        SingleSectionExif => SingleSectionExif,
        SingleSectionIptc => SingleSectionIptc,
        "Releases" => "Releases",
        "Stocks" => "Stocks",
        "AI" => "AI",
        null => SingleSectionExif,
        _ => null,
    };

    /// <summary>
    /// Below 1024, prints whole bytes, as in "512 B". Otherwise the value is divided by 1024 until
    /// it drops below 1024 or reaches TB. KB and MB use one decimal and GB or TB use two: 1536
    /// gives "1.5 KB", 5242880 gives "5.0 MB" and 3221225472 gives "3.00 GB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var suffixes = new[] { "KB", "MB", "GB", "TB" };
        double size = bytes;
        var suffixIndex = -1;
        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        return suffixIndex < 2
            ? $"{size:F1} {suffixes[Math.Max(0, suffixIndex)]}"
            : $"{size:F2} {suffixes[Math.Max(0, suffixIndex)]}";
    }

    #region Date / DateTime editing

    /// <summary>
    /// The caller's member name fills `name` when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one by the type's default
    /// equality.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }


    /// <summary>
    /// Acts only on editable date/time rows. An unparseable current value opens the picker at the
    /// current time, and cancelling returns null, which leaves the field untouched.
    /// </summary>
    private async void DateCalendarButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not MetadataDisplayItem { Field: { } field } || !field.IsEditableDateTimeField)
            return;

        DateTime? current = field.TryGetCurrentDateTime(out var parsed) ? parsed : null;
        var chosen = await ShowDateTimePickerAsync(current);
        if (chosen is { } value)
            field.SetDateValue(value);
    }

    private void DateRevertButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control
            && control.DataContext is MetadataDisplayItem { Field: { } field })
            field.RevertDateValue();
    }

    private void DateClearButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control
            && control.DataContext is MetadataDisplayItem { Field: { } field })
            field.ClearDateValue();
    }

    private async Task<DateTime?> ShowDateTimePickerAsync(DateTime? initial)
    {
        // Without an owning `Window`, returns null, which callers treat the same as a cancelled
        // dialog.
        if (TopLevel.GetTopLevel(this) is not Window owner) return null;

        var dialog = new SytaRio.App.Avalonia.Views.DateTimePickerDialog(initial ?? DateTime.Now);
        return await dialog.ShowDialog<DateTime?>(owner);
    }

    #endregion

    #region Place lookup

    /// <summary>
    /// True only when exactly one file is selected.
    /// </summary>
    public bool CanLocatePlaceHint => _currentFilePaths.Count == 1;

    private async void LocatePlaceButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_currentFilePaths.Count != 1)
        {
            return;
        }

        // Lookup of places is gated by the "geo" trial feature check; a refusal ends the click
        // silently.
        if (!await TrialFeatureGuard.EnsureAllowedAsync(TopLevel.GetTopLevel(this) as Window, "geo"))
        {
            return;
        }

        // The resolver is fetched from the app's service provider at click time; when none is
        // registered, a message is shown instead.
        var resolver = App.Services?.GetService<IGeoPlaceResolverService>();
        if (resolver is null)
        {
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_GeoPlace_Unavailable");
            return;
        }

        var path = _currentFilePaths[0];
        // A blank or missing file ends the click without any message.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        var fullPath = Path.GetFullPath(path);
        try
        {
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_GeoPlace_Resolving");
            // `ConfigureAwait(true)` resumes on the UI context, which `ApplyPlaceResolution` needs
            // because it updates bound rows and status text.
            var resolution = await resolver.ResolveAsync(fullPath, CancellationToken.None).ConfigureAwait(true);
            ApplyPlaceResolution(resolution);
        }
        catch (Exception ex)
        {
            AiStatusMessage = Localizer.TrFormat("MetadataDockPanel_GeoPlace_FailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Picks one of three outcomes: apply the place, explain why GPS could not be used, or report
    /// that nothing could be resolved.
    /// </summary>
    private void ApplyPlaceResolution(GeoPlaceResolutionResult resolution)
    {
        if (resolution.CanApplyPlace)
        {
            // Only the "PlaceHint" hint row is written. If that row is absent, the success message
            // is still shown.
            var row = AiHintFields.FirstOrDefault(row => row.Key == "PlaceHint");
            if (row is not null)
            {
                row.Value = resolution.Place;
            }

            AiStatusMessage = resolution.Source == GeoPlaceResolutionSource.Iptc
                ? "Place taken from the image's IPTC location fields."
                : "Place resolved from GPS coordinates.";
            return;
        }

        // This branch covers GPS data present without a geo runtime, and tells apart a pending
        // restart from a package that is not installed.
        if (resolution.HasGpsCoordinates && !resolution.GeoRuntimeAvailable)
        {
            AiStatusMessage = resolution.RestartRequired
                ? "A GeoContext package changed — restart the app to enable place lookup."
                : "Install a GeoContext package (Settings → GeoContext) to resolve places from GPS.";
            return;
        }

        AiStatusMessage = resolution.HasAnyLocationData
            ? "Could not resolve a place name for this image's location."
            : "This image has no GPS or location data to resolve.";
    }

    #endregion

    #region Search field insertion

    public bool IsSearchActive
    {
        get => GetValue(IsSearchActiveProperty);
        set => SetValue(IsSearchActiveProperty, value);
    }

    public event EventHandler<SearchFieldInsertionEventArgs>? SearchFieldInsertionRequested;

    /// <summary>
    /// Opens the field menu on the row and marks the event handled, which suppresses any other
    /// context menu for it.
    /// </summary>
    private void FieldRow_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not MetadataDisplayItem { Field: { } field })
            return;

        var menu = BuildFieldMenu(field);
        if (menu is null)
            return;

        menu.ShowAt(control, true);
        e.Handled = true;
    }

    /// <summary>
    /// A field without a search code gets a single disabled notice. Otherwise the menu offers:
    /// insert a field template, optionally insert the field's value, insert a presence test,
    /// optionally insert a grouped alias, and copy the field code.
    /// </summary>
    private MenuFlyout BuildFieldMenu(MetadataFieldItem field)
    {
        var code = MetadataFieldCodes.ForTag(field.Section, field.TagKey);
        if (code is null)
        {
            return new MenuFlyout
            {
                ItemsSource = new[]
                {
                    new MenuItem
                    {
                        Header = Localizer.Tr("MetadataDockPanel_Search_FieldNotSearchable"),
                        IsEnabled = false,
                    },
                },
            };
        }

        var items = new List<MenuItem>
        {
            NewItem(Localizer.Tr("MetadataDockPanel_Search_InsertField"), SearchExpressionPrinter.PrintFieldTemplate(code), IsSearchActive),
        };

        // The value item appears only when the field has a search value. Its label shows the
        // editable value shortened. It is enabled only while search is active, the value could be
        // printed, and the printed text parses.
        var searchValue = field.SearchValue;
        var editableValue = field.EditableValue;
        if (!string.IsNullOrWhiteSpace(searchValue))
        {
            var printed = SearchExpressionPrinter.TryPrintFieldValue(code, searchValue, out var valueInsertion);
            items.Add(NewItem(
                Localizer.TrFormat("MetadataDockPanel_Search_InsertValueFormat", Shorten(editableValue)),
                valueInsertion,
                IsSearchActive && printed && SearchExpressionPrinter.ParsesCleanly(valueInsertion.Text)));
        }

        // The presence item inserts the bare printed field code.
        items.Add(NewItem(
            Localizer.Tr("MetadataDockPanel_Search_InsertPresence"),
            new SearchFieldInsertion(SearchExpressionPrinter.PrintFieldCode(code), SearchExpressionPrinter.PrintFieldCode(code).Length, 0),
            IsSearchActive));

        // Added only when the field has a grouped alias code.
        var groupedCode = MetadataFieldCodes.ForTagGroupedAlias(field.Section, field.TagKey);
        if (groupedCode is not null)
        {
            items.Add(NewItem(
                Localizer.TrFormat("MetadataDockPanel_Search_InsertGroupedFormat", SearchExpressionPrinter.PrintFieldCode(groupedCode)),
                SearchExpressionPrinter.PrintFieldTemplate(groupedCode),
                IsSearchActive));
        }

        var copyItem = new MenuItem
        {
            Header = Localizer.Tr("MetadataDockPanel_Search_CopyCode"),
        };
        // Copying the code does not depend on `IsSearchActive`, so this item stays enabled.
        var copyText = SearchExpressionPrinter.PrintFieldCode(code);
        copyItem.Click += async (_, _) => await CopyToClipboardAsync(copyText);
        items.Add(copyItem);

        return new MenuFlyout { ItemsSource = items };
    }

    private MenuItem NewItem(string header, SearchFieldInsertion insertion, bool enabled)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
        };
        // A click only raises `SearchFieldInsertionRequested`; whoever listens must apply the
        // insertion to the search text.
        item.Click += (_, _) => SearchFieldInsertionRequested?.Invoke(this, new SearchFieldInsertionEventArgs(insertion));
        return item;
    }

    /// <summary>
    /// With no top-level clipboard, nothing is copied. Otherwise the text is set as plain text and
    /// then flushed to the clipboard.
    /// </summary>
    private async Task CopyToClipboardAsync(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        var item = new DataTransferItem();
        item.Set(DataFormat.Text, text);
        var transfer = new DataTransfer();
        transfer.Add(item);
        await clipboard.SetDataAsync(transfer);
        await clipboard.FlushAsync();
    }

    /// <summary>
    /// Collapses line breaks to spaces, trims, and cuts text longer than 40 characters to its first
    /// 40 followed by "…"; a 50-character value becomes 40 characters plus the ellipsis.
    /// </summary>
    private static string Shorten(string value)
    {
        var singleLine = value.ReplaceLineEndings(" ").Trim();
        return singleLine.Length > 40 ? singleLine.Substring(0, 40) + "…" : singleLine;
    }

    #endregion
}

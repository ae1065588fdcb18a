/*
 * Builds AI prompt inputs from stored metadata drafts and keeps the place, object and prompt hint
 * fields in step with the selection and the UI. Place hints come from a geo resolver, and the
 * result for a single selected file is cached in _currentPlaceResolution. SetProperty and
 * OnPropertyChanged route each property change to persistence, validation or batch-summary
 * refreshes. The rest of the file builds code-only modal dialogs and looks up localized strings,
 * using a local fallback table when no translation is found.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Copies every listed field of the draft into a new instance and replaces only QualityResult,
    /// so the passed draft is left as it was; a null qualityResult gives a copy with no quality
    /// result.
    /// </summary>
    internal static StoredAiMetadataDraft CreateStoredDraftWithQualityResult(
        StoredAiMetadataDraft draft,
        MetadataQualityResult? qualityResult)
    {
        return new StoredAiMetadataDraft
        {
            Version = draft.Version,
            Prompt = draft.Prompt,
            Result = draft.Result,
            RawRequest = draft.RawRequest,
            RawResponse = draft.RawResponse,
            ParsedStructuredOutput = draft.ParsedStructuredOutput,
            GeneratedAtUtc = draft.GeneratedAtUtc,
            ErrorMessage = draft.ErrorMessage,
            ErrorOccurredAtUtc = draft.ErrorOccurredAtUtc,
            QualityResult = qualityResult,
        };
    }

    private static PromptContext BuildStoredDraftPromptContext(
        string filePath,
        StoredAiMetadataDraft draft,
        PromptAutoContext autoContext,
        AutoContextResult? structuredAutoContext)
    {
        // FileInfo does not throw for a missing file; Exists is checked so a missing file gives a
        // null size instead of an exception from Length.
        var fileInfo = new FileInfo(filePath);
        return new PromptContext
        {
            ImageInfo = new PromptImageInfo
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
                Extension = Path.GetExtension(filePath),
                MediaKind = ResolvePromptMediaKind(filePath),
                FileSizeBytes = fileInfo.Exists ? fileInfo.Length : null,
            },
            AutoContext = autoContext,
            StructuredAutoContext = structuredAutoContext,
            UserHint = BuildStoredDraftUserHint(draft.Prompt),
            AiMode = draft.Prompt.AiMode,
        };
    }

    /// <summary>
    /// Rebuilds a generation result from the stored draft. Blank keywords are filtered out before
    /// Select, so Position counts only kept keywords: ["Sea", " ", "Beach "] gives positions 0 and
    /// 1 with normalized "sea" and "beach", while Text and Keyword keep the raw value, including
    /// any spaces.
    /// </summary>
    private static AiGenerationResult CreateStoredDraftGenerationResult(
        StoredAiMetadataDraft draft,
        FinalMetadata metadata)
    {
        return new AiGenerationResult
        {
            Prompt = draft.RawRequest,
            RawResponse = draft.RawResponse,
            ParsedStructuredOutput = draft.ParsedStructuredOutput,
            Metadata = metadata,
            KeywordCandidates = draft.Result.Keywords
                .Where(static keyword => !string.IsNullOrWhiteSpace(keyword))
                .Select(static (keyword, index) => new KeywordCandidate
                {
                    Text = keyword,
                    NormalizedText = keyword.Trim().ToLowerInvariant(),
                    Source = "stored-draft",
                    InitialWeight = 1.0,
                    Position = index,
                    Keyword = keyword,
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// A positive stored count is clamped to 5..49, so 3 becomes 5, 60 becomes 49 and 20 stays 20;
    /// zero or a negative count means 40.
    /// </summary>
    private static int ResolveStoredDraftTargetKeywordCount(StoredAiMetadataDraft draft)
        => draft.Prompt.KeywordsCount > 0
            ? Math.Clamp(draft.Prompt.KeywordsCount, 5, 49)
            : 40;

    /// <summary>
    /// Joins the non-blank hints in place, object, prompt order with ". ": place " Paris ", object
    /// null and prompt "sunset" give "Paris. sunset". Null when there is no prompt or every hint is
    /// blank.
    /// </summary>
    private static string? BuildStoredDraftUserHint(StoredAiMetadataPrompt? prompt)
    {
        if (prompt is null)
        {
            return null;
        }

        var parts = new[]
        {
            NormalizeOptionalText(prompt.PlaceHint),
            NormalizeOptionalText(prompt.ObjectHint),
            NormalizeOptionalText(prompt.PromptHint),
        }
        .Where(static part => !string.IsNullOrWhiteSpace(part))
        .ToArray();

        return parts.Length == 0 ? null : string.Join(". ", parts);
    }

    /// <summary>
    /// The extension is matched without its dot and in lower case, so "clip.MOV" gives "video"; no
    /// extension or any unlisted one gives "image".
    /// </summary>
    private static string ResolvePromptMediaKind(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return "image";
        }

        return extension.TrimStart('.').ToLowerInvariant() switch
        {
            "mp4" => "video",
            "mov" => "video",
            "avi" => "video",
            "mkv" => "video",
            "wmv" => "video",
            "webm" => "video",
            _ => "image",
        };
    }

    private static string? NormalizeOptionalText(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Writes the backing fields directly instead of using the property setters, so SetProperty's
    /// persistence scheduling does not run, and raises PropertyChanged only for fields whose text
    /// changed under ordinal comparison. _isApplyingPromptSettings stays set while those
    /// notifications fire. Its earlier value is restored in finally, which keeps nested calls
    /// correct and also holds when a handler throws.
    /// </summary>
    private void ApplySelectionPromptHintsToUi(
        string placeHint,
        string objectHint,
        string promptHint,
        bool isAutoResolvedPlace)
    {
        var previousApplyingState = _isApplyingPromptSettings;
        _isApplyingPromptSettings = true;

        try
        {
            if (!string.Equals(_placeHintText, placeHint, StringComparison.Ordinal))
            {
                _placeHintText = placeHint;
                OnPropertyChanged(nameof(PlaceHintText));
            }

            if (!string.Equals(_objectHintText, objectHint, StringComparison.Ordinal))
            {
                _objectHintText = objectHint;
                OnPropertyChanged(nameof(ObjectHintText));
            }

            if (!string.Equals(_promptHintText, promptHint, StringComparison.Ordinal))
            {
                _promptHintText = promptHint;
                OnPropertyChanged(nameof(PromptHintText));
            }

            // Set even when none of the texts changed.
            _isPlaceHintAutoResolved = isAutoResolvedPlace;
        }
        finally
        {
            _isApplyingPromptSettings = previousApplyingState;
        }
    }

    /// <summary>
    /// An auto-resolved place is reported as null, so only a place the user set or confirmed counts
    /// as persistable; the placeholder text is also reduced to null by NormalizeUiHint.
    /// </summary>
    private string? GetPersistablePlaceHint()
        => _isPlaceHintAutoResolved ? null : NormalizeUiHint(PlaceHintText);

    /// <summary>
    /// Trims the value and maps the localized multiple-values placeholder, matched
    /// case-insensitively, to null so it is never taken as a real hint.
    /// </summary>
    private static string? NormalizeUiHint(string? value)
    {
        var normalized = NormalizeOptionalText(value);
        return string.Equals(normalized, L(MultipleValuesPlaceholderResourceKey), StringComparison.OrdinalIgnoreCase) ? null : normalized;
    }

    /// <summary>
    /// True only when the trimmed text equals the placeholder. NormalizeUiHint returns null for
    /// that same text, so this flag is what tells a placeholder apart from an empty field.
    /// </summary>
    private static bool ShouldPreserveUiHint(string? value)
        => string.Equals(value?.Trim(), L(MultipleValuesPlaceholderResourceKey), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares FileId position by position, so the same files in a different order count as a
    /// different selection.
    /// </summary>
    private bool MatchesCurrentSelection(IReadOnlyList<AttributionSourceFile> selectionSnapshot)
    {
        if (_selection.Count != selectionSnapshot.Count)
        {
            return false;
        }

        for (var index = 0; index < _selection.Count; index++)
        {
            if (_selection[index].FileId != selectionSnapshot[index].FileId)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True only if the selection and all three hints still equal values captured earlier. Each
    /// hint is checked both as its normalized value and as its placeholder flag, and the place is
    /// read through GetPersistablePlaceHint, so an auto-resolved place compares as null. Any
    /// selection change or hint edit since the capture gives false.
    /// </summary>
    private bool MatchesCurrentSelectionPromptSnapshot(
        IReadOnlyList<AttributionSourceFile> selectionSnapshot,
        string? placeHint,
        bool preservePlaceHint,
        string? objectHint,
        bool preserveObjectHint,
        string? promptHint,
        bool preservePromptHint)
        => MatchesCurrentSelection(selectionSnapshot)
            && string.Equals(GetPersistablePlaceHint(), placeHint, StringComparison.Ordinal)
            && ShouldPreserveUiHint(PlaceHintText) == preservePlaceHint
            && string.Equals(NormalizeUiHint(ObjectHintText), objectHint, StringComparison.Ordinal)
            && ShouldPreserveUiHint(ObjectHintText) == preserveObjectHint
            && string.Equals(NormalizeUiHint(PromptHintText), promptHint, StringComparison.Ordinal)
            && ShouldPreserveUiHint(PromptHintText) == preservePromptHint;

    /// <summary>
    /// Reduces one hint across several drafts to a display value. Values are trimmed, blanks become
    /// null, and duplicates are removed. "Paris" and " Paris " collapse into one value and show as
    /// "Paris". Nothing, or only blanks, gives an empty string. ["Paris", null] leaves two distinct
    /// entries and shows the placeholder.
    /// </summary>
    private static string GetStoredPromptDisplayValue(
        IReadOnlyList<StoredAiMetadataDraft> drafts,
        Func<StoredAiMetadataDraft, string?> selector)
    {
        var normalizedValues = drafts
            .Select(selector)
            .Select(NormalizeStoredHint)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (normalizedValues.Count == 0 || (normalizedValues.Count == 1 && normalizedValues[0] is null))
        {
            return string.Empty;
        }

        return normalizedValues.Count == 1
            ? normalizedValues[0] ?? string.Empty
            : L(MultipleValuesPlaceholderResourceKey);
    }

    private static string? NormalizeStoredHint(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Place lookup only runs for exactly one selected file that exists on disk; otherwise the
    /// cache is cleared and CanLocatePlaceHint is raised. ResolvePlaceForFileAsync fills the cache
    /// itself when the selection still matches.
    /// </summary>
    private async Task RefreshPlaceResolutionAsync(CancellationToken ct = default)
    {
        if (_selection.Count != 1)
        {
            _currentPlaceResolution = null;
            OnPropertyChanged(nameof(CanLocatePlaceHint));
            return;
        }

        var filePath = _selection[0].FilePath;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            _currentPlaceResolution = null;
            OnPropertyChanged(nameof(CanLocatePlaceHint));
            return;
        }

        var normalizedPath = Path.GetFullPath(filePath);
        try
        {
            await ResolvePlaceForFileAsync(normalizedPath, ct);
            // A cancelled token skips the final notification even if the lookup itself finished.
            if (ct.IsCancellationRequested)
            {
                return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // Any other failure is swallowed; the cache is cleared and the notification below
            // still runs.
            _currentPlaceResolution = null;
        }

        OnPropertyChanged(nameof(CanLocatePlaceHint));
    }

    /// <summary>
    /// Resolves a place and reports the outcome in QueueStatusText. With an applicable place it can
    /// write the place into the UI, names IPTC or geo as the source, and returns the place. GPS
    /// data without a geo runtime gives a restart or install message. Otherwise the message tells
    /// whether any location data was found. A blank or missing path returns null and leaves the
    /// status unchanged.
    /// </summary>
    private async Task<string?> TryResolvePlaceForFileAsync(
        string? filePath,
        bool persistResolvedValue,
        bool updateUi,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        var normalizedPath = Path.GetFullPath(filePath);
        var result = await ResolvePlaceForFileAsync(normalizedPath, ct);
        if (result.CanApplyPlace)
        {
            if (updateUi)
            {
                // persistResolvedValue decides whether the place becomes a user-owned, saved hint
                // or stays marked as auto-resolved.
                SetPlaceHintTextValue(result.Place, persistResolvedValue);
            }

            QueueStatusText = result.Source == GeoPlaceResolutionSource.Iptc
                ? L("AiAttributionWindow_PlaceResolution_Iptc")
                : L("AiAttributionWindow_PlaceResolution_Geo");
            return result.Place;
        }

        if (result.HasGpsCoordinates && !result.GeoRuntimeAvailable)
        {
            QueueStatusText = result.RestartRequired
                ? L("AiAttributionWindow_PlaceResolution_RestartRequired")
                : L("AiAttributionWindow_PlaceResolution_InstallGeo");
            return null;
        }

        QueueStatusText = result.HasAnyLocationData
            ? L("AiAttributionWindow_PlaceResolution_NoPlace")
            : L("AiAttributionWindow_PlaceResolution_NoLocation");
        return null;
    }

    /// <summary>
    /// Same lookup as TryResolvePlaceForFileAsync, but it neither touches the UI nor sets status
    /// text.
    /// </summary>
    private async Task<string?> TryGetAutoResolvedPlaceHintAsync(
        string? filePath,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        var normalizedPath = Path.GetFullPath(filePath);
        var result = await ResolvePlaceForFileAsync(normalizedPath, ct);
        return result.CanApplyPlace ? result.Place : null;
    }

    /// <summary>
    /// The cache is reused only when exactly one file is selected and its full path matches,
    /// compared case-insensitively. After the resolver call the selection is checked again, because
    /// it may change during the await. The result is stored only if the same single file is still
    /// selected, so a late result cannot fill the cache for another file. Results for other paths
    /// are returned but not cached.
    /// </summary>
    private async Task<GeoPlaceResolutionResult> ResolvePlaceForFileAsync(
        string normalizedPath,
        CancellationToken ct)
    {
        if (_currentPlaceResolution is not null
            && _selection.Count == 1
            && string.Equals(Path.GetFullPath(_selection[0].FilePath), normalizedPath, StringComparison.OrdinalIgnoreCase))
        {
            return _currentPlaceResolution;
        }

        var result = await _geoPlaceResolverService.ResolveAsync(normalizedPath, ct);
        if (_selection.Count == 1 && string.Equals(Path.GetFullPath(_selection[0].FilePath), normalizedPath, StringComparison.OrdinalIgnoreCase))
        {
            _currentPlaceResolution = result;
            OnPropertyChanged(nameof(CanLocatePlaceHint));
        }

        return result;
    }

    /// <summary>
    /// With persistResolvedValue the auto flag is cleared before the setter runs, so the value is
    /// treated as user-entered. If the place was auto-resolved before and the field now holds
    /// exactly this value, a persist is scheduled as well. This covers the case where a setter
    /// seeing no text change would schedule nothing, leaving a place that GetPersistablePlaceHint
    /// excluded until now unsaved.
    /// </summary>
    private void SetPlaceHintTextValue(string? value, bool persistResolvedValue)
    {
        if (persistResolvedValue)
        {
            var wasAutoResolved = _isPlaceHintAutoResolved;
            _isPlaceHintAutoResolved = false;
            PlaceHintText = value;
            if (wasAutoResolved && string.Equals(_placeHintText, value, StringComparison.Ordinal))
            {
                ScheduleSelectionPromptHintsPersist();
            }
            return;
        }

        // Without persistence the text is set under the applying flag, and the auto flag is set
        // afterwards. This keeps GetPersistablePlaceHint returning null for the place.
        var previousApplyingState = _isApplyingPromptSettings;
        _isApplyingPromptSettings = true;
        try
        {
            PlaceHintText = value;
            _isPlaceHintAutoResolved = true;
        }
        finally
        {
            _isApplyingPromptSettings = previousApplyingState;
        }
    }

    /// <summary>
    /// SetProperty persists changes to these names as shared prompt settings. The retry and top-up
    /// counts are also batch properties, so they refresh the batch summaries too.
    /// </summary>
    private static bool IsSharedPromptSettingsProperty(string? propertyName)
        => propertyName is nameof(KeywordsCountText)
            or nameof(MaxTokensText)
            or nameof(SelectedStyle)
            or nameof(ModelRetryRequestsText)
            or nameof(SingleWordKeywordsOnly)
            or nameof(KeywordTopUpRequestsText)
            or nameof(LanguageText)
            or nameof(SelectedTone)
            or nameof(RequiredKeywordsText)
            or nameof(ExcludedKeywordsText);

    /// <summary>
    /// Hint changes made through setters schedule a hint persist; ApplySelectionPromptHintsToUi
    /// bypasses this by writing the fields directly.
    /// </summary>
    private static bool IsSelectionPromptHintProperty(string? propertyName)
        => propertyName is nameof(PlaceHintText)
            or nameof(ObjectHintText)
            or nameof(PromptHintText);

    /// <summary>
    /// Changes to these edited fields and to the validation provider schedule a validation refresh
    /// for the selected item.
    /// </summary>
    private static bool IsSelectedItemValidationProperty(string? propertyName)
        => propertyName is nameof(EditedTitle)
            or nameof(EditedHeadline)
            or nameof(EditedKeywords)
            or nameof(EditedDescription)
            or nameof(EditedPrimaryCategory)
            or nameof(EditedSupplementalCategories)
            or nameof(SelectedValidationProvider);

    /// <summary>
    /// Any notification for these names also raises the five batch summary texts from
    /// OnPropertyChanged.
    /// </summary>
    private static bool IsBatchWorkflowProperty(string? propertyName)
        => propertyName is nameof(IsPerImageMode)
            or nameof(ModelRetryRequestsText)
            or nameof(KeywordTopUpRequestsText)
            or nameof(ModerateBeforeApplying)
            or nameof(SelectionSummary);

    /// <summary>
    /// Unparseable text uses the fallback, and the result is never below 0: "-3" gives 0, "abc"
    /// with fallback 5 gives 5, and fallback -1 gives 0.
    /// </summary>
    private static int ParseNonNegativeInt(string? text, int fallback)
        => int.TryParse(text, out var value)
            ? Math.Max(0, value)
            : Math.Max(0, fallback);

    /// <summary>
    /// Invokes PropertyChanged directly instead of OnPropertyChanged, so the summary names are not
    /// checked against the batch list again.
    /// </summary>
    private void RaiseBatchWorkflowProperties()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatchModeSummaryText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatchModeDescriptionText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatchWorkloadSummaryText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatchModerationSummaryText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatchQueueSummaryText)));
    }


    /// <summary>
    /// Uses the default equality comparer; an unchanged value returns false and raises nothing.
    /// Otherwise it notifies first and then runs at most one scheduler, picked by the first
    /// category that matches.
    /// </summary>
    private bool SetProperty<T>(
        ref T field,
        T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        if (IsSharedPromptSettingsProperty(propertyName))
        {
            SchedulePromptSettingsPersist();
        }
        else if (IsSelectionPromptHintProperty(propertyName))
        {
            ScheduleSelectionPromptHintsPersist();
        }
        else if (IsSelectedItemValidationProperty(propertyName))
        {
            ScheduleSelectedItemValidationRefresh();
        }

        return true;
    }

    /// <summary>
    /// Every raise for a batch property, whether from SetProperty, ApplySelectionPromptHintsToUi or
    /// a direct call, also refreshes the derived batch summaries.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (IsBatchWorkflowProperty(propertyName))
        {
            RaiseBatchWorkflowProperties();
        }
    }

    private Task ShowInfoAsync(string message, string title)
        => ShowMessageDialogAsync(message, title, confirm: false);

    private Task<bool> ShowConfirmAsync(string message, string title)
        => ShowMessageDialogAsync(message, title, confirm: true);

    /// <summary>
    /// result is captured by the button closures, and only OK in confirm mode sets it to true, so
    /// Cancel, Escape or closing the window returns false. dialog is declared before the buttons
    /// because their closures refer to it. They run only after ShowDialog starts, when it is
    /// already assigned.
    /// </summary>
    private async Task<bool> ShowMessageDialogAsync(string message, string title, bool confirm)
    {
        var result = false;
        Window? dialog = null;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };

        if (confirm)
        {
            buttons.Children.Add(BuildDialogButton("Cancel", () => dialog!.Close(), isCancel: true));
            buttons.Children.Add(BuildDialogButton("OK", () =>
            {
                result = true;
                dialog!.Close();
            }, isDefault: true));
        }
        else
        {
            // In info mode the single OK is both default and cancel, so Enter and Escape both
            // close the dialog.
            buttons.Children.Add(BuildDialogButton("OK", () => dialog!.Close(), isDefault: true, isCancel: true));
        }

        dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            MinHeight = 150,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = this.FindResource("AppWindowBackgroundBrush") as IBrush ?? Brushes.Black,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    buttons,
                },
            },
        };

        // Waits until the dialog closes, so result already holds the button choice when it is
        // read.
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// IsDefault and IsCancel let Enter and Escape trigger the button, which runs the same onClick
    /// as a click.
    /// </summary>
    private static Button BuildDialogButton(string text, Action onClick, bool isDefault = false, bool isCancel = false)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 96,
            Padding = new Thickness(14, 6),
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A lookup result equal to the key itself is treated as missing, and the Strings table is
    /// tried next. If that table has no entry, the key is returned as it is.
    /// </summary>
    private static string L(string key)
    {
        var localized = Localizer.Instance[key];
        return string.Equals(localized, key, StringComparison.Ordinal) && Strings.TryGetValue(key, out var fallback)
            ? fallback
            : localized;
    }

    /// <summary>
    /// Formats with the localizer's current culture after L, so placeholders in fallback strings
    /// are filled in too.
    /// </summary>
    private static string LF(string key, params object[] args)
        => string.Format(Localizer.Instance.CurrentCulture, L(key), args);
}

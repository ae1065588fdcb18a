/*
 * Handles actions on the selected queue item and job, the custom window chrome, and the load and
 * save cycle of shared prompt settings and per-file prompt hints. Shared settings are read once
 * through the navigation state service and pushed into the UI properties.
 * `_isApplyingPromptSettings` and `_hasLoadedPromptSettings` keep those assignments, and any edit
 * made before loading finishes, from being written back. Later edits are saved after a 300 ms
 * debounce that restarts on every change. Place, object and prompt hints live in each file's AI
 * metadata draft in the catalog service. `_selectionPromptHintsDirty` tracks unsaved hint edits,
 * which are saved from a captured snapshot by a debounced path or a background path.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.TextInput;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SytaRio.AI;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Serilog;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Does nothing without a selected item. The originals notice is checked against `SelectedJob`,
    /// not the item's own job, and a refusal there cancels the regeneration. After the moderation
    /// service finishes, the whole view is reloaded through `RefreshAllAsync`.
    /// </summary>
    private async Task RegenerateSelectedItemAsync()
    {
        if (SelectedItem is null)
        {
            return;
        }

        if (WritesToFilesAutomatically(SelectedJob) &&
            !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        await _moderationService.RegenerateAsync(SelectedItem.JobId, SelectedItem.FileId);
        await RefreshAllAsync();
    }

    /// <summary>
    /// Also requires `CanRetrySameModelSelectedItem`, and applies the same originals-notice guard
    /// as `RegenerateSelectedItemAsync`.
    /// </summary>
    private async Task RetrySelectedItemSameModelAsync()
    {
        if (!CanRetrySameModelSelectedItem || SelectedItem is null)
        {
            return;
        }

        if (WritesToFilesAutomatically(SelectedJob) &&
            !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        // Failed, Cancelled and Skipped items are sent back through the queue service as a
        // one-file retry. Any other status falls through to the moderation service's regenerate.
        // For example, a Skipped item is requeued, while an item in any other status is
        // regenerated in place.
        var isQueueItem = SelectedItem.Status == AttributionItemStatus.Failed ||
                          SelectedItem.Status == AttributionItemStatus.Cancelled ||
                          SelectedItem.Status == AttributionItemStatus.Skipped;
        if (isQueueItem)
        {
            await _queueService.RetryItemsAsync(SelectedItem.JobId, [SelectedItem.FileId]);
        }
        else
        {
            await _moderationService.RegenerateAsync(SelectedItem.JobId, SelectedItem.FileId);
        }

        await RefreshAllAsync();
    }

    /// <summary>
    /// Cancels the whole selected job by id, not just the selected item, then reloads everything.
    /// </summary>
    private async void CancelSelectedJobButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedJob is null)
        {
            return;
        }

        await _queueService.CancelJobAsync(SelectedJob.JobId);
        await RefreshAllAsync();
    }

    /// <summary>
    /// The local AI configuration reload completes before the full refresh starts.
    /// </summary>
    private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        await RefreshLocalAiConfigurationAsync();
        await RefreshAllAsync();
    }

    private async void ResetSelectionAiResultsButton_Click(object? sender, RoutedEventArgs e)
    {
        await ResetSelectionAiResultsAsync();
    }

    /// <summary>
    /// Only a left-button press starts a window drag. `BeginMoveDrag` hands the move over to the
    /// platform.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Every state other than Maximized, including Minimized, switches to Maximized. Only Maximized
    /// switches back to Normal.
    /// </summary>
    private void MaximizeRestoreButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    /// <summary>
    /// The log records the selection size and whether hint edits are still unsaved at the moment of
    /// closing. This handler itself saves nothing before `Close`.
    /// </summary>
    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Log.Information("[AI-CLOSE] Close button clicked. SelectionItems={SelectionItems} DirtyPromptHints={DirtyPromptHints}",
            _selection.Count,
            _selectionPromptHintsDirty);
        Close();
    }

    /// <summary>
    /// Paths are taken from the current selection with blanks dropped and case-insensitive
    /// duplicates merged. For example, "A.jpg", "a.JPG" and an empty path give one file. An empty
    /// result or a declined confirmation leaves every draft untouched.
    /// </summary>
    private async Task ResetSelectionAiResultsAsync()
    {
        var filePaths = _selection
            .Select(item => item.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (filePaths.Count == 0)
        {
            return;
        }

        // `ConfigureAwait(true)` keeps the continuations on the UI context, because UI-bound state
        // is read and updated after these awaits.
        if (!await ShowConfirmAsync(
                LF("AiAttributionWindow_Action_ResetAiResults_Confirm_Format", filePaths.Count, Environment.NewLine),
                L("AiAttributionWindow_Action_ResetAiResults_Title")).ConfigureAwait(true))
        {
            return;
        }

        // Both maps use the same case-insensitive comparer as the path list, so each key matches
        // one entry in `filePaths`.
        var draftPresence = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var errorPresence = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Files are processed one at a time. The generated state is cleared while the prompt part
        // of the draft is kept, and the draft is saved back.
        foreach (var filePath in filePaths)
        {
            var existing = await _catalogService.GetAiMetadataDraftAsync(filePath).ConfigureAwait(true);
            var updatedDraft = AiPromptDraftHelper.ClearGeneratedStatePreservingPrompt(existing);
            await _catalogService.SaveAiMetadataDraftAsync(filePath, updatedDraft).ConfigureAwait(true);
            // A null draft from the helper counts as having neither values nor an error.
            draftPresence[filePath] = updatedDraft?.Result.HasAnyValues == true;
            errorPresence[filePath] = updatedDraft?.HasError == true;
        }

        // Badges are raised before the hints and lists reload, so the previews reflect the cleared
        // drafts.
        RaisePreviewBadgeStateChanged(filePaths, draftPresence, errorPresence);
        await LoadSelectionPromptHintsAsync().ConfigureAwait(true);
        await RefreshAllAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// `_hasLoadedPromptSettings` is set only after the UI is filled. Until then, the save and
    /// schedule methods skip, so default UI text cannot overwrite the stored settings. If loading
    /// throws, the flag stays false and saving stays disabled.
    /// </summary>
    private async Task LoadPromptSettingsAsync(CancellationToken ct = default)
    {
        var settings = await _navigationStateService.GetAttributionPromptSettingsAsync(ct).ConfigureAwait(true);
        ApplyPromptSettingsToUi(settings);
        _hasLoadedPromptSettings = true;
    }

    /// <summary>
    /// While `_isApplyingPromptSettings` is true, `SchedulePromptSettingsPersist` and
    /// `ScheduleSelectionPromptHintsPersist` return early, so these assignments do not queue saves.
    /// The `finally` block clears the flag even if a setter throws.
    /// </summary>
    private void ApplyPromptSettingsToUi(AttributionPromptSettings settings)
    {
        _isApplyingPromptSettings = true;
        try
        {
            // The Effective values are shown rather than the raw ones, and they are formatted with
            // the current culture.
            KeywordsCountText = settings.EffectiveKeywordsCount.ToString();
            MaxTokensText = settings.EffectiveMaxTokens.ToString();
            ModelRetryRequestsText = settings.EffectiveModelRetryRequests.ToString();
            KeywordTopUpRequestsText = settings.EffectiveKeywordTopUpRequests.ToString();
            LanguageText = settings.Language;
            SelectedStyle = settings.Style;
            SelectedTone = settings.Tone;
            // A null list of required or excluded keywords is shown as an empty text box.
            RequiredKeywordsText = settings.RequiredKeywords ?? string.Empty;
            ExcludedKeywordsText = settings.ExcludedKeywords ?? string.Empty;
            SingleWordKeywordsOnly = settings.SingleWordKeywordsOnly;
        }
        finally
        {
            _isApplyingPromptSettings = false;
        }
    }

    /// <summary>
    /// Text that does not parse falls back to the defaults: 40 keywords, 4800 max tokens, 2 model
    /// retries and 0 top-up requests. For example, "abc" or an empty box gives 40. "-5" parses as
    /// -5, since no range is applied here. A blank language becomes "English", and any other
    /// language is trimmed. A non-null normalized `overridePlaceHint` wins over `PlaceHintText`.
    /// </summary>
    private AttributionPromptSettings BuildPromptSettingsFromUi(string? overridePlaceHint = null)
    {
        var keywordsCount = int.TryParse(KeywordsCountText, out var parsedKeywords)
            ? parsedKeywords
            : 40;
        var maxTokens = int.TryParse(MaxTokensText, out var parsedMaxTokens)
            ? parsedMaxTokens
            : 4800;
        var modelRetryRequests = int.TryParse(ModelRetryRequestsText, out var parsedModelRetryRequests)
            ? parsedModelRetryRequests
            : 2;
        var keywordTopUpRequests = int.TryParse(KeywordTopUpRequestsText, out var parsedKeywordTopUpRequests)
            ? parsedKeywordTopUpRequests
            : 0;

        return new AttributionPromptSettings
        {
            KeywordsCount = keywordsCount,
            MaxTokens = maxTokens,
            ModelRetryRequests = modelRetryRequests,
            KeywordTopUpRequests = keywordTopUpRequests,
            SingleWordKeywordsOnly = SingleWordKeywordsOnly,
            Language = string.IsNullOrWhiteSpace(LanguageText) ? "English" : LanguageText.Trim(),
            Style = SelectedStyle,
            Tone = SelectedTone,
            RequiredKeywords = NormalizeOptionalText(RequiredKeywordsText),
            ExcludedKeywords = NormalizeOptionalText(ExcludedKeywordsText),
            PlaceHint = NormalizeUiHint(overridePlaceHint) ?? NormalizeUiHint(PlaceHintText),
            ObjectHint = NormalizeUiHint(ObjectHintText),
            PromptHint = NormalizeUiHint(PromptHintText)
        };
    }

    /// <summary>
    /// Same parsing and defaults as `BuildPromptSettingsFromUi`, but with all three hints set to
    /// null. Only this version is saved as the shared settings, so per-file hints never enter the
    /// shared store.
    /// </summary>
    private AttributionPromptSettings BuildSharedPromptSettingsFromUi()
    {
        var keywordsCount = int.TryParse(KeywordsCountText, out var parsedKeywords)
            ? parsedKeywords
            : 40;
        var maxTokens = int.TryParse(MaxTokensText, out var parsedMaxTokens)
            ? parsedMaxTokens
            : 4800;
        var modelRetryRequests = int.TryParse(ModelRetryRequestsText, out var parsedModelRetryRequests)
            ? parsedModelRetryRequests
            : 2;
        var keywordTopUpRequests = int.TryParse(KeywordTopUpRequestsText, out var parsedKeywordTopUpRequests)
            ? parsedKeywordTopUpRequests
            : 0;

        return new AttributionPromptSettings
        {
            KeywordsCount = keywordsCount,
            MaxTokens = maxTokens,
            ModelRetryRequests = modelRetryRequests,
            KeywordTopUpRequests = keywordTopUpRequests,
            SingleWordKeywordsOnly = SingleWordKeywordsOnly,
            Language = string.IsNullOrWhiteSpace(LanguageText) ? "English" : LanguageText.Trim(),
            Style = SelectedStyle,
            Tone = SelectedTone,
            RequiredKeywords = NormalizeOptionalText(RequiredKeywordsText),
            ExcludedKeywords = NormalizeOptionalText(ExcludedKeywordsText),
            PlaceHint = null,
            ObjectHint = null,
            PromptHint = null
        };
    }

    /// <summary>
    /// Each call cancels and disposes the pending token and starts a fresh 300 ms wait. For
    /// example, five keystrokes 100 ms apart produce a single save, 300 ms after the last
    /// keystroke.
    /// </summary>
    private void SchedulePromptSettingsPersist()
    {
        if (_isApplyingPromptSettings || !_hasLoadedPromptSettings)
        {
            return;
        }

        _promptSettingsPersistCts?.Cancel();
        _promptSettingsPersistCts?.Dispose();
        _promptSettingsPersistCts = new CancellationTokenSource();
        var token = _promptSettingsPersistCts.Token;
        ObserveBackgroundTask(PersistPromptSettingsDebouncedAsync(token), "AI attribution window prompt settings persistence");
    }

    /// <summary>
    /// Cancellation by a newer call ends the wait silently. Every other exception is also absorbed
    /// here, so the task given to `ObserveBackgroundTask` always completes normally.
    /// </summary>
    private async Task PersistPromptSettingsDebouncedAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(300, ct).ConfigureAwait(true);
            await SavePromptSettingsNowAsync(ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Repeats the load guard for direct callers. What gets saved is the hint-free shared settings.
    /// </summary>
    private async Task SavePromptSettingsNowAsync(CancellationToken ct = default)
    {
        if (!_hasLoadedPromptSettings)
        {
            return;
        }

        var settings = BuildSharedPromptSettingsFromUi();
        await _navigationStateService.SaveAttributionPromptSettingsAsync(settings, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Nothing is queued while settings are being applied or when the selection is empty. Otherwise
    /// the dirty flag is set first. The selection and hint values are captured now, so a save that
    /// lands after the delay writes the edit to the files that were selected when it was made, even
    /// if the selection has changed since.
    /// </summary>
    private void ScheduleSelectionPromptHintsPersist()
    {
        if (_isApplyingPromptSettings || _selection.Count == 0)
        {
            return;
        }

        _selectionPromptHintsDirty = true;
        _selectionPromptHintsPersistCts?.Cancel();
        _selectionPromptHintsPersistCts?.Dispose();
        _selectionPromptHintsPersistCts = new CancellationTokenSource();
        var token = _selectionPromptHintsPersistCts.Token;
        var selectionSnapshot = _selection.ToList();
        // The place hint goes through `GetPersistablePlaceHint`, unlike the object and prompt
        // hints, which go through `NormalizeUiHint`.
        var placeHint = GetPersistablePlaceHint();
        var objectHint = NormalizeUiHint(ObjectHintText);
        var promptHint = NormalizeUiHint(PromptHintText);
        // When a preserve flag is true, the save keeps each file's stored value for that hint
        // instead of writing the UI value.
        var preservePlaceHint = ShouldPreserveUiHint(PlaceHintText);
        var preserveObjectHint = ShouldPreserveUiHint(ObjectHintText);
        var preservePromptHint = ShouldPreserveUiHint(PromptHintText);
        ObserveBackgroundTask(
            PersistSelectionPromptHintsDebouncedAsync(selectionSnapshot, placeHint, preservePlaceHint, objectHint, preserveObjectHint, promptHint, preservePromptHint, token),
            "AI attribution window selection prompt hints persistence");
    }

    /// <summary>
    /// Uses the same 300 ms debounce and exception handling as
    /// `PersistPromptSettingsDebouncedAsync`, but passes the captured values through unchanged.
    /// </summary>
    private async Task PersistSelectionPromptHintsDebouncedAsync(
        IReadOnlyList<AttributionSourceFile> selectionSnapshot,
        string? placeHint,
        bool preservePlaceHint,
        string? objectHint,
        bool preserveObjectHint,
        string? promptHint,
        bool preservePromptHint,
        CancellationToken ct)
    {
        try
        {
            await Task.Delay(300, ct).ConfigureAwait(true);
            await SaveSelectionPromptHintsNowAsync(selectionSnapshot, placeHint, preservePlaceHint, objectHint, preserveObjectHint, promptHint, preservePromptHint, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Saves immediately from the live selection and UI, using the same value choices as the
    /// scheduled path.
    /// </summary>
    private async Task SaveSelectionPromptHintsNowAsync(CancellationToken ct = default)
    {
        await SaveSelectionPromptHintsNowAsync(
            _selection.ToList(),
            GetPersistablePlaceHint(),
            ShouldPreserveUiHint(PlaceHintText),
            NormalizeUiHint(ObjectHintText),
            ShouldPreserveUiHint(ObjectHintText),
            NormalizeUiHint(PromptHintText),
            ShouldPreserveUiHint(PromptHintText),
            ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Captures the same values as `ScheduleSelectionPromptHintsPersist`, so a background save
    /// writes exactly what a debounced save would have written.
    /// </summary>
    private SelectionPromptHintsSnapshot CaptureSelectionPromptHintsSnapshot()
    {
        return new SelectionPromptHintsSnapshot(
            _selection.ToList(),
            GetPersistablePlaceHint(),
            ShouldPreserveUiHint(PlaceHintText),
            NormalizeUiHint(ObjectHintText),
            ShouldPreserveUiHint(ObjectHintText),
            NormalizeUiHint(PromptHintText),
            ShouldPreserveUiHint(PromptHintText));
    }

    /// <summary>
    /// Without unsaved hint edits this does nothing, so repeated calls do not start redundant
    /// saves.
    /// </summary>
    private void ScheduleSelectionPromptHintsSaveInBackground()
    {
        if (!_selectionPromptHintsDirty)
        {
            return;
        }

        ScheduleSelectionPromptHintsSaveInBackground(CaptureSelectionPromptHintsSnapshot());
    }

    /// <summary>
    /// The dirty flag is cleared before the save starts. If the save then fails, the flag stays
    /// false and the edits are not rescheduled by `ScheduleSelectionPromptHintsSaveInBackground`.
    /// </summary>
    private void ScheduleSelectionPromptHintsSaveInBackground(SelectionPromptHintsSnapshot snapshot)
    {
        _selectionPromptHintsDirty = false;
        Log.Information("[AI-CLOSE] Background save for selection prompt hints scheduled. SelectionItems={SelectionItems}",
            snapshot.Selection.Count);
        ObserveBackgroundTask(SaveSelectionPromptHintsInBackgroundAsync(snapshot), "AI attribution window background selection prompt hint save");
    }

    /// <summary>
    /// Runs with `CancellationToken.None`, so no debounce or window token can stop it. The elapsed
    /// time is logged on completion and on cancellation, and a failure is logged as a warning.
    /// </summary>
    private async Task SaveSelectionPromptHintsInBackgroundAsync(SelectionPromptHintsSnapshot snapshot)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            Log.Information("[AI-CLOSE] Background save for selection prompt hints started. SelectionItems={SelectionItems}",
                snapshot.Selection.Count);
            // `ConfigureAwait(false)` is used here because only logging and the stopwatch follow
            // this await.
            await SaveSelectionPromptHintsNowAsync(
                    snapshot.Selection,
                    snapshot.PlaceHint,
                    snapshot.PreservePlaceHint,
                    snapshot.ObjectHint,
                    snapshot.PreserveObjectHint,
                    snapshot.PromptHint,
                    snapshot.PreservePromptHint,
                    CancellationToken.None)
                .ConfigureAwait(false);
            sw.Stop();
            Log.Information("[AI-CLOSE] Background save for selection prompt hints completed. SelectionItems={SelectionItems} ElapsedMs={ElapsedMs}",
                snapshot.Selection.Count,
                sw.Elapsed.TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            Log.Information("[AI-CLOSE] Background save for selection prompt hints canceled. SelectionItems={SelectionItems} ElapsedMs={ElapsedMs}",
                snapshot.Selection.Count,
                sw.Elapsed.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            sw.Stop();
            Log.Warning(ex, "Background save of AI selection prompt hints failed.");
        }
    }

    /// <summary>
    /// Paths are de-duplicated exactly as in the reset action. For each file, the existing draft is
    /// read and each hint is replaced unless it is preserved. For example, if the place hint is
    /// preserved and the stored value is "X", "X" is kept, and if nothing is stored the value stays
    /// null. Files are saved one by one, so a cancellation partway through leaves the earlier files
    /// saved.
    /// </summary>
    private async Task SaveSelectionPromptHintsNowAsync(
        IReadOnlyList<AttributionSourceFile> selectionSnapshot,
        string? placeHint,
        bool preservePlaceHint,
        string? objectHint,
        bool preserveObjectHint,
        string? promptHint,
        bool preservePromptHint,
        CancellationToken ct)
    {
        var filePaths = selectionSnapshot
            .Select(item => item.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (filePaths.Count == 0)
        {
            return;
        }

        foreach (var filePath in filePaths)
        {
            var existing = await _catalogService.GetAiMetadataDraftAsync(filePath, ct).ConfigureAwait(true);
            var updated = AiPromptDraftHelper.WithPromptHints(
                existing,
                preservePlaceHint ? existing?.Prompt.PlaceHint : placeHint,
                preserveObjectHint ? existing?.Prompt.ObjectHint : objectHint,
                preservePromptHint ? existing?.Prompt.PromptHint : promptHint);
            await _catalogService.SaveAiMetadataDraftAsync(filePath, updated, ct).ConfigureAwait(true);
        }

        // The dirty flag is cleared only if the selection and the UI hints still match what was
        // saved. An edit made during the save therefore keeps the flag set.
        if (MatchesCurrentSelectionPromptSnapshot(selectionSnapshot, placeHint, preservePlaceHint, objectHint, preserveObjectHint, promptHint, preservePromptHint))
        {
            _selectionPromptHintsDirty = false;
        }
    }

    /// <summary>
    /// An empty selection clears the hint fields. A multi-selection also clears them and skips
    /// reading drafts. After each await, the result is dropped if the token was cancelled or the
    /// selection has changed, so a slow read cannot overwrite the hints of a newer selection.
    /// </summary>
    private async Task LoadSelectionPromptHintsAsync(CancellationToken ct = default)
    {
        if (_selection.Count == 0)
        {
            ApplySelectionPromptHintsToUi(string.Empty, string.Empty, string.Empty, false);
            _selectionPromptHintsDirty = false;
            return;
        }

        var selectionSnapshot = _selection.ToList();
        if (selectionSnapshot.Count > 1)
        {
            Log.Information("[AI-OPEN] LoadSelectionPromptHints skipped automatic draft load for multi-selection. SelectionItems={SelectionItems}",
                selectionSnapshot.Count);
            ResetSelectionPromptHintsForMultiSelection();
            return;
        }

        var selectionPromptSw = Stopwatch.StartNew();
        // After the multi-selection return, the snapshot holds exactly one file here.
        var drafts = await Task.WhenAll(
            selectionSnapshot.Select(item => _catalogService.GetAiMetadataDraftAsync(item.FilePath, ct))).ConfigureAwait(true);
        if (ct.IsCancellationRequested || !MatchesCurrentSelection(selectionSnapshot))
        {
            return;
        }

        if (selectionSnapshot.Count == 1)
        {
            var draft = drafts[0];
            var storedPlaceHint = NormalizeStoredHint(draft?.Prompt.PlaceHint);
            // Missing object and prompt hints are shown as empty text, while the place hint stays
            // null so that auto-resolution can be tried.
            var objectHint = NormalizeStoredHint(draft?.Prompt.ObjectHint) ?? string.Empty;
            var promptHint = NormalizeStoredHint(draft?.Prompt.PromptHint) ?? string.Empty;
            var isAutoResolvedPlaceHint = false;

            // Auto-resolution is tried only when the draft has no usable place hint. The result is
            // marked auto-resolved only if it is non-blank.
            if (storedPlaceHint is null)
            {
                storedPlaceHint = await TryGetAutoResolvedPlaceHintAsync(selectionSnapshot[0].FilePath, ct).ConfigureAwait(true);
                if (ct.IsCancellationRequested || !MatchesCurrentSelection(selectionSnapshot))
                {
                    return;
                }

                isAutoResolvedPlaceHint = !string.IsNullOrWhiteSpace(storedPlaceHint);
            }

            // The hints are applied and the dirty flag is cleared together, so a freshly loaded
            // value never counts as an unsaved edit.
            ApplySelectionPromptHintsToUi(storedPlaceHint ?? string.Empty, objectHint, promptHint, isAutoResolvedPlaceHint);
            _selectionPromptHintsDirty = false;
            selectionPromptSw.Stop();
            Log.Information("[AI-OPEN] LoadSelectionPromptHints completed for single selection. SelectionItems={SelectionItems} ElapsedMs={ElapsedMs}",
                selectionSnapshot.Count,
                selectionPromptSw.Elapsed.TotalMilliseconds);
            return;
        }

        ApplySelectionPromptHintsToUi(
            GetStoredPromptDisplayValue(drafts, draft => draft?.Prompt.PlaceHint),
            GetStoredPromptDisplayValue(drafts, draft => draft?.Prompt.ObjectHint),
            GetStoredPromptDisplayValue(drafts, draft => draft?.Prompt.PromptHint),
            false);
        _selectionPromptHintsDirty = false;
        selectionPromptSw.Stop();
        Log.Information("[AI-OPEN] LoadSelectionPromptHints completed. SelectionItems={SelectionItems} ElapsedMs={ElapsedMs}",
            selectionSnapshot.Count,
            selectionPromptSw.Elapsed.TotalMilliseconds);
    }

    private void ResetSelectionPromptHintsForMultiSelection()
    {
        ApplySelectionPromptHintsToUi(string.Empty, string.Empty, string.Empty, false);
        _selectionPromptHintsDirty = false;
    }

    /// <summary>
    /// Re-scores a stored draft without generating anything. Keywords are de-duplicated
    /// case-insensitively with blanks dropped, and each one gets the same placeholder score: clip
    /// 0, final 0.5, medium confidence, accepted.
    /// </summary>
    internal static async Task<MetadataQualityResult> AnalyzeStoredAiDraftQualityAsync(IAiQualityPipelineService qualityPipeline, IAutoContextService? autoContextService, string filePath, StoredAiMetadataDraft draft, CancellationToken ct)
    {
        var metadata = new FinalMetadata
        {
            Title = draft.Result.Title,
            Headline = draft.Result.Headline,
            Description = draft.Result.Description,
            PrimaryCategory = draft.Result.PrimaryCategory,
            SupplementalCategories = draft.Result.SupplementalCategories,
            Keywords = draft.Result.Keywords
        };

        var keywordScores = draft.Result.Keywords
            .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(keyword => new KeywordScore
            {
                Keyword = keyword,
                ClipScore = 0f,
                FinalScore = 0.5f,
                ConfidenceLevel = ConfidenceLevel.Medium,
                Accepted = true,
                Reason = "Stored AI metadata re-analysis"
            })
            .ToArray();

        // Both context forms are built in turn. The structured one is passed as `AutoContext`, and
        // both feed the prompt context.
        var structuredAutoContext = await autoContextService.BuildResultAsync(filePath, ct).ConfigureAwait(true);
        var autoContext = await autoContextService.BuildAsync(filePath, ct).ConfigureAwait(true);
        var promptContext = BuildStoredDraftPromptContext(filePath, draft, autoContext, structuredAutoContext);
        var generationResult = CreateStoredDraftGenerationResult(draft, metadata);

        // Generated, filtered and final counts all equal the number of unique keywords.
        // `IsInsufficient` compares that number with the draft's target. For example, 35 unique
        // keywords against a target of 40 gives true.
        return await qualityPipeline.AnalyzeAsync(new QualityAnalysisRequest
        {
            FilePath = filePath,
            Metadata = metadata,
            Keywords = keywordScores,
            KeywordPipelineResult = new KeywordPipelineResult
            {
                GeneratedCount = keywordScores.Length,
                FilteredCount = keywordScores.Length,
                FinalCount = keywordScores.Length,
                FinalKeywords = keywordScores,
                DebugInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["targetCount"] = ResolveStoredDraftTargetKeywordCount(draft).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["source"] = "stored-ai-draft-reanalysis"
                },
                IsInsufficient = keywordScores.Length < ResolveStoredDraftTargetKeywordCount(draft)
            },
            PromptContext = promptContext,
            AutoContext = structuredAutoContext,
            GenerationResult = generationResult,
            TargetKeywordCount = ResolveStoredDraftTargetKeywordCount(draft)
        }, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Keeps the existing prompt and execution settings, or fresh defaults when they are null. The
    /// provider and model are replaced with the ones currently active in the AI provider settings.
    /// </summary>
    private AttributionJobSettings CreateJobSettingsForCurrentActiveProvider(
        AttributionJobSettings existingSettings,
        AiProviderSettings aiProviderSettings)
    {
        return new AttributionJobSettings
        {
            ProviderType = AiProviderSettingsInspector.GetActiveProviderDisplayName(aiProviderSettings),
            ModelName = AiProviderSettingsInspector.GetActiveModelId(aiProviderSettings),
            Prompt = existingSettings.Prompt ?? new AttributionPromptSettings(),
            Execution = existingSettings.Execution ?? new AttributionExecutionSettings()
        };
    }

    /// <summary>
    /// `item.Result` is preferred. When it is null, the draft is rebuilt from
    /// `AiResult.MetadataResult`. If there is still no result, or the result has no values, null is
    /// returned and no draft is created.
    /// </summary>
    private static StoredAiMetadataDraft? CreateStoredDraftFromQueueItem(AttributionItemRecord item, AttributionPromptSettings promptSettings)
    {
        var result = item.Result;
        if (result is null && item.AiResult is not null)
        {
            var metadataResult = item.AiResult.MetadataResult;
            result = new AttributionMetadataDraft
            {
                Title = metadataResult.Title,
                Headline = metadataResult.Headline,
                Description = metadataResult.Description,
                PrimaryCategory = metadataResult.PrimaryCategory,
                SupplementalCategories = metadataResult.SupplementalCategories,
                Keywords = metadataResult.Keywords
            };
        }

        if (result is null || !result.HasAnyValues)
        {
            return null;
        }

        // The timestamp uses the update time, then the completion time, then the creation time.
        // The prompt part records the Effective numbers and the normalized hints from
        // `promptSettings`.
        return new StoredAiMetadataDraft
        {
            GeneratedAtUtc = item.UpdatedAtUtc ?? item.CompletedAtUtc ?? item.CreatedAtUtc,
            Prompt = new StoredAiMetadataPrompt
            {
                KeywordsCount = promptSettings.EffectiveKeywordsCount,
                MaxTokens = promptSettings.EffectiveMaxTokens,
                ModelRetryRequests = promptSettings.EffectiveModelRetryRequests,
                KeywordTopUpRequests = promptSettings.EffectiveKeywordTopUpRequests,
                SingleWordKeywordsOnly = promptSettings.SingleWordKeywordsOnly,
                AiMode = promptSettings.AiMode,
                PlaceHint = NormalizeOptionalText(promptSettings.PlaceHint),
                ObjectHint = NormalizeOptionalText(promptSettings.ObjectHint),
                PromptHint = NormalizeOptionalText(promptSettings.PromptHint)
            },
            Result = result
        };
    }
}

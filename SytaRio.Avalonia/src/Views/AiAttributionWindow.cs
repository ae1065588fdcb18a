/*
 * Drives the moderation window for an AI attribution queue. It holds a captured set of source
 * files, lists queue jobs and their items, and tracks a selected job and item from which the
 * action flags are derived. Queue StateChanged events are posted to the UI thread and coalesced by
 * a debounce timer into a full refresh. That refresh reloads jobs, re-selects the previous job and
 * item by id, and reloads items. Opening the window loads its content in awaited stages; closing
 * detaches events, cancels pending work and saves prompt settings. Preview images are decoded off
 * the UI thread under a per-selection token, and a replaced bitmap is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Displays the item-first AI attribution moderation queue.
/// </summary>
public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Gets the validation summary for the selected item.
    /// </summary>
    public string? SelectedValidationIssuesText
    {
        get => _selectedValidationIssuesText;
        // The setter is private, so only this window changes the value; like the other validation
        // properties, it goes through SetProperty with the backing field passed by ref.
        private set => SetProperty(ref _selectedValidationIssuesText, value);
    }

    /// <summary>
    /// Gets the badge color for the selected item's validation state.
    /// </summary>
    public IBrush? SelectedValidationBadgeBrush
    {
        get => _selectedValidationBadgeBrush;
        private set => SetProperty(ref _selectedValidationBadgeBrush, value);
    }

    /// <summary>
    /// Gets the border brush for the edited title field.
    /// </summary>
    public IBrush? EditedTitleValidationBrush
    {
        get => _editedTitleValidationBrush;
        private set => SetProperty(ref _editedTitleValidationBrush, value);
    }

    /// <summary>
    /// Gets the border brush for the edited headline field.
    /// </summary>
    public IBrush? EditedHeadlineValidationBrush
    {
        get => _editedHeadlineValidationBrush;
        private set => SetProperty(ref _editedHeadlineValidationBrush, value);
    }

    /// <summary>
    /// Gets the border brush for the edited description field.
    /// </summary>
    public IBrush? EditedDescriptionValidationBrush
    {
        get => _editedDescriptionValidationBrush;
        private set => SetProperty(ref _editedDescriptionValidationBrush, value);
    }

    /// <summary>
    /// Gets the border brush for the edited primary-category field.
    /// </summary>
    public IBrush? EditedPrimaryCategoryValidationBrush
    {
        get => _editedPrimaryCategoryValidationBrush;
        private set => SetProperty(ref _editedPrimaryCategoryValidationBrush, value);
    }

    /// <summary>
    /// Gets the border brush for the edited supplemental-categories field.
    /// </summary>
    public IBrush? EditedSupplementalCategoriesValidationBrush
    {
        get => _editedSupplementalCategoriesValidationBrush;
        private set => SetProperty(ref _editedSupplementalCategoriesValidationBrush, value);
    }

    /// <summary>
    /// Gets the border brush for the edited keywords field.
    /// </summary>
    public IBrush? EditedKeywordsValidationBrush
    {
        get => _editedKeywordsValidationBrush;
        private set => SetProperty(ref _editedKeywordsValidationBrush, value);
    }

    /// <summary>
    /// Gets a value indicating whether the selected item has a non-blocking weak result that needs human review.
    /// </summary>
    public bool SelectedItemHasWeakResult => SelectedItem?.AiResult?.QualityResult?.IsWeakResult == true;

    /// <summary>
    /// Gets a value indicating whether the selected item can request another same-model result.
    /// Weak results remain reviewable through Apply weak instead of immediately re-enabling a same-model retry.
    /// </summary>
    public bool CanRetrySameModelSelectedItem =>
        SelectedItem is not null
        && !SelectedItemHasWeakResult
        && SelectedItem.Status is AttributionItemStatus.Failed or AttributionItemStatus.Applied or AttributionItemStatus.Completed;

    /// <summary>
    /// Gets a value indicating whether the selected weak review item can be applied after a human opens it.
    /// </summary>
    public bool CanApplyWeakSelectedItem =>
        SelectedItemHasWeakResult
        && SelectedItem?.Status is AttributionItemStatus.NeedsReview;

    /// <summary>
    /// Gets a value indicating whether review navigation can move to an earlier visible queue item.
    /// </summary>
    public bool CanSelectPreviousItem => GetSelectedItemIndex() > 0;

    /// <summary>
    /// Gets a value indicating whether review navigation can move to a later visible queue item.
    /// </summary>
    public bool CanSelectNextItem => GetSelectedItemIndex() >= 0 && GetSelectedItemIndex() < Items.Count - 1;

    /// <summary>
    /// Gets a value indicating whether the current job contains reviewable items for bulk approval.
    /// </summary>
    public bool CanApproveAllCurrentJob => Items.Any(static item => item.Status is AttributionItemStatus.NeedsReview);

    /// <summary>
    /// Gets a value indicating whether the current job contains reviewable items for bulk rejection.
    /// </summary>
    public bool CanRejectAllCurrentJob => Items.Any(static item => item.Status is AttributionItemStatus.NeedsReview);

    /// <summary>
    /// Gets a value indicating whether the current job contains items that can be previewed for file write-back.
    /// </summary>
    public bool CanApplyAllCurrentJob => Items.Any(static item => item.Status is AttributionItemStatus.NeedsReview);

    /// <summary>
    /// Gets a value indicating whether the current job has preview results that still need weak-result review.
    /// </summary>
    public bool CanRequeueWeakReviewCurrentJob => SelectedJob is not null
        && Items.Any(static item => item.Status == AttributionItemStatus.NeedsReview);

    /// <summary>
    /// Gets a value indicating whether the currently captured selection can clear stored AI results.
    /// </summary>
    public bool CanResetSelectionAiResults => _selection.Count > 0;

    /// <summary>
    /// Gets a value indicating whether the selection can be queued for another generation pass.
    /// </summary>
    public bool CanEnqueueSelection => _selection.Count > 0;

    /// <summary>
    /// Gets the dynamic generate button label reflecting whether one file or many were captured.
    /// </summary>
    public string GenerateButtonText => _selection.Count switch
    {
        0 => "Generate metadata",
        1 => "Generate metadata (1 file)",
        _ => $"Generate metadata ({_selection.Count} files)"
    };

    /// <summary>
    /// Replaces the capture set used by the window's action buttons.
    /// </summary>
    public void SetSelection(IReadOnlyList<AttributionSourceFile> selection)
    {
        Log.Information(
            "[AI-OPEN] AiAttributionWindow.SetSelection started. IncomingItems={IncomingItems} PreviousItems={PreviousItems} DirtyPromptHints={DirtyPromptHints}",
            selection.Count,
            _selection.Count,
            _selectionPromptHintsDirty);

        // The save is scheduled while _selection still holds the set the hints were edited for,
        // before that set is replaced below.
        if (_selectionPromptHintsDirty)
        {
            ScheduleSelectionPromptHintsSaveInBackground();
        }

        // Null entries are dropped, and DistinctBy keeps the first entry per FileId. For example,
        // three entries where two share a FileId become a two-file selection.
        _selection = selection
            .Where(static item => item is not null)
            .DistinctBy(static item => item.FileId)
            .ToList();

        // The one-file summary shows only the file name taken from the path, while the many-file
        // summary shows only the count.
        SelectionSummary = _selection.Count switch
        {
            0 => L("AiAttributionWindow_Selection_NoFiles"),
            1 => LF("AiAttributionWindow_Selection_OneFile_Format", Path.GetFileName(_selection[0].FilePath)),
            _ => LF("AiAttributionWindow_Selection_ManyFiles_Format", _selection.Count)
        };
        // These properties read _selection.Count, so they are announced only after the new list is
        // in place.
        OnPropertyChanged(nameof(CanResetSelectionAiResults));
        OnPropertyChanged(nameof(CanEnqueueSelection));
        OnPropertyChanged(nameof(GenerateButtonText));
        // The cached place resolution belonged to the old selection. It is dropped before
        // CanLocatePlaceHint is re-announced, and a fresh resolution starts below.
        _currentPlaceResolution = null;
        OnPropertyChanged(nameof(CanLocatePlaceHint));

        // Per-file prompt hints load only for exactly one file. Any other count, including an
        // empty selection, resets the hints instead.
        if (_selection.Count == 1)
        {
            // The load is not awaited, so SetSelection returns before the hints arrive.
            ObserveBackgroundTask(LoadSelectionPromptHintsAsync(), "AI attribution window selection prompt hints load");
        }
        else
        {
            ResetSelectionPromptHintsForMultiSelection();
        }

        // Place resolution refreshes for every selection size and is also not awaited.
        ObserveBackgroundTask(RefreshPlaceResolutionAsync(), "AI attribution window place resolution refresh");

        Log.Information(
            "[AI-OPEN] AiAttributionWindow.SetSelection completed. CurrentItems={CurrentItems} Mode={Mode}",
            _selection.Count,
            _selection.Count == 1 ? "single" : "multi");
    }

    /// <summary>
    /// Focuses a specific job and refreshes the visible queue.
    /// </summary>
    public async Task FocusJobAsync(Guid jobId)
    {
        // The full refresh runs first so that Jobs reflects the queue before the requested id is
        // looked up.
        await RefreshAllAsync().ConfigureAwait(true);
        // An unknown id falls back to the first job. An empty job list leaves SelectedJob null and
        // skips the item reload.
        SelectedJob = Jobs.FirstOrDefault(job => job.JobId == jobId) ?? Jobs.FirstOrDefault();
        if (SelectedJob is not null)
        {
            // RefreshAllAsync loaded items for whichever job it kept selected, so items are loaded
            // again for the job chosen here.
            await RefreshItemsAsync().ConfigureAwait(true);
        }

        // The first NeedsReview item is preferred, then the first item. If Items is empty,
        // SelectedItem becomes null.
        SelectedItem = Items.FirstOrDefault(item => item.Status == AttributionItemStatus.NeedsReview)
            ?? Items.FirstOrDefault();
        Activate();
    }

    /// <summary>
    /// Refreshes queue content when the window opens.
    /// </summary>
    private async void AiAttributionWindow_Opened(object? sender, EventArgs e)
    {
        // Without a queue service, nothing loads and no timing is logged.
        if (_queueService is null)
        {
            return;
        }

        // One stopwatch covers all stages, so each log reports time since the start rather than
        // the stage's own length. For example, logs of 120 and 300 ms mean the second stage took
        // 180 ms.
        var openTimer = Stopwatch.StartNew();
        Log.Information("[AI-OPEN] AiAttributionWindow.Opened started. SelectionItems={SelectionItems}", _selection.Count);
        // The stages are awaited in order inside one try, so an exception in any stage skips every
        // stage after it.
        try
        {
            await LoadPromptSettingsAsync().ConfigureAwait(true);
            Log.Information(
                "[AI-OPEN] AiAttributionWindow.Loaded stage completed: prompt settings. ElapsedMs={ElapsedMs}",
                openTimer.Elapsed.TotalMilliseconds);

            await LoadSelectionPromptHintsAsync().ConfigureAwait(true);
            Log.Information(
                "[AI-OPEN] AiAttributionWindow.Loaded stage completed: selection prompt hints. ElapsedMs={ElapsedMs}",
                openTimer.Elapsed.TotalMilliseconds);

            await RefreshLocalAiConfigurationAsync().ConfigureAwait(true);
            Log.Information(
                "[AI-OPEN] AiAttributionWindow.Loaded stage completed: local AI configuration. ElapsedMs={ElapsedMs}",
                openTimer.Elapsed.TotalMilliseconds);

            await RefreshAllAsync().ConfigureAwait(true);
            Log.Information(
                "[AI-OPEN] AiAttributionWindow.Loaded stage completed: queue refresh. ElapsedMs={ElapsedMs}",
                openTimer.Elapsed.TotalMilliseconds);

            await RefreshPlaceResolutionAsync().ConfigureAwait(true);
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // The handler is async void, so an exception is caught and logged here; otherwise it
            // would surface on the UI dispatcher.
            Log.Error(ex, "[AI-OPEN] AiAttributionWindow.Opened failed while loading window content.");
        }
#pragma warning restore CA1031

        // The timer is stopped and completion is logged even when a stage failed.
        openTimer.Stop();
        Log.Information(
            "[AI-OPEN] AiAttributionWindow.Loaded completed. SelectionItems={SelectionItems} ElapsedMs={ElapsedMs}",
            _selection.Count,
            openTimer.Elapsed.TotalMilliseconds);
    }

    private async void AiAttributionWindow_Closed(object? sender, EventArgs e)
    {
        // These provider-usage fields change, and the language handler is detached, before
        // anything in this method is awaited.
        _providerUsageClosed = true;
        _providerUsageGeneration++;
        Localizer.Instance.LanguageChanged -= ProviderUsageLanguageChanged;

        // The snapshot is taken only when hints are dirty, and synchronously, before teardown and
        // the first await. It therefore pairs the hints with the selection they were edited for.
        var selectionPromptHintsSnapshot = _selectionPromptHintsDirty
            ? CaptureSelectionPromptHintsSnapshot()
            : (SelectionPromptHintsSnapshot?)null;

        var closeTimer = Stopwatch.StartNew();
        Log.Information(
            "[AI-CLOSE] AiAttributionWindow.Closed started. SelectionItems={SelectionItems} DirtyPromptHints={DirtyPromptHints} SnapshotItems={SnapshotItems}",
            _selection.Count,
            _selectionPromptHintsDirty,
            selectionPromptHintsSnapshot?.Selection.Count ?? 0);

        // Stopping the timer and detaching Tick prevent a pending debounced refresh from running
        // after close.
        _queueRefreshDebounceTimer.Stop();
        _queueRefreshDebounceTimer.Tick -= QueueRefreshDebounceTimer_Tick;

        if (_queueService is not null)
        {
            // Removing the handler stops the queue service from calling into, and keeping a
            // reference to, the closed window.
            _queueService.StateChanged -= QueueService_StateChanged;
        }

        // Each token source follows the same pattern: cancel, dispose, then null the field so no
        // later code cancels a disposed source. The pending prompt-settings persist is superseded
        // by the direct save below.
        _promptSettingsPersistCts?.Cancel();
        _promptSettingsPersistCts?.Dispose();
        _promptSettingsPersistCts = null;

        _selectionPromptHintsPersistCts?.Cancel();
        _selectionPromptHintsPersistCts?.Dispose();
        _selectionPromptHintsPersistCts = null;

        // Validation and preview work still in flight is cancelled, so neither can update the
        // window after close.
        _selectedItemValidationCts?.Cancel();
        _selectedItemValidationCts?.Dispose();
        _selectedItemValidationCts = null;

        _selectedItemPreviewCts?.Cancel();
        _selectedItemPreviewCts?.Dispose();
        _selectedItemPreviewCts = null;

        // Passing null disposes the bitmap currently shown.
        SetSelectedItemPreviewImage(null);

        try
        {
            // Prompt settings are saved and awaited here. The selection hints, in contrast, are
            // only scheduled.
            await SavePromptSettingsNowAsync().ConfigureAwait(true);
            Log.Information(
                "[AI-CLOSE] AiAttributionWindow.Closed saved prompt settings. ElapsedMs={ElapsedMs}",
                closeTimer.Elapsed.TotalMilliseconds);

            if (selectionPromptHintsSnapshot is { } snapshotToFlush)
            {
                // The background save uses the snapshot captured earlier, not the window's live
                // state at this point.
                ScheduleSelectionPromptHintsSaveInBackground(snapshotToFlush);
                Log.Information(
                    "[AI-CLOSE] AiAttributionWindow.Closed scheduled background save for selection prompt hints. SnapshotItems={SnapshotItems} ElapsedMs={ElapsedMs}",
                    snapshotToFlush.Selection.Count,
                    closeTimer.Elapsed.TotalMilliseconds);
            }
        }
#pragma warning disable CA1031
        catch
        {
        }
#pragma warning restore CA1031

        closeTimer.Stop();

        Log.Information(
            "[AI-CLOSE] AiAttributionWindow.Closed completed. ElapsedMs={ElapsedMs}",
            closeTimer.Elapsed.TotalMilliseconds);
    }

    private void QueueService_StateChanged(object? sender, EventArgs e)
    {
        // Posting to the UI thread lets the handler read window state and restart the timer,
        // whatever thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            // While the window is hidden or minimized, the change is dropped and no refresh is
            // scheduled.
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                Log.Information(
                    "[AI-UI] AiAttributionWindow ignored queue StateChanged because the window is not visible. IsVisible={IsVisible} WindowState={WindowState}",
                    IsVisible,
                    WindowState);
                return;
            }

            Log.Information(
                "[AI-UI] AiAttributionWindow received queue StateChanged. Jobs={Jobs} Items={Items} IsRefreshing={IsRefreshing}",
                Jobs.Count,
                Items.Count,
                _isRefreshing);

            // Stop followed by Start restarts the interval, so a burst of events yields one
            // refresh. For example, five events 50 ms apart produce a single tick, one interval
            // after the last event.
            _queueRefreshDebounceTimer.Stop();
            _queueRefreshDebounceTimer.Start();
        });
    }

    private void QueueRefreshDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per burst instead of repeating.
        _queueRefreshDebounceTimer.Stop();
        var sw = Stopwatch.StartNew();
        ObserveBackgroundTask(Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // _isRefreshing is set for the whole of RefreshAllAsync, so an overlapping tick is
            // skipped, not queued.
            if (_isRefreshing)
            {
                Log.Information(
                    "[AI-UI] AiAttributionWindow skipped debounced refresh because refresh is already running. Jobs={Jobs} Items={Items}",
                    Jobs.Count,
                    Items.Count);
                return;
            }

            await RefreshAllAsync().ConfigureAwait(true);
            // The elapsed time runs from the tick, so it includes any wait for the dispatcher.
            sw.Stop();
            Log.Information(
                "[AI-UI] AiAttributionWindow debounced queue refresh completed. Jobs={Jobs} Items={Items} ElapsedMs={ElapsedMs}",
                Jobs.Count,
                Items.Count,
                sw.Elapsed.TotalMilliseconds);
        }), "AI attribution window debounced queue refresh");
    }

    private async Task RefreshLocalAiConfigurationAsync()
    {
        try
        {
            // The same settings object feeds both the provider summary and the quota refresh.
            var settings = await _navigationStateService.GetAiProviderSettingsAsync().ConfigureAwait(true);
            LocalAiConfigurationSummary = AiProviderSettingsInspector.BuildActiveProviderSummary(settings);
            await RefreshOpenRouterQuotaSummaryAsync(settings).ConfigureAwait(true);
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // On failure, the exception message itself becomes the configuration summary, and the
            // quota is shown as unavailable.
            LocalAiConfigurationSummary = ex.Message;
            OpenRouterQuotaSummary = L("AiAttributionWindow_Quota_Unavailable");
        }
#pragma warning restore CA1031
    }

    private async Task RefreshAllAsync()
    {
        var totalTimer = Stopwatch.StartNew();
        // The flag is set before the first await so ticks that arrive meanwhile skip. The finally
        // block clears it even when the refresh throws.
        _isRefreshing = true;
        try
        {
            // Both ids are captured before the collections are cleared, so the same job and item
            // can be re-selected by id afterwards.
            var selectedJobId = SelectedJob?.JobId;
            var selectedItemId = SelectedItem?.ItemId;

            var jobs = await _queueService.GetJobsAsync().ConfigureAwait(true);
            Jobs.Clear();
            foreach (var job in jobs)
            {
                Jobs.Add(job);
            }

            // If the previously selected job is gone from the new list, selection falls back to
            // the first job.
            SelectedJob = selectedJobId is null
                ? Jobs.FirstOrDefault()
                : Jobs.FirstOrDefault(job => job.JobId == selectedJobId.Value) ?? Jobs.FirstOrDefault();

            if (SelectedJob is not null)
            {
                // Passing the old item id keeps the item selection. If that item has left the job,
                // RefreshItemsAsync picks the first item rather than the first NeedsReview one.
                await RefreshItemsAsync(selectedItemId).ConfigureAwait(true);
            }
            else
            {
                // With no jobs, the item list and selection are cleared directly.
                Items.Clear();
                SelectedItem = null;
            }

            // The status line combines the job count with the status of only the first job in the
            // order the service returned.
            QueueStatusText = Jobs.Count == 0
                ? L("AiAttributionWindow_Queue_NoJobs")
                : LF("AiAttributionWindow_Queue_Status_Format", Jobs.Count, LocalizeAttributionJobStatus(Jobs[0].Status));

            // Provider settings are read again on every refresh, so the quota summary follows
            // settings changes.
            var settings = await _navigationStateService.GetAiProviderSettingsAsync().ConfigureAwait(true);
            await RefreshOpenRouterQuotaSummaryAsync(settings).ConfigureAwait(true);
        }
        finally
        {
            // The flag reset and the timing log run even when the refresh fails.
            _isRefreshing = false;
            totalTimer.Stop();
            Log.Information(
                "[AI-UI] AiAttributionWindow RefreshAll completed. Jobs={Jobs} Items={Items} SelectedJob={SelectedJob} SelectedItem={SelectedItem} ElapsedMs={ElapsedMs}",
                Jobs.Count,
                Items.Count,
                SelectedJob?.JobId,
                SelectedItem?.ItemId,
                totalTimer.Elapsed.TotalMilliseconds);
        }
    }

    private async Task RefreshItemsAsync(Guid? preferredItemId = null)
    {
        // Without a job, the queue summary is still updated, so it reflects the empty list.
        if (SelectedJob is null)
        {
            Items.Clear();
            SelectedItem = null;
            UpdateModerationQueueSummary();
            return;
        }

        // The list is replaced wholesale with the service's result for the selected job.
        var items = await _queueService.GetItemsAsync(SelectedJob.JobId).ConfigureAwait(true);
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        // With no preferred item, the first NeedsReview item is chosen because it is the next one
        // needing review. A preferred item that has left the job falls back to the first item.
        SelectedItem = preferredItemId is null
            ? Items.FirstOrDefault(item => item.Status == AttributionItemStatus.NeedsReview) ?? Items.FirstOrDefault()
            : Items.FirstOrDefault(item => item.ItemId == preferredItemId.Value) ?? Items.FirstOrDefault();
        // The summary is recomputed after every reload, on both paths of this method.
        UpdateModerationQueueSummary();
    }

    private void RaisePreviewBadgeStateChanged(
        IReadOnlyList<string> filePaths,
        IReadOnlyDictionary<string, bool> draftPresenceByPath,
        IReadOnlyDictionary<string, bool> errorPresenceByPath)
    {
        // The per-path draft and error flags are forwarded unchanged, and this method always
        // reports no pending metadata changes.
        PreviewBadgeStateChanged?.Invoke(this, new MetadataPreviewBadgeStateChangedEventArgs
        {
            FilePaths = filePaths,
            StoredAiDraftPresenceByPath = draftPresenceByPath,
            StoredAiErrorPresenceByPath = errorPresenceByPath,
            HasPendingMetadataChanges = false
        });
    }

    private void ScheduleSelectedItemPreviewLoad(string? filePath)
    {
        // Any earlier load is cancelled first, so a slow decode for a previous item cannot replace
        // the new preview.
        _selectedItemPreviewCts?.Cancel();
        _selectedItemPreviewCts?.Dispose();
        _selectedItemPreviewCts = null;

        // A blank or missing path clears the preview at once, without starting a load.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            SetSelectedItemPreviewImage(null);
            return;
        }

        // The source is kept in a field so the next selection or window close can cancel it.
        var cts = new CancellationTokenSource();
        _selectedItemPreviewCts = cts;
        var token = cts.Token;
        ObserveBackgroundTask(LoadSelectedItemPreviewAsync(filePath, token), "load-selected-item-preview");
    }

    private async Task LoadSelectedItemPreviewAsync(string filePath, CancellationToken ct)
    {
        Bitmap? decodedBitmap = null;
        try
        {
            // Decoding runs on the thread pool. DecodeToWidth scales the image to
            // SelectedItemPreviewDecodeWidth, so large files do not decode at full size.
            decodedBitmap = await Task.Run(() =>
            {
                // Cancellation is checked before the file is opened, and the token passed to
                // Task.Run can keep the work from starting at all.
                ct.ThrowIfCancellationRequested();
                using var stream = File.OpenRead(filePath);
                return Bitmap.DecodeToWidth(stream, SelectedItemPreviewDecodeWidth, BitmapInterpolationMode.MediumQuality);
            }, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load returns without touching the preview that is shown.
            return;
        }
        catch (Exception ex)
        {
            // A decode failure is logged at debug level, and decodedBitmap stays null. If the path
            // is still current, the preview is then cleared.
            Log.Debug(ex, "AI attribution preview could not be decoded for {FilePath}", filePath);
        }

        // The result is discarded if the load was cancelled or the selected path changed, compared
        // case-insensitively. For example, selecting A and then B means A's bitmap arrives while
        // the path is B, so it is disposed here because nothing else owns it.
        if (ct.IsCancellationRequested || !string.Equals(_selectedItemPreviewPath, filePath, StringComparison.OrdinalIgnoreCase))
        {
            decodedBitmap?.Dispose();
            return;
        }

        // Ownership of the bitmap passes to the preview property.
        SetSelectedItemPreviewImage(decodedBitmap);
    }

    private void SetSelectedItemPreviewImage(Bitmap? bitmap)
    {
        var previous = _selectedItemPreviewImage;
        // Returning on the same instance keeps the bitmap that is shown from disposing itself.
        if (ReferenceEquals(previous, bitmap))
        {
            return;
        }

        // The new bitmap is assigned before the old one is disposed, so the property never holds a
        // disposed bitmap.
        SelectedItemPreviewImage = bitmap;
        previous?.Dispose();
    }
}

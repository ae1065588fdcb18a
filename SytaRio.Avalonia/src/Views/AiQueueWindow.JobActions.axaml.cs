/*
 * Runs the job actions of the AI queue window: cancelling or retrying the selected job or every
 * job in the filtered view, regenerating or force-applying one weak item result, and raising
 * ModerationRequested with a job id. The retry and regenerate paths first pass TrialFeatureGuard
 * for "ai.tagging". Paths that may change files also need the originals notice acknowledged. Each
 * action that changes jobs ends with RefreshAsync, passing the selected job id. The jobs view is
 * sorted by GroupSortOrder and then a chosen key, and filtered by status and search text. After a
 * view refresh, the selection moves to the first visible job if its job was filtered out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Threading;
using System.Linq;
using Avalonia.VisualTree;

namespace SytaRio.App.Avalonia.Views;

public partial class AiQueueWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Only jobs in the current filtered view that report CanCancel are cancelled. Ids are
    /// deduplicated, and each cancellation is awaited in turn on the UI context before a single
    /// refresh.
    /// </summary>
    private async void CancelVisibleJobsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_queueService is null)
            return;

        var visibleJobIds = GetVisibleJobs()
            .Where(job => job.CanCancel)
            .Select(job => job.Record.JobId)
            .Distinct()
            .ToList();
        if (visibleJobIds.Count == 0)
            return;

        foreach (var jobId in visibleJobIds)
            await _queueService.CancelJobAsync(jobId).ConfigureAwait(true);

        await RefreshAsync(SelectedJob?.Record.JobId).ConfigureAwait(true);
    }

    private async void RetryJobButton_Click(object? sender, RoutedEventArgs e)
    {
        await RetrySelectedJobAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// True only when results go straight to the file with no moderation step, for example
    /// WriteToFile true and ModerateBeforeApplying false. Callers use it to decide whether the
    /// originals notice is needed.
    /// </summary>
    private static bool WritesToFilesAutomatically(SytaRio.Core.Models.AttributionJobRecord job)
        => job.Settings.Execution.WriteToFile && !job.Settings.Execution.ModerateBeforeApplying;

    private async void RetryVisibleJobsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_queueService is null)
            return;

        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.tagging").ConfigureAwait(true))
            return;

        // Picks jobs with any failed item or with status Failed or PausedDueToBalance. A Completed
        // job with FailedItems 2 is included.
        var visibleJobIds = GetVisibleJobs()
            .Where(job => job.Record.FailedItems > 0 ||
                          job.Record.Status is AttributionJobStatus.Failed or AttributionJobStatus.PausedDueToBalance)
            .Select(job => job.Record.JobId)
            .Distinct()
            .ToList();
        if (visibleJobIds.Count == 0)
            return;

        // The notice is asked once for the whole batch if any chosen job writes automatically.
        // Declining it retries nothing.
        if (GetVisibleJobs().Any(job => visibleJobIds.Contains(job.Record.JobId) && WritesToFilesAutomatically(job.Record))
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
            return;

        // failedOnly limits each retry to the items that did not succeed.
        foreach (var jobId in visibleJobIds)
            await _queueService.RetryJobAsync(jobId, failedOnly: true).ConfigureAwait(true);

        await RefreshAsync(SelectedJob?.Record.JobId).ConfigureAwait(true);
    }

    private void RemoveJobButton_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void ApplyResultsButton_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void OpenModerationButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedJob == null) return;
        // Only the job id is passed; subscribers decide how moderation is opened.
        ModerationRequested?.Invoke(this, SelectedJob.Record.JobId);
    }

    private async void RetryWeakResultButton_Click(object? sender, RoutedEventArgs e)
    {
        // The computed CanRetryWeakSelectedItem flag must allow the action, and a job, an item and
        // the moderation service must all be present.
        if (!CanRetryWeakSelectedItem || SelectedJob is null || SelectedItem is null || _moderationService is null)
            return;

        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.tagging").ConfigureAwait(true))
            return;

        if (WritesToFilesAutomatically(SelectedJob.Record)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
            return;

        // Regenerates the result for the selected file only, then refreshes while keeping the same
        // job selected.
        await _moderationService.RegenerateAsync(SelectedJob.Record.JobId, SelectedItem.Record.FileId)
            .ConfigureAwait(true);
        await RefreshAsync(SelectedJob.Record.JobId).ConfigureAwait(true);
    }

    private void OpenWeakModerationButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!CanOpenWeakModeration || SelectedJob is null)
            return;

        ModerationRequested?.Invoke(this, SelectedJob.Record.JobId);
    }

    private async void ApplyAnywayButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!CanApplyAnywayWeakSelectedItem || SelectedJob is null || SelectedItem is null || _moderationService is null)
            return;

        // No trial guard is checked here. The notice depends on WriteToFile alone, not on
        // ModerateBeforeApplying as in the retry paths.
        var execution = SelectedJob.Record.Settings.Execution;
        if (execution.WriteToFile
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
            return;

        await _moderationService.ApplyAsync(SelectedJob.Record.JobId, SelectedItem.Record.FileId, null)
            .ConfigureAwait(true);
        await RefreshAsync(SelectedJob.Record.JobId).ConfigureAwait(true);
    }

    private async Task CancelSelectedJobAsync()
    {
        if (SelectedJob is null || _queueService is null)
            return;

        // The job is cancelled and then the view is reloaded with the same job id so it stays
        // selected.
        await _queueService.CancelJobAsync(SelectedJob.Record.JobId).ConfigureAwait(true);
        await RefreshAsync(SelectedJob.Record.JobId).ConfigureAwait(true);
    }

    private async Task RetrySelectedJobAsync()
    {
        if (SelectedJob is null || _queueService is null)
            return;

        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.tagging").ConfigureAwait(true))
            return;

        if (WritesToFilesAutomatically(SelectedJob.Record)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
            return;

        // If the selected item can be retried, only that file is retried. Otherwise every failed
        // item of the job is retried.
        if (SelectedItem?.CanRetry == true)
        {
            await _queueService.RetryItemsAsync(SelectedJob.Record.JobId, new[] { SelectedItem.Record.FileId })
                .ConfigureAwait(true);
        }
        else
        {
            await _queueService.RetryJobAsync(SelectedJob.Record.JobId, failedOnly: true).ConfigureAwait(true);
        }

        await RefreshAsync(SelectedJob.Record.JobId).ConfigureAwait(true);
    }

    /// <summary>
    /// True when the event source is a TextBox or ComboBox or sits inside one. Sources that are not
    /// Visuals give false.
    /// </summary>
    private static bool IsEditableControl(object? source)
    {
        if (source is not Visual visual)
            return false;

        return visual.FindAncestorOfType<TextBox>() is not null
            || visual.FindAncestorOfType<ComboBox>() is not null
            || visual is TextBox
            || visual is ComboBox;
    }

    private void RefreshJobsView()
    {
        // The view is refreshed first so the visibility check and the count text see the new
        // filter and sort.
        _jobsView.Refresh();
        EnsureSelectedJobIsVisible();
        OnPropertyChanged(nameof(VisibleJobCountText));
        OnPropertyChanged(nameof(CanBulkCancelVisibleJobs));
        OnPropertyChanged(nameof(CanBulkRetryVisibleJobs));
    }

    private void ScheduleFilterRefresh()
    {
        // Stopping and then starting restarts the interval, so a burst of calls leads to one tick
        // after the last call.
        _filterDebounceTimer.Stop();
        _filterDebounceTimer.Start();
    }

    private void ApplyJobSort()
    {
        // DeferRefresh batches the sort changes into one view refresh when the block ends.
        using (_jobsView.DeferRefresh())
        {
            _jobsView.SortDescriptions.Clear();
            // GroupSortOrder is always the primary key, so the chosen mode only orders jobs within
            // each group.
            _jobsView.SortDescriptions.Add(DataGridSortDescription.FromPath(
                nameof(AttributionQueueJobViewModel.GroupSortOrder),
                ListSortDirection.Ascending));

            switch (SelectedSortMode)
            {
                case SortOldestFirst:
                    _jobsView.SortDescriptions.Add(DataGridSortDescription.FromPath(
                        nameof(AttributionQueueJobViewModel.CreatedSortTicks),
                        ListSortDirection.Ascending));
                    break;
                case SortMostFailures:
                    // Most failures first, with ties broken by the newest creation time.
                    _jobsView.SortDescriptions.Add(DataGridSortDescription.FromPath(
                        nameof(AttributionQueueJobViewModel.FailureCount),
                        ListSortDirection.Descending));
                    _jobsView.SortDescriptions.Add(DataGridSortDescription.FromPath(
                        nameof(AttributionQueueJobViewModel.CreatedSortTicks),
                        ListSortDirection.Descending));
                    break;
                case SortStatus:
                    _jobsView.SortDescriptions.Add(DataGridSortDescription.FromPath(
                        nameof(AttributionQueueJobViewModel.StatusDisplay),
                        ListSortDirection.Ascending));
                    _jobsView.SortDescriptions.Add(DataGridSortDescription.FromPath(
                        nameof(AttributionQueueJobViewModel.CreatedSortTicks),
                        ListSortDirection.Descending));
                    break;
                default:
                    // Any other mode, including the default, shows newest first.
                    _jobsView.SortDescriptions.Add(DataGridSortDescription.FromPath(
                        nameof(AttributionQueueJobViewModel.CreatedSortTicks),
                        ListSortDirection.Descending));
                    break;
            }
        }
    }

    private bool FilterJob(object? item)
    {
        // Status filter first, then a trimmed, case-insensitive substring search. For example, the
        // text " cat " matches a SearchText of "Cats".
        if (item is not AttributionQueueJobViewModel job)
            return false;

        if (!MatchesSelectedFilter(job))
            return false;

        if (string.IsNullOrWhiteSpace(JobFilterText))
            return true;

        return job.SearchText.Contains(JobFilterText!.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesSelectedFilter(AttributionQueueJobViewModel job)
    {
        return SelectedJobFilter switch
        {
            FilterPending => job.Record.Status is AttributionJobStatus.Pending or AttributionJobStatus.PausedDueToBalance,
            FilterProcessing => job.Record.Status == AttributionJobStatus.Processing,
            FilterAwaitingModeration => job.Record.Status == AttributionJobStatus.AwaitingModeration,
            FilterCompleted => job.Record.Status == AttributionJobStatus.Completed,
            FilterFailed => job.Record.Status == AttributionJobStatus.Failed,
            FilterCancelled => job.Record.Status == AttributionJobStatus.Cancelled,
            _ => true,
        };
    }

    private List<AttributionQueueJobViewModel> GetVisibleJobs()
    {
        // Returns an empty list before the view exists. Otherwise it returns a snapshot of the
        // filtered, sorted items.
        if (_jobsView is null)
            return new List<AttributionQueueJobViewModel>();

        return _jobsView.Cast<AttributionQueueJobViewModel>().ToList();
    }

    private void EnsureSelectedJobIsVisible()
    {
        // If the selected job is no longer visible, the first visible job takes its place, or null
        // when the view is empty.
        if (SelectedJob is not null && GetVisibleJobs().Contains(SelectedJob))
            return;

        var replacement = GetVisibleJobs().FirstOrDefault();
        // The reference check skips a redundant set, which would raise change notification again.
        if (!ReferenceEquals(SelectedJob, replacement))
            SelectedJob = replacement;
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when the value is equal under the default comparer.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

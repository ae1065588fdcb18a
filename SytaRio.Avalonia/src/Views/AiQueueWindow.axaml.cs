/*
 * Code-behind for an Avalonia window that lists jobs from an attribution queue service and shows
 * the items, quality details and summary of the selected job, using itself as the binding
 * DataContext. Queue StateChanged events are moved to the UI thread and coalesced by a 200 ms
 * timer into one RefreshAsync call. RefreshAsync rebuilds Jobs, restores the selection by JobId
 * and then loads that job's items. Item loads carry a version number, so a slower, outdated
 * response is dropped. Text filtering waits 120 ms after the last change, while the status filter
 * and sort mode take effect at once on a grouped DataGridCollectionView.
 */
using Avalonia.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Localization;
namespace SytaRio.App.Avalonia.Views;

public partial class AiQueueWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// These labels are published as JobFilterOptions, FilterAllJobs is the initial and reset value
    /// of _selectedJobFilter, and editing a string changes what the filter list offers.
    /// </summary>
    private const string FilterAllJobs = "All jobs";
    private const string FilterPending = "Pending";
    private const string FilterProcessing = "Processing";
    private const string FilterAwaitingModeration = "Awaiting Moderation";
    private const string FilterCompleted = "Completed";
    private const string FilterFailed = "Failed";
    private const string FilterCancelled = "Cancelled";

    /// <summary>
    /// These labels make up SortModeOptions, and SortNewestFirst is both the starting sort mode and
    /// the one restored by the clear-filters button.
    /// </summary>
    private const string SortNewestFirst = "Newest first";
    private const string SortOldestFirst = "Oldest first";
    private const string SortMostFailures = "Most failures";
    private const string SortStatus = "Status";

    /// <summary>
    /// Both services may be null, as when the parameterless constructor is used; refreshes and
    /// keyboard actions then do nothing.
    /// </summary>
    private readonly IAttributionQueueService? _queueService;
    private readonly IAiModerationService? _moderationService;
    /// <summary>
    /// Restarted on each StateChanged event, so a burst of queue changes produces one reload
    /// instead of one per event.
    /// </summary>
    private readonly global::Avalonia.Threading.DispatcherTimer _refreshDebounceTimer;
    private readonly global::Avalonia.Threading.DispatcherTimer _filterDebounceTimer;
    private readonly global::Avalonia.Collections.DataGridCollectionView _jobsView;
    /// <summary>
    /// True while RefreshAsync runs, so the SelectedJob setter does not start its own item load and
    /// the debounced tick does not start a second, overlapping refresh.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// Incremented at the start of each item load. For example, selecting job A (version 1) and
    /// then job B (version 2) means A's items, if they arrive later, fail the version check and are
    /// discarded.
    /// </summary>
    private int _itemsLoadVersion;
    private string _queueStatusText = Localizer.Tr("AiQueueWindowCb_NoRequests");
    private string _selectedJobSummary = "Select a job to inspect its queue state.";
    private string _selectedJobDetails = "Processing, moderation, and error details for the selected job will appear here.";
    private string _selectedItemQualityLevelText = Localizer.Tr("AiQueueWindowCb_QualityUnavailable");
    private string _selectedItemQualitySummary = "Select a generated item to inspect quality and confidence details.";
    private string _selectedItemQualityIssuesText = string.Empty;
    private string _selectedItemQualitySuggestionsText = string.Empty;
    private string _selectedItemWeakWarningText = string.Empty;
    /// <summary>
    /// The same neutral gray that CreateBadgeBrush returns when there is no quality level, so the
    /// badge looks the same before any selection as after one.
    /// </summary>
    private global::Avalonia.Media.IBrush _selectedItemQualityBadgeBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromRgb(82, 82, 82), 1);
    private AttributionQueueJobViewModel? _selectedJob;
    private AttributionQueueItemViewModel? _selectedItem;
    /// <summary>
    /// The job id captured when the latest state change arrived, so the debounced reload selects
    /// that job again.
    /// </summary>
    private Guid? _pendingRefreshJobId;
    private string _jobFilterText = string.Empty;
    private string _selectedJobFilter = FilterAllJobs;
    private string _selectedSortMode = SortNewestFirst;

    public AiQueueWindow()
        : this(null, null)
    {
    }

    /// <summary>
    /// The collections are created before InitializeComponent, so they already exist when it runs,
    /// and DataContext is set last, after the option lists are assigned.
    /// </summary>
    public AiQueueWindow(IAttributionQueueService? queueService, IAiModerationService? moderationService)
    {
        Jobs = new ObservableCollection<AttributionQueueJobViewModel>();
        Items = new ObservableCollection<AttributionQueueItemViewModel>();
        SelectedItemExplainabilityItems = new ObservableCollection<ExplainabilityItem>();
        InitializeComponent();

        _queueService = queueService;
        _moderationService = moderationService;

        // Background priority lets the refresh tick wait behind pending input and rendering work.
        _refreshDebounceTimer = new global::Avalonia.Threading.DispatcherTimer(global::Avalonia.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _filterDebounceTimer = new global::Avalonia.Threading.DispatcherTimer(global::Avalonia.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        // The view wraps Jobs, so the contents RefreshAsync puts in Jobs show up through it;
        // FilterJob decides visibility, and rows are grouped by each job's GroupDisplay value.
        _jobsView = new global::Avalonia.Collections.DataGridCollectionView(Jobs)
        {
            Filter = FilterJob
        };
        _jobsView.GroupDescriptions.Add(new global::Avalonia.Collections.DataGridPathGroupDescription("GroupDisplay"));
        ApplyJobSort();

        _refreshDebounceTimer.Tick += RefreshDebounceTimer_Tick;
        _filterDebounceTimer.Tick += FilterDebounceTimer_Tick;

        if (_queueService != null)
        {
            _queueService.StateChanged += QueueService_StateChanged;
        }

        // Tunnel routing gives the window the key before the focused control does, so the
        // shortcuts work whichever control has focus, unless an earlier handler has already marked
        // the key handled.
        AddHandler(KeyDownEvent, AiQueueWindow_PreviewKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Opened += AiQueueWindow_Opened;
        Closed += AiQueueWindow_Closed;

        JobFilterOptions = new[] { FilterAllJobs, FilterPending, FilterProcessing, FilterAwaitingModeration, FilterCompleted, FilterFailed, FilterCancelled };
        SortModeOptions = new[] { SortNewestFirst, SortOldestFirst, SortMostFailures, SortStatus };

        DataContext = this;
    }

    /// <summary>
    /// Declared with new because Window already has a PropertyChanged event of another type; this
    /// one implements INotifyPropertyChanged for the bound properties below.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<Guid>? ModerationRequested;

    public ObservableCollection<AttributionQueueJobViewModel> Jobs { get; }
    public ObservableCollection<AttributionQueueItemViewModel> Items { get; }
    public ObservableCollection<ExplainabilityItem> SelectedItemExplainabilityItems { get; }
    public global::Avalonia.Collections.DataGridCollectionView JobsView => _jobsView;
    public IReadOnlyList<string> JobFilterOptions { get; }
    public IReadOnlyList<string> SortModeOptions { get; }

    /// <summary>
    /// Compares references, and RefreshAsync builds new view models each time, so reselecting the
    /// same job after a reload still counts as a change and raises all the dependent Can*
    /// notifications.
    /// </summary>
    public AttributionQueueJobViewModel? SelectedJob
    {
        get => _selectedJob;
        set
        {
            if (ReferenceEquals(_selectedJob, value))
            {
                return;
            }

            _selectedJob = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanCancelSelectedJob));
            OnPropertyChanged(nameof(CanRetrySelectedJob));
            OnPropertyChanged(nameof(CanRemoveSelectedJob));
            OnPropertyChanged(nameof(CanOpenModeration));
            OnPropertyChanged(nameof(CanApplySelectedJob));

            // During RefreshAsync the items are loaded explicitly once the new selection is
            // chosen, so loading here as well would start a second, overlapping request.
            if (!_isRefreshing)
            {
                _ = RefreshItemsAsync();
            }

            // Runs at once so the header reflects the new job, and runs again when
            // RefreshItemsAsync finishes.
            UpdateSelectedJobSummary();
        }
    }

    /// <summary>
    /// The weak-result flags depend on the item's stored quality result, so they are raised here
    /// along with CanRetrySelectedJob before the quality panel is rebuilt.
    /// </summary>
    public AttributionQueueItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (ReferenceEquals(_selectedItem, value))
            {
                return;
            }

            _selectedItem = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanRetrySelectedJob));
            OnPropertyChanged(nameof(SelectedItemHasWeakResult));
            OnPropertyChanged(nameof(CanRetryWeakSelectedItem));
            OnPropertyChanged(nameof(CanOpenWeakModeration));
            OnPropertyChanged(nameof(CanApplyAnywayWeakSelectedItem));
            UpdateSelectedItemQuality();
        }
    }

    public string QueueStatusText
    {
        get => _queueStatusText;
        private set => SetProperty(ref _queueStatusText, value);
    }

    public string SelectedJobSummary
    {
        get => _selectedJobSummary;
        private set => SetProperty(ref _selectedJobSummary, value);
    }

    public string SelectedJobDetails
    {
        get => _selectedJobDetails;
        private set => SetProperty(ref _selectedJobDetails, value);
    }

    public string SelectedItemQualityLevelText
    {
        get => _selectedItemQualityLevelText;
        private set => SetProperty(ref _selectedItemQualityLevelText, value);
    }

    public string SelectedItemQualitySummary
    {
        get => _selectedItemQualitySummary;
        private set => SetProperty(ref _selectedItemQualitySummary, value);
    }

    public string SelectedItemQualityIssuesText
    {
        get => _selectedItemQualityIssuesText;
        private set => SetProperty(ref _selectedItemQualityIssuesText, value);
    }

    public string SelectedItemQualitySuggestionsText
    {
        get => _selectedItemQualitySuggestionsText;
        private set => SetProperty(ref _selectedItemQualitySuggestionsText, value);
    }

    public string SelectedItemWeakWarningText
    {
        get => _selectedItemWeakWarningText;
        private set => SetProperty(ref _selectedItemWeakWarningText, value);
    }

    public global::Avalonia.Media.IBrush SelectedItemQualityBadgeBrush
    {
        get => _selectedItemQualityBadgeBrush;
        private set => SetProperty(ref _selectedItemQualityBadgeBrush, value);
    }

    /// <summary>
    /// When SetProperty reports no change, nothing happens; otherwise filtering is only scheduled,
    /// so fast typing re-filters once, 120 ms after the last keystroke.
    /// </summary>
    public string JobFilterText
    {
        get => _jobFilterText;
        set
        {
            if (!SetProperty(ref _jobFilterText, value))
            {
                return;
            }

            ScheduleFilterRefresh();
        }
    }

    /// <summary>
    /// Unlike the text filter, a change of status filter re-filters the view at once.
    /// </summary>
    public string SelectedJobFilter
    {
        get => _selectedJobFilter;
        set
        {
            if (!SetProperty(ref _selectedJobFilter, value))
            {
                return;
            }

            RefreshJobsView();
        }
    }

    /// <summary>
    /// The sort is reapplied before the refresh so the view shows the new order.
    /// </summary>
    public string SelectedSortMode
    {
        get => _selectedSortMode;
        set
        {
            if (!SetProperty(ref _selectedSortMode, value))
            {
                return;
            }

            ApplyJobSort();
            RefreshJobsView();
        }
    }

    public bool CanCancelSelectedJob => SelectedJob?.CanCancel == true;
    /// <summary>
    /// True if the selected item can be retried, or the job has any failed items, or the job is
    /// Failed or PausedDueToBalance. For example, a Completed job with FailedItems = 2 still allows
    /// a retry.
    /// </summary>
    public bool CanRetrySelectedJob => (SelectedItem?.CanRetry ?? false) ||
        (SelectedJob?.Record.FailedItems > 0 || SelectedJob?.Record.Status is AttributionJobStatus.Failed or AttributionJobStatus.PausedDueToBalance);
    public bool SelectedItemHasWeakResult => SelectedItem?.Record.AiResult?.QualityResult?.IsWeakResult == true;
    public bool CanRetryWeakSelectedItem => SelectedItemHasWeakResult && SelectedJob is not null && SelectedItem is not null;
    public bool CanOpenWeakModeration => SelectedItemHasWeakResult && SelectedJob is not null;
    /// <summary>
    /// Applying a weak result anyway needs a weak result, a selected job, and an item whose status
    /// is NeedsReview or Failed.
    /// </summary>
    public bool CanApplyAnywayWeakSelectedItem => SelectedItemHasWeakResult && SelectedJob is not null && SelectedItem?.Record.Status is AttributionItemStatus.NeedsReview or AttributionItemStatus.Failed;
    public bool CanRemoveSelectedJob => false;
    public bool CanOpenModeration => SelectedJob?.CanOpenModeration == true;
    public bool CanApplySelectedJob => false;
    /// <summary>
    /// The bulk flags look only at jobs that pass the current filter and are recomputed from
    /// GetVisibleJobs on every read.
    /// </summary>
    public bool CanBulkCancelVisibleJobs => GetVisibleJobs().Any(job => job.CanCancel);
    public bool CanBulkRetryVisibleJobs => GetVisibleJobs().Any(job => job.Record.FailedItems > 0 || job.Record.Status is AttributionJobStatus.Failed or AttributionJobStatus.PausedDueToBalance);
    /// <summary>
    /// For example, 3 jobs passing the filter out of 10 loaded gives "Showing 3 of 10 jobs".
    /// </summary>
    public string VisibleJobCountText => $"Showing {GetVisibleJobs().Count} of {Jobs.Count} jobs";
    public string KeyboardHintText => Localizer.Tr("AiQueueWindow_KeyboardHint");

    /// <summary>
    /// Reloads and selects the given job; if the id is not among the loaded jobs, RefreshAsync
    /// falls back to the first job.
    /// </summary>
    public async Task FocusJobAsync(Guid jobId)
    {
        await RefreshAsync(jobId).ConfigureAwait(true);
    }

    /// <summary>
    /// Only the left button starts a window drag from the custom title bar.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void MinimizeButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        WindowState = global::Avalonia.Controls.WindowState.Minimized;
    }

    private void MaximizeRestoreButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        WindowState = WindowState == global::Avalonia.Controls.WindowState.Maximized
            ? global::Avalonia.Controls.WindowState.Normal
            : global::Avalonia.Controls.WindowState.Maximized;
    }

    /// <summary>
    /// The first load happens when the window opens. Because this handler is async void, an
    /// exception would otherwise reach the dispatcher, so its message is shown in the status text.
    /// </summary>
    private async void AiQueueWindow_Opened(object? sender, EventArgs e)
    {
        if (_queueService is not null)
        {
            try
            {
                await RefreshAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                QueueStatusText = ex.Message;
            }
        }
    }

    /// <summary>
    /// Stops both timers and detaches the handlers so the service's event no longer reaches this
    /// closed window or queues refreshes for it.
    /// </summary>
    private void AiQueueWindow_Closed(object? sender, EventArgs e)
    {
        _refreshDebounceTimer.Stop();
        _refreshDebounceTimer.Tick -= RefreshDebounceTimer_Tick;
        _filterDebounceTimer.Stop();
        _filterDebounceTimer.Tick -= FilterDebounceTimer_Tick;
        if (_queueService is not null)
        {
            _queueService.StateChanged -= QueueService_StateChanged;
        }
    }

    /// <summary>
    /// F5 or Ctrl/Cmd+R reloads whenever there is a service. Enter (when an item is selected) and
    /// Delete (only for a Pending, Processing or AwaitingModeration job) need a selected job. Each
    /// handled shortcut sets Handled so the key does not reach the focused control.
    /// </summary>
    private async void AiQueueWindow_PreviewKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        if (e.Key == global::Avalonia.Input.Key.F5 || (e.Key == global::Avalonia.Input.Key.R && (e.KeyModifiers & (global::Avalonia.Input.KeyModifiers.Control | global::Avalonia.Input.KeyModifiers.Meta)) != 0))
        {
            if (_queueService == null)
            {
                return;
            }
            // Passing the current JobId keeps the same job selected after the reload.
            _ = RefreshAsync(SelectedJob?.Record.JobId);
            e.Handled = true;
            return;
        }

        if (SelectedJob is null)
        {
            return;
        }

        if (_queueService == null)
        {
            return;
        }

        if (e.Key == global::Avalonia.Input.Key.Enter && SelectedItem is not null)
        {
            _ = RetrySelectedJobAsync();
            e.Handled = true;
            return;
        }

        if (e.Key == global::Avalonia.Input.Key.Delete && SelectedJob.Record.Status is
            AttributionJobStatus.Pending or
            AttributionJobStatus.Processing or
            AttributionJobStatus.AwaitingModeration)
        {
            CancelSelectedJobAsync();
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// The timer and SelectedJob are used on the UI thread, so the work is posted there. Stop then
    /// Start restarts the 200 ms interval: five events 50 ms apart lead to one refresh 200 ms after
    /// the last event.
    /// </summary>
    private void QueueService_StateChanged(object? sender, EventArgs e)
    {
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _pendingRefreshJobId = SelectedJob?.Record.JobId;
            _refreshDebounceTimer.Stop();
            _refreshDebounceTimer.Start();
        });
    }

    /// <summary>
    /// Stopping first makes the timer fire only once per burst; if a refresh is already running,
    /// this tick starts no second one.
    /// </summary>
    private void RefreshDebounceTimer_Tick(object? sender, EventArgs e)
    {
        _refreshDebounceTimer.Stop();
        _ = global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (!_isRefreshing)
            {
                await RefreshAsync(_pendingRefreshJobId).ConfigureAwait(true);
            }
        });
    }

    /// <summary>
    /// Stopped first so each typing pause re-filters only once.
    /// </summary>
    private void FilterDebounceTimer_Tick(object? sender, EventArgs e)
    {
        _filterDebounceTimer.Stop();
        RefreshJobsView();
    }

    /// <summary>
    /// Falls back to the current selection when no id is given. The id is read before Jobs is
    /// replaced, because selection is restored by JobId, not by reference: the old view model is
    /// not in the new list.
    /// </summary>
    private async Task RefreshAsync(Guid? preferredJobId = null)
    {
        if (_queueService is null)
        {
            return;
        }

        // The finally block clears the flag even if GetJobsAsync throws, so later selections and
        // ticks are not blocked.
        _isRefreshing = true;

        try
        {
            var selectedJobId = preferredJobId ?? SelectedJob?.Record.JobId;
            var jobs = (await _queueService.GetJobsAsync().ConfigureAwait(true))
                .Select(job => new AttributionQueueJobViewModel(job))
                .ToList();

            Jobs.Clear();
            foreach (var job in jobs)
            {
                Jobs.Add(job);
            }

            RefreshJobsView();

            // A missing or null id selects the first job, and an empty list leaves SelectedJob
            // null.
            SelectedJob = selectedJobId switch
            {
                null => Jobs.FirstOrDefault(),
                var id => Jobs.FirstOrDefault(job => job.Record.JobId == id.Value) ?? Jobs.FirstOrDefault()
            };

            EnsureSelectedJobIsVisible();

            if (SelectedJob is not null)
            {
                // Items are loaded here because the setter skipped its own load while
                // _isRefreshing was true.
                await RefreshItemsAsync().ConfigureAwait(true);
            }
            else
            {
                Items.Clear();
            }

            // PausedDueToBalance is counted as pending. Jobs in other statuses appear in the total
            // but in no bucket, so the buckets can add up to less than the total.
            var queued = Jobs.Count(job => job.Record.Status is AttributionJobStatus.Pending or AttributionJobStatus.PausedDueToBalance);
            var processing = Jobs.Count(job => job.Record.Status == AttributionJobStatus.Processing);
            var needsReview = Jobs.Count(job => job.Record.Status == AttributionJobStatus.AwaitingModeration);
            var completed = Jobs.Count(job => job.Record.Status == AttributionJobStatus.Completed);
            var failed = Jobs.Count(job => job.Record.Status == AttributionJobStatus.Failed);
            var visibleJobs = GetVisibleJobs().Count;
            QueueStatusText = Jobs.Count == 0
                ? Localizer.Tr("AiQueueWindowCb_NoRequests")
                : $"{Jobs.Count} job(s): {queued} pending, {processing} processing, {needsReview} awaiting moderation, {completed} completed, {failed} failed. Visible now: {visibleJobs}.";
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    private async Task RefreshItemsAsync()
    {
        // The version is taken and Items cleared before the await, so the previous job's items
        // never appear under the new selection.
        var loadVersion = ++_itemsLoadVersion;
        Items.Clear();

        // Even with nothing to load, the summary and quality panels are reset to their empty text.
        if (SelectedJob is null || _queueService is null)
        {
            UpdateSelectedJobSummary();
            UpdateSelectedItemQuality();
            return;
        }

        var items = await _queueService.GetItemsAsync(SelectedJob.Record.JobId).ConfigureAwait(true);
        // A newer load has started since this one began, so these results are stale and are thrown
        // away.
        if (loadVersion != _itemsLoadVersion)
        {
            return;
        }

        foreach (var item in items.Select(record => new AttributionQueueItemViewModel(record)))
        {
            Items.Add(item);
        }

        // The first failed item is preferred so failures show first; otherwise the first item is
        // chosen, or null when the job has no items.
        SelectedItem = Items.FirstOrDefault(item => item.Record.Status == AttributionItemStatus.Failed) ??
            Items.FirstOrDefault();
        UpdateSelectedJobSummary();
    }

    /// <summary>
    /// For example, FailedItems 0, NeedsReviewItems 3, AppliedItems 2 and CompletedItems 1 give "no
    /// failures | 3 awaiting moderation | 3 applied"; the creation time is converted to local time
    /// and formatted with the general "G" pattern.
    /// </summary>
    private void UpdateSelectedJobSummary()
    {
        if (SelectedJob is null)
        {
            SelectedJobSummary = "Select a job to inspect its queue state.";
            SelectedJobDetails = "Processing, moderation, and error details for the selected job will appear here.";
            return;
        }

        var record = SelectedJob.Record;
        var failures = record.FailedItems > 0 ? $"{record.FailedItems} failed" : "no failures";
        var moderation = record.NeedsReviewItems > 0 ? $"{record.NeedsReviewItems} awaiting moderation" : "no moderation backlog";
        var applied = record.AppliedItems + record.CompletedItems > 0 ? $"{record.AppliedItems + record.CompletedItems} applied" : "not applied yet";

        SelectedJobSummary = $"Job {record.JobId} | {SelectedJob.StatusDisplay}";
        SelectedJobDetails = $"Created {record.CreatedAtUtc.ToLocalTime():G} | Progress {SelectedJob.ProgressDisplay} | {failures} | {moderation} | {applied}";
    }

    /// <summary>
    /// The explainability list is cleared first so entries from the previous item never remain,
    /// including when the new item has no quality data.
    /// </summary>
    private void UpdateSelectedItemQuality()
    {
        SelectedItemExplainabilityItems.Clear();

        // The pattern both checks for null along the chain and binds the result; the fallback
        // summary tells apart "nothing selected" and "item without stored analysis".
        if (SelectedItem?.Record.AiResult?.QualityResult is not MetadataQualityResult quality)
        {
            SelectedItemQualityLevelText = Localizer.Tr("AiQueueWindowCb_QualityUnavailable");
            SelectedItemQualitySummary = SelectedItem is null
                ? "Select a generated item to inspect quality and confidence details."
                : "This queue item does not have a stored quality-analysis payload yet.";
            SelectedItemQualityIssuesText = string.Empty;
            SelectedItemQualitySuggestionsText = string.Empty;
            SelectedItemWeakWarningText = string.Empty;
            SelectedItemQualityBadgeBrush = CreateBadgeBrush(null);
            return;
        }

        SelectedItemQualityLevelText = FormatQualityLevel(quality.QualityLevel) + " quality";
        // Values are shown with two decimals, so an overall confidence of 0.8765 appears as 0.88.
        SelectedItemQualitySummary =
            $"Confidence {quality.Confidence.OverallConfidence:F2} | keywords {quality.Confidence.KeywordConfidence:F2} | description {quality.Confidence.DescriptionConfidence:F2} | CLIP {quality.Confidence.ClipConfidence:F2}.";
        // At most five issues, four suggestions and eight explainability entries are shown, each
        // issue and suggestion on its own line starting with "- ".
        SelectedItemQualityIssuesText = quality.Issues.Count == 0
            ? "No major quality issues detected."
            : string.Join(Environment.NewLine, quality.Issues.Take(5).Select(issue => "- " + issue.Message));
        SelectedItemQualitySuggestionsText = quality.Suggestions.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, quality.Suggestions.Take(4).Select(suggestion => "- " + suggestion));
        // When a weak result has no stored explanation, a generic warning is shown instead.
        SelectedItemWeakWarningText = quality.IsWeakResult
            ? (quality.Explainability.WeakResultExplanation ?? "Result quality appears weak and may need retry or moderation.")
            : string.Empty;
        SelectedItemQualityBadgeBrush = CreateBadgeBrush(quality.QualityLevel);

        foreach (var item in quality.Explainability.Items.Take(8))
        {
            SelectedItemExplainabilityItems.Add(item);
        }
    }

    /// <summary>
    /// Green shades for Excellent and High, amber for Medium, reds for Low and VeryLow, and neutral
    /// gray for null or any other value.
    /// </summary>
    private static global::Avalonia.Media.IBrush CreateBadgeBrush(QualityLevel? level)
    {
        global::Avalonia.Media.Color color = level switch
        {
            QualityLevel.Excellent => global::Avalonia.Media.Color.FromRgb(37, 99, 69),
            QualityLevel.High => global::Avalonia.Media.Color.FromRgb(54, 116, 72),
            QualityLevel.Medium => global::Avalonia.Media.Color.FromRgb(161, 98, 7),
            QualityLevel.Low => global::Avalonia.Media.Color.FromRgb(185, 28, 28),
            QualityLevel.VeryLow => global::Avalonia.Media.Color.FromRgb(127, 29, 29),
            _ => global::Avalonia.Media.Color.FromRgb(82, 82, 82)
        };

        return new global::Avalonia.Media.SolidColorBrush(color);
    }

    /// <summary>
    /// Any value not listed falls back to the enum's own name.
    /// </summary>
    private static string FormatQualityLevel(QualityLevel level)
    {
        return level switch
        {
            QualityLevel.VeryLow => "Very low",
            QualityLevel.Low => "Low",
            QualityLevel.Medium => "Medium",
            QualityLevel.High => "High",
            QualityLevel.Excellent => "Excellent",
            _ => level.ToString()
        };
    }

    /// <summary>
    /// Passes the current JobId so the same job stays selected after the manual reload.
    /// </summary>
    private async void RefreshButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        await RefreshAsync(SelectedJob?.Record.JobId).ConfigureAwait(true);
    }

    /// <summary>
    /// Each setter runs its own refresh: the status filter and sort apply at once, while the text
    /// change only schedules the debounced re-filter. A setter whose value is already at its
    /// default does nothing.
    /// </summary>
    private void ClearFiltersButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        JobFilterText = string.Empty;
        SelectedJobFilter = FilterAllJobs;
        SelectedSortMode = SortNewestFirst;
    }

    private void CloseButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Awaited so the cancel request completes within this handler.
    /// </summary>
    private async void CancelJobButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        await CancelSelectedJobAsync().ConfigureAwait(true);
    }
}

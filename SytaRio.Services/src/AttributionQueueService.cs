/*
 * Drains a persisted queue of AI attribution work on one background worker, which claims one item
 * at a time from AttributionQueueStore, runs the executor on its job and turns each kind of
 * failure into an item status, a catalog error record or a pause. Public calls change the store
 * first, then release _signal to wake the worker and call RaiseStateChanged, which merges bursts
 * into one StateChanged event. The worker token, the active item token, the active job id and the
 * debounce token are shared with callers and are only read or swapped under _sync. Start must run
 * before any item is claimed, and StopAsync and Dispose cancel the active item, the worker and any
 * pending StateChanged. Before claiming, the worker cancels items whose files are gone and may
 * resume balance-paused items after an OpenRouter usage check, while catalog renames are mapped
 * onto queued paths.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Serves both the attribution queue API and the generic IAiJobQueueService API. Both write to the
/// same store and wake the same worker through _signal.
/// </summary>
public sealed class AttributionQueueService : IAttributionQueueService, IAiJobQueueService, IDisposable
{
    /// <summary>
    /// Stored as the item error when a user cancels. CancelItemsUnderFolderAsync also uses it as
    /// the reason when none is given.
    /// </summary>
    private const string UserCancelledMessage = "Cancelled by user.";
    /// <summary>
    /// Written as the error of items cancelled because their file vanished. It is internal rather
    /// than private, so the rest of the assembly can see it.
    /// </summary>
    internal const string FileMissingMessage = "Cancelled: the file no longer exists.";

    /// <summary>
    /// Persistent queue state. It is also used through AiJobStorage, as IAiJobStorageService, for
    /// the generic job API and startup recovery.
    /// </summary>
    private readonly AttributionQueueStore _store;
    private readonly IAiJobExecutor _executor;
    private readonly AttributionApplyService _applyService;
    private readonly IMediaAttributionService _mediaAttributionService;
    private readonly ICatalogService _catalogService;
    private readonly IGeoPlaceResolverService _geoPlaceResolverService;
    /// <summary>
    /// Starts at zero, so the worker's WaitAsync blocks until a Release or a timeout. Each Release
    /// adds one to the count, so several releases made before the worker waits let that many later
    /// waits return at once, which only costs extra loop passes.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Guards the cancellation sources, the worker task, _activeJobId and _isStarted; every read or
    /// swap of these fields happens inside this lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly INavigationStateService _navigationStateService;
    private readonly IOpenRouterUsageService _openRouterUsageService;
    private readonly ILogger<AttributionQueueService> _logger;
    private readonly ITrialFeatureGate? _featureGate;
    /// <summary>
    /// Quiet period after the last RaiseStateChanged call before StateChanged fires.
    /// </summary>
    private static readonly TimeSpan StateChangedDebounce = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Cancels the whole worker loop. Start creates it, and StopAsync or Dispose clear it.
    /// </summary>
    private CancellationTokenSource? _workerCts;
    /// <summary>
    /// Token source of the item being processed, linked to the worker token. Cancelling it ends
    /// only the current item, and the worker then records that item as cancelled by the user.
    /// </summary>
    private CancellationTokenSource? _activeItemCts;
    /// <summary>
    /// Token of the pending debounced StateChanged. Every RaiseStateChanged call replaces it, so
    /// only the newest pending raise survives.
    /// </summary>
    private CancellationTokenSource? _stateChangedCts;
    private Task? _workerTask;
    /// <summary>
    /// Job of the item being processed, or null between items. CancelJobAsync compares against it
    /// to decide whether to cancel the running item.
    /// </summary>
    private Guid? _activeJobId;
    /// <summary>
    /// Makes Start idempotent and lets StopAsync return at once when no worker is running.
    /// </summary>
    private bool _isStarted;
    /// <summary>
    /// Set once by Dispose and read without the lock. RaiseStateChanged checks it so that no event
    /// timer starts after disposal.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Subscribes to executor commits and catalog renames here, not in Start, so renames are
    /// remapped even while the worker is stopped; Dispose removes both handlers. featureGate may be
    /// null and is passed unchanged to the entitlement helpers.
    /// </summary>
    internal AttributionQueueService(
        AttributionQueueStore store,
        IAiJobExecutor executor,
        AttributionApplyService applyService,
        IMediaAttributionService mediaAttributionService,
        ICatalogService catalogService,
        IGeoPlaceResolverService geoPlaceResolverService,
        INavigationStateService navigationStateService,
        IOpenRouterUsageService openRouterUsageService,
        ILogger<AttributionQueueService> logger,
        ITrialFeatureGate? featureGate = null)
    {
        _store = store;
        _executor = executor;
        _applyService = applyService;
        _mediaAttributionService = mediaAttributionService;
        _catalogService = catalogService;
        _geoPlaceResolverService = geoPlaceResolverService;
        _navigationStateService = navigationStateService;
        _openRouterUsageService = openRouterUsageService;
        _logger = logger;
        _featureGate = featureGate;
        _executor.ItemCommitted += Executor_ItemCommitted;
        _catalogService.FilesRenamed += CatalogService_FilesRenamed;
    }

    /// <summary>
    /// Rewrites the stored paths of queued items after a catalog rename. Because this is an async
    /// void handler, every failure is caught and logged here rather than escaping it.
    /// </summary>
    private async void CatalogService_FilesRenamed(object? sender, CatalogFilesRenamedEventArgs e)
    {
        try
        {
            // An empty rename batch needs no store call.
            if (e.Renamed.Count == 0)
            {
                return;
            }

            // Queued rows are located by their stored path, so files renamed
            // outside the queue must be remapped to their new paths.
            var folder = e.CatalogFolderPath;
            // Builds one relocation per renamed file. Relative paths are converted from '/' to the
            // platform separator before joining, so on a system whose separator is '/', folder
            // "/lib" and old path "2020/a.jpg" give "/lib/2020/a.jpg". TargetRelativePath keeps
            // the relative path exactly as the event gave it.
            var relocations = e.Renamed
                .Select(renamed => new AttributionItemRelocation
                {
                    SourceFilePath = Path.Combine(
                        folder,
                        renamed.OldRelativePath.Replace('/', Path.DirectorySeparatorChar)),
                    TargetFilePath = Path.Combine(
                        folder,
                        renamed.NewRelativePath.Replace('/', Path.DirectorySeparatorChar)),
                    TargetCatalogFolderPath = folder,
                    TargetCatalogDatabasePath = e.CatalogDatabasePath,
                    TargetRelativePath = renamed.NewRelativePath
                })
                .ToList();

            // Goes through RemapFilePathsAsync rather than the store, so a non-zero update also
            // raises StateChanged.
            var affected = await RemapFilePathsAsync(relocations).ConfigureAwait(false);
            if (affected > 0)
            {
                _logger.LogInformation(
                    "[QUEUE] Remapped {Affected} queued attribution item(s) after external rename in '{Folder}'.",
                    affected, folder);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remap queued attribution items after external rename.");
        }
    }

    /// <summary>
    /// Raised on a thread-pool thread about 150 ms after the last call in a burst, not on the
    /// thread that changed the state.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Raised synchronously for drafts and failures stored by this class, and for commits forwarded
    /// from the executor. Exceptions thrown by subscribers are swallowed.
    /// </summary>
    public event EventHandler<AttributionItemCommittedEventArgs>? ItemCommitted;

    /// <summary>
    /// The same store object seen through IAiJobStorageService, used for the generic job API and
    /// for startup recovery.
    /// </summary>
    private IAiJobStorageService AiJobStorage => _store;

    /// <summary>
    /// Starts the background worker once, and later calls return while it runs. It throws
    /// ObjectDisposedException after Dispose, and the worker task is passed to Observe with the
    /// logger and a label.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();

        lock (_sync)
        {
            if (_isStarted)
            {
                return;
            }

            // Each start gets a fresh token source, since StopAsync disposes the previous one.
            _workerCts = new CancellationTokenSource();
            // Task.Run moves the loop off the caller's thread, so Start returns without waiting
            // for startup recovery.
            _workerTask = Task.Run(() => RunWorkerLoopAsync(_workerCts.Token));
            _workerTask.Observe(_logger, "AI attribution queue worker loop");
            _isStarted = true;
        }

        _logger.LogInformation("AI attribution queue worker started.");
    }

    /// <summary>
    /// Stops the worker and waits for it to end. The fields are captured and cleared under the lock
    /// first, so a concurrent Start can begin a new worker while this one winds down; cancelling
    /// happens outside the lock. ct limits only the wait: if it fires first, WaitAsync throws
    /// before the token sources are disposed.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        Task? workerTask;
        CancellationTokenSource? workerCts;
        CancellationTokenSource? activeItemCts;
        CancellationTokenSource? stateChangedCts;

        lock (_sync)
        {
            if (!_isStarted)
            {
                return;
            }

            workerTask = _workerTask;
            workerCts = _workerCts;
            activeItemCts = _activeItemCts;
            stateChangedCts = _stateChangedCts;
            _workerTask = null;
            _workerCts = null;
            _activeItemCts = null;
            _stateChangedCts = null;
            _activeJobId = null;
            _isStarted = false;
        }

        activeItemCts?.Cancel();
        workerCts?.Cancel();
        // Cancelling the debounce token also drops a StateChanged event that was about to fire.
        stateChangedCts?.Cancel();
        // Wakes a worker blocked in WaitAsync, which the cancelled worker token would end as well.
        _signal.Release();

        if (workerTask is not null)
        {
            // The loop still finishes its last store writes with CancellationToken.None after
            // cancellation, so awaiting it lets those writes complete.
            await workerTask.WaitAsync(ct).ConfigureAwait(false);
        }

        activeItemCts?.Dispose();
        workerCts?.Dispose();
        stateChangedCts?.Dispose();
    }

    /// <summary>
    /// Cancels and clears everything as StopAsync does, but does not await the worker task. The
    /// event handlers are removed first, so no rename or commit is forwarded during teardown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _executor.ItemCommitted -= Executor_ItemCommitted;
        _catalogService.FilesRenamed -= CatalogService_FilesRenamed;

        CancellationTokenSource? workerCts;
        CancellationTokenSource? activeItemCts;
        CancellationTokenSource? stateChangedCts;
        lock (_sync)
        {
            workerCts = _workerCts;
            activeItemCts = _activeItemCts;
            stateChangedCts = _stateChangedCts;
            _workerTask = null;
            _workerCts = null;
            _activeItemCts = null;
            _stateChangedCts = null;
            _activeJobId = null;
            _isStarted = false;
        }

        activeItemCts?.Cancel();
        workerCts?.Cancel();
        stateChangedCts?.Cancel();

        // The release is guarded against SemaphoreFullException, and it only serves to wake a
        // waiting worker.
        try { _signal.Release(); } catch (SemaphoreFullException) { }

        activeItemCts?.Dispose();
        workerCts?.Dispose();
        stateChangedCts?.Dispose();
        // The semaphore is disposed last, after the release above.
        _signal.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Persists the job before waking the worker and raising StateChanged, so the job is already in
    /// the store when the worker looks for work.
    /// </summary>
    public async Task<AttributionJobRecord> EnqueueJobAsync(AttributionJobRequest request, CancellationToken ct = default)
    {
        var job = await _store.EnqueueJobAsync(request, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Enqueued AI attribution job {JobId}. Mode={Mode} ItemCount={ItemCount} StoreDraftOnly={StoreDraftOnly} SkipAlreadyFilledFiles={SkipAlreadyFilledFiles}",
            job.JobId,
            request.Mode,
            request.Items.Count,
            request.Settings.Execution.StoreDraftOnly,
            request.Settings.Execution.SkipAlreadyFilledFiles);
        _signal.Release();
        RaiseStateChanged();
        return job;
    }

    /// <summary>
    /// Delegates straight to the store; no missing-file reconciliation runs first.
    /// </summary>
    public Task<bool> HasActiveJobsAsync(CancellationToken ct)
    {
        return _store.HasActiveJobsAsync(ct);
    }

    /// <summary>
    /// Reconciles missing files before reading, so the returned jobs already reflect items
    /// cancelled because their file is gone.
    /// </summary>
    public async Task<IReadOnlyList<AttributionJobRecord>> GetJobsAsync(CancellationToken ct = default)
    {
        await ReconcileMissingFilesAsync(ct).ConfigureAwait(false);
        return await _store.GetJobsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same reconciliation as GetJobsAsync before listing queue items.
    /// </summary>
    public async Task<IReadOnlyList<AttributionQueueListItemRecord>> GetQueueItemsAsync(CancellationToken ct = default)
    {
        await ReconcileMissingFilesAsync(ct).ConfigureAwait(false);
        return await _store.GetQueueItemsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels queued work whose file is no longer there. A catalog folder that is missing as a
    /// whole (for example a drive that is not mounted) is deliberately left alone.
    /// </summary>
    internal async Task<int> ReconcileMissingFilesAsync(CancellationToken ct = default)
    {
        IReadOnlyList<AttributionOpenItemLocation> openItems;
        // A failed read is logged at debug level and counts as zero cancelled items, so the list
        // calls still return. Cancellation is rethrown.
        try
        {
            openItems = await _store.GetOpenItemLocationsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "[QUEUE] Could not read the open attribution items to check their files.");
            return 0;
        }

        // Tests each open item with IsFileGone, where a blank path or blank folder never counts as
        // gone.
        var goneIds = openItems
            .Where(item => IsFileGone(item.FilePath, item.CatalogFolderPath))
            .Select(item => item.ItemId)
            .ToList();
        if (goneIds.Count == 0)
        {
            return 0;
        }

        // The store's count, not goneIds.Count, decides the log entry, the StateChanged event and
        // the return value.
        var cancelled = await _store.CancelItemsAsync(goneIds, FileMissingMessage, ct).ConfigureAwait(false);
        if (cancelled > 0)
        {
            _logger.LogInformation("[QUEUE] Cancelled {Count} attribution item(s) whose files no longer exist.", cancelled);
            RaiseStateChanged();
        }

        return cancelled;
    }

    /// <summary>
    /// Decides whether a queued file is gone for good. A folder that does not exist is deliberately
    /// ignored: the catalog may sit on a drive that is not mounted right now.
    /// </summary>
    private static bool IsFileGone(string? filePath, string? catalogFolderPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(catalogFolderPath))
            {
                return false;
            }

            // For example, an existing folder with a missing file gives true, and a missing folder
            // gives false whatever the file. An IOException or UnauthorizedAccessException also
            // gives false, so doubtful cases keep the item queued.
            return Directory.Exists(catalogFolderPath) && !File.Exists(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Delegates to the store without reconciling missing files.
    /// </summary>
    public Task<AttributionQueueListItemRecord?> GetActiveProcessingItemAsync(CancellationToken ct = default)
    {
        return _store.GetActiveProcessingItemAsync(ct);
    }

    public Task<IReadOnlyList<AttributionItemRecord>> GetItemsAsync(Guid jobId, CancellationToken ct = default)
    {
        return _store.GetItemsAsync(jobId, ct);
    }

    /// <summary>
    /// Passes failedOnly to the store unchanged, then wakes the worker and raises StateChanged.
    /// </summary>
    public async Task RetryJobAsync(Guid jobId, bool failedOnly = true, CancellationToken ct = default)
    {
        await _store.RetryJobAsync(jobId, failedOnly, ct).ConfigureAwait(false);
        _signal.Release();
        RaiseStateChanged();
    }

    /// <summary>
    /// Retries the chosen files of a job, with the same wake-up and StateChanged as RetryJobAsync.
    /// </summary>
    public async Task RetryItemsAsync(Guid jobId, IReadOnlyList<Guid> fileIds, CancellationToken ct = default)
    {
        await _store.RetryItemsAsync(jobId, fileIds, ct).ConfigureAwait(false);
        _signal.Release();
        RaiseStateChanged();
    }

    /// <summary>
    /// Requeues the chosen files with new settings, then wakes the worker like the retry methods.
    /// </summary>
    public async Task RequeueItemsWithSettingsAsync(Guid jobId, IReadOnlyList<Guid> fileIds, AttributionJobSettings settings, CancellationToken ct = default)
    {
        await _store.RequeueItemsWithSettingsAsync(jobId, fileIds, settings, ct).ConfigureAwait(false);
        _signal.Release();
        RaiseStateChanged();
    }

    /// <summary>
    /// Returns the number of rows the store updated, and StateChanged fires only when that number
    /// is positive.
    /// </summary>
    public async Task<int> RemapFilePathsAsync(IReadOnlyList<AttributionItemRelocation> relocations, CancellationToken ct = default)
    {
        var updated = await _store.RemapFilePathsAsync(relocations, ct).ConfigureAwait(false);
        if (updated > 0)
        {
            RaiseStateChanged();
        }

        return updated;
    }

    /// <summary>
    /// Cancels queued items under a folder and, if the running item lies under it, cancels that
    /// item too. The active item is read before the store update. When no rows are affected, the
    /// method returns 0 without touching the running item or waking the worker.
    /// </summary>
    public async Task<int> CancelItemsUnderFolderAsync(string folderPath, string? reason = null, CancellationToken ct = default)
    {
        var activeItem = await _store.GetActiveProcessingItemAsync(ct).ConfigureAwait(false);
        var affected = await _store.CancelItemsUnderFolderAsync(
            folderPath,
            string.IsNullOrWhiteSpace(reason) ? UserCancelledMessage : reason,
            ct).ConfigureAwait(false);

        if (affected <= 0)
        {
            return 0;
        }

        // The path test ignores case and requires a separator after the root, so folder "C:\Pics"
        // matches "C:\Pics\a.jpg" but not "C:\PicsOld\a.jpg".
        if (activeItem is not null && IsSameOrDescendantPath(activeItem.FilePath, folderPath))
        {
            CancellationTokenSource? activeItemCts;
            lock (_sync)
            {
                activeItemCts = _activeItemCts;
            }

            // Only the item token is cancelled and the worker token stays live, so the worker
            // records the item as Cancelled with UserCancelledMessage.
            activeItemCts?.Cancel();
        }

        _logger.LogInformation(
            "Cancelled AI attribution queue items before folder deletion. FolderPath={FolderPath} AffectedItems={AffectedItems}",
            folderPath,
            affected);
        // Wakes the worker so it claims the next item without waiting out its 2 second poll.
        _signal.Release();
        RaiseStateChanged();
        return affected;
    }

    /// <summary>
    /// Cancels the job in the store, then cancels the running item only when it belongs to this
    /// job. Unlike most other changes here, it does not release the signal.
    /// </summary>
    public async Task CancelJobAsync(Guid jobId, CancellationToken ct = default)
    {
        await _store.CancelJobAsync(jobId, ct).ConfigureAwait(false);
        CancellationTokenSource? activeItemCts = null;
        lock (_sync)
        {
            // Comparing the id and copying the token inside one lock ensures both refer to the
            // same running item.
            if (_activeJobId == jobId)
            {
                activeItemCts = _activeItemCts;
            }
        }

        activeItemCts?.Cancel();
        RaiseStateChanged();
    }

    /// <summary>
    /// Stores the approval and the optional edited draft, then wakes the worker.
    /// </summary>
    public async Task ApproveItemAsync(Guid itemId, AttributionMetadataDraft? editedDraft = null, CancellationToken ct = default)
    {
        await _store.ApproveItemAsync(itemId, editedDraft, ct).ConfigureAwait(false);
        _signal.Release();
        RaiseStateChanged();
    }

    /// <summary>
    /// A rejection only updates the store and raises StateChanged; the worker is not woken.
    /// </summary>
    public async Task RejectItemAsync(Guid itemId, string? reason = null, CancellationToken ct = default)
    {
        await _store.RejectItemAsync(itemId, reason, ct).ConfigureAwait(false);
        RaiseStateChanged();
    }

    /// <summary>
    /// Enqueue path of the generic API: it creates the job through the IAiJobStorageService view of
    /// the store, then wakes the worker like EnqueueJobAsync.
    /// </summary>
    async Task<AiJobInfo> IAiJobQueueService.EnqueueAsync(AiJobRequest request, CancellationToken ct)
    {
        var job = await AiJobStorage.CreateJobAsync(request, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Enqueued AI job {JobId}. JobType={JobType} ImageCount={ImageCount} RequiresModeration={RequiresModeration}",
            job.JobId,
            job.JobType,
            request.Images.Count,
            request.RequiresModeration);
        _signal.Release();
        RaiseStateChanged();
        return job;
    }

    /// <summary>
    /// These reads of the generic API go straight to the store without reconciling missing files.
    /// </summary>
    Task<IReadOnlyList<AiJobInfo>> IAiJobQueueService.GetJobsAsync(CancellationToken ct)
    {
        return AiJobStorage.GetJobsAsync(ct);
    }

    Task<IReadOnlyList<AiJobImageInfo>> IAiJobQueueService.GetJobImagesAsync(Guid jobId, CancellationToken ct)
    {
        return AiJobStorage.GetJobImagesAsync(jobId, ct);
    }

    Task<IReadOnlyList<AiJobResult>> IAiJobQueueService.GetJobResultsAsync(Guid jobId, CancellationToken ct)
    {
        return AiJobStorage.GetJobResultsAsync(jobId, ct);
    }

    /// <summary>
    /// Retry and cancel of the generic API reuse the attribution methods, so they wake the worker
    /// and raise StateChanged the same way.
    /// </summary>
    Task IAiJobQueueService.RetryAsync(Guid jobId, bool failedOnly, CancellationToken ct)
    {
        return RetryJobAsync(jobId, failedOnly, ct);
    }

    Task IAiJobQueueService.RetryImagesAsync(Guid jobId, IReadOnlyList<Guid> fileIds, CancellationToken ct)
    {
        return RetryItemsAsync(jobId, fileIds, ct);
    }

    Task IAiJobQueueService.CancelAsync(Guid jobId, CancellationToken ct)
    {
        return CancelJobAsync(jobId, ct);
    }

    /// <summary>
    /// Any exception thrown while ct is live is logged, and WorkerLoopAsync is entered again after
    /// 2 seconds, which runs startup recovery again. If cancellation interrupts that pause, the
    /// method returns. Exceptions thrown once ct is cancelled are not caught and leave this method.
    /// </summary>
    private async Task RunWorkerLoopAsync(CancellationToken ct)
    {
        // An unexpected exception restarts the loop after the usual poll interval; startup
        // recovery then returns interrupted items to the queue.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await WorkerLoopAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "AI attribution queue worker loop failed and will restart.");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Recovery runs first. Each later round checks balance-paused items, cancels items whose files
    /// are missing, claims the next item and runs its job through the executor. Only one item is in
    /// flight at a time, and a cancellation of ct ends the method quietly.
    /// </summary>
    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        try
        {
            await RunStartupRecoveryAsync(ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                // A null result means go on and claim. TimeSpan.Zero means items were resumed and
                // the round restarts at once, and a positive value means wait; while any value
                // comes back, no item is claimed. For example, a refresh 30 s away blocks up to 30
                // s, or less if an enqueue or retry releases the signal.
                var resumeDelay = await TryResumeBalancePausedItemsAsync(ct).ConfigureAwait(false);
                if (resumeDelay is not null)
                {
                    // A negative delay, meaning the refresh time has already passed, is not waited
                    // on; the loop simply asks again.
                    if (resumeDelay.Value > TimeSpan.Zero)
                    {
                        await _signal.WaitAsync(resumeDelay.Value, ct).ConfigureAwait(false);
                    }

                    continue;
                }

                // Runs on every round, including idle rounds every 2 seconds, before each claim.
                await ReconcileMissingFilesAsync(ct).ConfigureAwait(false);
                // The claim carries both the item and its job; null means nothing is ready.
                var claim = await _store.TryClaimNextItemAsync(ct).ConfigureAwait(false);
                if (claim is null)
                {
                    // Waits at most 2 seconds, or less when a caller releases the signal.
                    await _signal.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                    continue;
                }

                // Applies to the claimed item the same rule that reconciliation uses.
                if (IsFileGone(claim.Item.FilePath, claim.Item.CatalogFolderPath))
                {
                    // The file may have been renamed or removed outside the queue.
                    // Cancel the item instead of spending an AI call on it.
                    _logger.LogInformation(
                        "AI attribution item {ItemId} cancelled before processing: its file no longer exists. FilePath={FilePath}",
                        claim.Item.ItemId,
                        claim.Item.FilePath);
                    await _store.SetItemStatusAsync(
                            claim.Item.ItemId,
                            AttributionItemStatus.Cancelled,
                            error: FileMissingMessage,
                            ct: ct)
                        .ConfigureAwait(false);
                    RaiseStateChanged();
                    continue;
                }

                _logger.LogInformation(
                    "AI attribution worker claimed item {ItemId} for job {JobId}. FilePath={FilePath} Status={Status}",
                    claim.Item.ItemId,
                    claim.Job.JobId,
                    claim.Item.FilePath,
                    claim.Item.Status);

                // Each item gets its own token linked to ct, so a user cancel stops only this item
                // while shutdown stops both. The using declaration disposes it at the end of each
                // round.
                using var itemCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Publishing the job id and token together lets CancelJobAsync and
                // CancelItemsUnderFolderAsync reach the running item.
                lock (_sync)
                {
                    _activeJobId = claim.Job.JobId;
                    _activeItemCts = itemCts;
                }

                RaiseStateChanged();

                try
                {
                    // Runs the same job again after each quota pause until it completes or another
                    // exception ends it; the number of rounds has no limit here.
                    while (true)
                    {
                        try
                        {
                            // The entitlement check runs on every attempt, so access lost during a
                            // quota wait ends the item through the
                            // AiTaggingEntitlementDeniedException handler below.
                            AiTaggingEntitlementDeniedException.ThrowIfDenied(_featureGate);
                            await _executor.ExecuteAsync(claim.Job.JobId, itemCts.Token).ConfigureAwait(false);
                            break;
                        }
                        catch (OpenRouterQuotaUnavailableException quotaException) when (!itemCts.IsCancellationRequested && !ct.IsCancellationRequested)
                        {
                            // A RetryAfter of zero or less falls back to 5 seconds: RetryAfter 0
                            // gives a 5 s wait, and RetryAfter 30 s gives 30 s. The delay uses the
                            // item token, so a cancel ends the wait.
                            var quotaResumeDelay = quotaException.RetryAfter > TimeSpan.Zero ? quotaException.RetryAfter : TimeSpan.FromSeconds(5);
                            _logger.LogWarning(
                                "AI attribution paused by OpenRouter quota. ItemId={ItemId} FilePath={FilePath} Reason={Reason} RetryAfter={RetryAfter}",
                                claim.Item.ItemId,
                                claim.Item.FilePath,
                                quotaException.Reason,
                                quotaResumeDelay);
                            RaiseStateChanged();
                            await Task.Delay(quotaResumeDelay, itemCts.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (itemCts.IsCancellationRequested || ct.IsCancellationRequested)
                {
                    // The worker token tells shutdown from a user cancel. Shutdown returns the
                    // item to the queue with its claim-time result, while a user cancel marks it
                    // Cancelled. Both writes use CancellationToken.None because the usual tokens
                    // are already cancelled.
                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogInformation(
                            "AI attribution processing re-queued after application shutdown for item {ItemId}. FilePath={FilePath}",
                            claim.Item.ItemId,
                            claim.Item.FilePath);
                        await _store.RequeueInterruptedItemAsync(
                                claim.Item.ItemId,
                                claim.Item.Result,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "AI attribution processing cancelled by user for item {ItemId}. FilePath={FilePath}",
                            claim.Item.ItemId,
                            claim.Item.FilePath);
                        await _store.SetItemStatusAsync(
                                claim.Item.ItemId,
                                AttributionItemStatus.Cancelled,
                                claim.Item.Result,
                                UserCancelledMessage,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                }
                catch (AiProviderBillingException ex)
                {
                    // Re-reads the item so the status write keeps any result stored while the job
                    // ran. The claim snapshot is used if the read returns null.
                    var latestItem = await _store.GetItemAsync(claim.Item.ItemId, CancellationToken.None)
                        .ConfigureAwait(false)
                        ?? claim.Item;

                    _logger.LogWarning(
                        "AI attribution paused by {Provider} billing. ItemId={ItemId} ErrorCode={ErrorCode}. Manual retry is required.",
                        ex.ProviderName,
                        latestItem.ItemId,
                        ex.ErrorCode);

                    // The item becomes PausedDueToBalance, and the store pauses its pending items
                    // with the same message.
                    await _store.SetItemStatusAsync(
                            latestItem.ItemId,
                            AttributionItemStatus.PausedDueToBalance,
                            latestItem.Result,
                            ex.Message,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                    await _store.PausePendingItemsDueToBalanceAsync(ex.Message, CancellationToken.None)
                        .ConfigureAwait(false);
                    // A catalog failure is only logged here, so the pause stays recorded in the
                    // store.
                    try
                    {
                        await SaveFailureToCatalogAsync(
                                latestItem,
                                claim.Job.Settings.Prompt,
                                ex.Message,
                                generatedResult: null,
                                CancellationToken.None,
                                AttributionItemStatus.PausedDueToBalance)
                            .ConfigureAwait(false);
                    }
                    catch (Exception catalogException)
                    {
                        _logger.LogWarning(catalogException, "Could not store the billing error in the catalog for {FilePath}.", latestItem.FilePath);
                    }

                }
                catch (OpenRouterUsageUnavailableException paidUsageException) when (!itemCts.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    // Here the catalog gets the error before the item status is written. The item
                    // ends as Failed rather than PausedDueToBalance, and pending items are still paused.
                    var latestItem = await _store.GetItemAsync(claim.Item.ItemId, CancellationToken.None)
                        .ConfigureAwait(false)
                        ?? claim.Item;

                    _logger.LogWarning(
                        "AI attribution paused by OpenRouter paid usage guard. ItemId={ItemId} FilePath={FilePath} Reason={Reason} RetryAfter={RetryAfter}",
                        claim.Item.ItemId,
                        claim.Item.FilePath,
                        paidUsageException.Reason,
                        paidUsageException.RetryAfter);

                    await SaveFailureToCatalogAsync(
                            latestItem,
                            claim.Job.Settings.Prompt,
                            paidUsageException.Message,
                            generatedResult: null,
                            CancellationToken.None,
                            status: AttributionItemStatus.Failed)
                        .ConfigureAwait(false);
                    await _store.SetItemStatusAsync(
                            latestItem.ItemId,
                            AttributionItemStatus.Failed,
                            latestItem.Result,
                            paidUsageException.Message,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                    await _store.PausePendingItemsDueToBalanceAsync(paidUsageException.Message, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (OpenAiAttributionModelUnsupportedException unsupportedModelException)
                {
                    // The item is marked Failed with the exception message, with no catalog record
                    // and no pause of other items.
                    var latestItem = await _store.GetItemAsync(claim.Item.ItemId, CancellationToken.None)
                        .ConfigureAwait(false) ?? claim.Item;
                    _logger.LogWarning(
                        "OpenAI model {ModelId} cannot perform photo attribution. ItemId={ItemId}; a compatible model and manual retry are required.",
                        unsupportedModelException.ModelId,
                        latestItem.ItemId);
                    await _store.SetItemStatusAsync(
                            latestItem.ItemId,
                            AttributionItemStatus.Failed,
                            latestItem.Result,
                            unsupportedModelException.Message,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (AiTaggingEntitlementDeniedException accessException)
                {
                    // Raised by ThrowIfDenied before the executor runs. The item is marked Failed
                    // without a catalog record or a pause of other items.
                    var latestItem = await _store.GetItemAsync(claim.Item.ItemId, CancellationToken.None)
                        .ConfigureAwait(false) ?? claim.Item;
                    _logger.LogInformation(
                        "AI attribution access is unavailable for {FilePath}; the item requires a manual retry after access is restored.",
                        latestItem.FilePath);
                    await _store.SetItemStatusAsync(
                            latestItem.ItemId,
                            AttributionItemStatus.Failed,
                            latestItem.Result,
                            accessException.Message,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Also catches a quota exception thrown after a cancel, which misses the
                    // filters above, and an OperationCanceledException thrown while neither token
                    // is cancelled.
                    var latestItem = await _store.GetItemAsync(claim.Item.ItemId, CancellationToken.None)
                        .ConfigureAwait(false) ?? claim.Item;
                    _logger.LogWarning(ex, "AI attribution processing failed for {FilePath}", claim.Item.FilePath);

                    try
                    {
                        await SaveFailureToCatalogAsync(
                                latestItem,
                                claim.Job.Settings.Prompt,
                                ex.Message,
                                generatedResult: null,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception catalogException)
                    {
                        _logger.LogWarning(catalogException, "Could not store the failure in the catalog for {FilePath}.", latestItem.FilePath);
                    }

                    // With AutoRequeueFailedItems the item moves to the tail of its job instead of
                    // being marked Failed, so the rest of the job runs before it is tried again.
                    // In both cases the catalog holds the error from the call above, unless that write failed.
                    if (claim.Job.Settings.Execution.AutoRequeueFailedItems)
                    {
                        _logger.LogInformation(
                            "AI attribution auto-requeued failed item {ItemId} to the end of the job queue. FilePath={FilePath}",
                            latestItem.ItemId,
                            latestItem.FilePath);
                        await _store.RequeueFailedItemToQueueTailAsync(
                                latestItem.ItemId,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await _store.SetItemStatusAsync(
                                latestItem.ItemId,
                                AttributionItemStatus.Failed,
                                latestItem.Result,
                                ex.Message,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Clears the token only while it is still this item's, and always clears the
                    // job id.
                    lock (_sync)
                    {
                        if (ReferenceEquals(_activeItemCts, itemCts))
                        {
                            _activeItemCts = null;
                        }

                        _activeJobId = null;
                    }

                    // Announces that no item is active.
                    RaiseStateChanged();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Has the store recover items interrupted by an earlier run, and loads pending jobs only to
    /// log their count. It runs each time WorkerLoopAsync starts, including after a restart from an
    /// exception.
    /// </summary>
    private async Task RunStartupRecoveryAsync(CancellationToken ct)
    {
        var recoveredItems = await AiJobStorage.RecoverInterruptedJobsAsync(ct).ConfigureAwait(false);
        var pendingJobs = await AiJobStorage.LoadPendingJobsAsync(ct).ConfigureAwait(false);
        _logger.LogInformation(
            "AI queue startup recovery completed. RecoveredItems={RecoveredItems} PendingJobs={PendingJobs}",
            recoveredItems,
            pendingJobs.Count);
        RaiseStateChanged();
    }

    /// <summary>
    /// Decides whether balance-paused items may resume and how long the worker should wait. null
    /// means there is nothing to resume, so the worker goes on to claim. Zero means items were
    /// resumed and the signal released, and a positive span means usage is still blocked and the
    /// worker should wait.
    /// </summary>
    private async Task<TimeSpan?> TryResumeBalancePausedItemsAsync(CancellationToken ct)
    {
        // Without AI access the paused items stay waiting on an explicit retry.
        if (!AiTaggingEntitlementDeniedException.IsAllowed(_featureGate))
        {
            return null;
        }

        // Counts the items the store treats as auto-resumable; with none, normal claiming goes on.
        var resumableCount = await _store.GetAutoResumableBalancePausedItemCountAsync(ct).ConfigureAwait(false);
        if (resumableCount <= 0)
        {
            return null;
        }

        var aiSettings = await _navigationStateService.GetAiProviderSettingsAsync(ct).ConfigureAwait(false);

        // Direct OpenAI failures are provider or credit errors. No OpenRouter
        // balance state can prove they are recovered, so they need a deliberate
        // retry instead of background polling.
        if (AiProviderSettingsInspector.IsDirectOpenAi(aiSettings))
        {
            return null;
        }

        // Without an OpenRouter provider, without an API key, or with a free model, no usage check
        // is made and paused items resume at once.
        if (!string.Equals(aiSettings.ActiveProviderKind, "openrouter", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(aiSettings.OpenRouter.ApiKey)
            || _openRouterUsageService.IsFreeModel(aiSettings.OpenRouter, null))
        {
            await _store.ResumeAutoResumableBalancePausedItemsAsync(ct).ConfigureAwait(false);
            RaiseStateChanged();
            // Releasing the signal lets the worker's next wait return at once, so resumed items
            // are claimed without the 2 second poll.
            _signal.Release();
            return TimeSpan.Zero;
        }

        // Usage is queried only for a keyed OpenRouter setup with a non-free model. An exception
        // here ends WorkerLoopAsync, and RunWorkerLoopAsync restarts it.
        var usageInfo = await _openRouterUsageService.GetUsageInfoAsync(aiSettings.OpenRouter, null, false, ct)
            .ConfigureAwait(false);
        if (!usageInfo.IsBlocked)
        {
            await _store.ResumeAutoResumableBalancePausedItemsAsync(ct).ConfigureAwait(false);
            RaiseStateChanged();
            _signal.Release();
            return TimeSpan.Zero;
        }

        // While usage is still blocked, pending items are paused too, with the usage status
        // message.
        await _store.PausePendingItemsDueToBalanceAsync(usageInfo.StatusMessage, ct).ConfigureAwait(false);
        RaiseStateChanged();
        // A NextRefreshUtc 90 s ahead gives 90 s. Without a refresh time, PaidUsageUnavailable
        // gives 1 minute and any other block reason gives 10 minutes.
        return usageInfo.NextRefreshUtc is { } nextRefreshUtc
            ? nextRefreshUtc - DateTime.UtcNow
            : usageInfo.BlockReason == OpenRouterUsageBlockReason.PaidUsageUnavailable
                ? TimeSpan.FromMinutes(1)
                : TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Re-raises executor commits as this service's ItemCommitted event, with this service as the
    /// sender.
    /// </summary>
    private void Executor_ItemCommitted(object? sender, AttributionItemCommittedEventArgs e)
    {
        try
        {
            ItemCommitted?.Invoke(this, e);
        }
        catch
        {
            // Commit notifications must never break file processing.
        }
    }

    /// <summary>
    /// Returns true when the candidate equals the root or lies under it, ignoring case; blank input
    /// returns false. The separator added before the prefix test keeps sibling folders that share a
    /// prefix from matching.
    /// </summary>
    private static bool IsSameOrDescendantPath(string? candidatePath, string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(rootPath))
        {
            return false;
        }

        var normalizedCandidate = NormalizePath(candidatePath);
        var normalizedRoot = NormalizePath(rootPath);

        return string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || normalizedCandidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || normalizedCandidate.StartsWith(normalizedRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// If FolderPaths.Normalize throws, falls back to trimming whitespace and trailing separators,
    /// so "C:\Pics\ " becomes "C:\Pics".
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return FolderPaths.Normalize(path);
        }
        catch
        {
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// An approved item with a result is saved as a draft and applied. Otherwise the item may be
    /// skipped, or it gets a draft reused in Repeat mode or generated by the model; the draft is
    /// saved, and the item ends Skipped (draft only), NeedsReview (moderation) or with the apply
    /// outcome. A failed generation is written to both the catalog and the store.
    /// </summary>
    private async Task ProcessClaimAsync(AttributionQueueWorkClaim claim, CancellationToken ct)
    {
        var effectivePromptSettings = await BuildEffectivePromptSettingsAsync(
                claim.Item.FilePath,
                claim.Job.Settings.Prompt,
                ct)
            .ConfigureAwait(false);

        _logger.LogInformation(
            "AI attribution processing started for item {ItemId}. FilePath={FilePath} Mode={Mode} StoreDraftOnly={StoreDraftOnly} SkipAlreadyFilledFiles={SkipAlreadyFilledFiles}",
            claim.Item.ItemId,
            claim.Item.FilePath,
            claim.Job.Mode,
            claim.Job.Settings.Execution.StoreDraftOnly,
            claim.Job.Settings.Execution.SkipAlreadyFilledFiles);

        // Approved items reuse their stored result instead of calling the model.
        if (claim.Item.Result is not null && claim.Item.Status == AttributionItemStatus.Approved)
        {
            await SaveDraftToCatalogAsync(claim.Item, effectivePromptSettings, claim.Item.Result, null, ct).ConfigureAwait(false);
            var outcome = await _applyService.ApplyAsync(
                    claim.Item,
                    claim.Item.Result,
                    claim.Job.Settings,
                    ct)
                .ConfigureAwait(false);

            await _store.SetItemStatusAsync(claim.Item.ItemId, outcome.FinalStatus, claim.Item.Result, outcome.Message, ct)
                .ConfigureAwait(false);
            return;
        }

        // ShouldSkipAsync decides from existing metadata and the job settings; a skipped item ends
        // Skipped with a fixed message.
        if (await _applyService.ShouldSkipAsync(claim.Item, claim.Job.Settings, ct).ConfigureAwait(false))
        {
            _logger.LogInformation(
                "AI attribution skipped for item {ItemId}. FilePath={FilePath} because existing metadata is already filled and SkipAlreadyFilledFiles=true.",
                claim.Item.ItemId,
                claim.Item.FilePath);
            await _store.SetItemStatusAsync(
                    claim.Item.ItemId,
                    AttributionItemStatus.Skipped,
                    error: "Skipped: metadata already contains attribution values.",
                    ct: ct)
                .ConfigureAwait(false);
            return;
        }

        AttributionMetadataDraft? draft = null;
        ImageAttributionResult? generatedResult = null;

        // Repeat mode asks the store for a reusable draft of the job; if it returns null, the
        // model is called as usual.
        if (claim.Job.Mode == AttributionJobMode.Repeat)
        {
            draft = await _store.GetReusableDraftAsync(claim.Job.JobId, ct).ConfigureAwait(false);
        }

        if (draft is null)
        {
            _logger.LogInformation(
                "AI attribution invoking model for item {ItemId}. FilePath={FilePath}",
                claim.Item.ItemId,
                claim.Item.FilePath);
            generatedResult = await _mediaAttributionService
                .GenerateMetadataAsync(claim.Item.FilePath, effectivePromptSettings, ct)
                .ConfigureAwait(false);

            if (!generatedResult.IsSuccess)
            {
                // A failure without a message gets the same default text that
                // SaveFailureToCatalogAsync uses.
                var errorMessage = string.IsNullOrWhiteSpace(generatedResult.ErrorMessage)
                    ? "The AI model returned no usable metadata."
                    : generatedResult.ErrorMessage;

                _logger.LogWarning(
                    "AI attribution model returned failure for item {ItemId}. FilePath={FilePath} Error={Error}",
                    claim.Item.ItemId,
                    claim.Item.FilePath,
                    generatedResult.ErrorMessage ?? "(no error message)");

                await SaveFailureToCatalogAsync(
                        claim.Item,
                        effectivePromptSettings,
                        errorMessage,
                        generatedResult,
                        ct,
                        AttributionItemStatus.Failed)
                    .ConfigureAwait(false);
                await _store.SetItemStatusAsync(
                        claim.Item.ItemId,
                        AttributionItemStatus.Failed,
                        error: errorMessage,
                        ct: ct)
                    .ConfigureAwait(false);
                return;
            }

            _logger.LogInformation(
                "AI attribution model completed for item {ItemId}. FilePath={FilePath} TitleLength={TitleLength} KeywordCount={KeywordCount}",
                claim.Item.ItemId,
                claim.Item.FilePath,
                generatedResult.Title?.Length ?? 0,
                generatedResult.Keywords.Count);

            // Copies only the metadata fields into the draft; the raw request and response reach
            // the catalog through generatedResult.
            draft = new AttributionMetadataDraft
            {
                Title = generatedResult.Title,
                Headline = generatedResult.Headline,
                Description = generatedResult.Description,
                PrimaryCategory = generatedResult.PrimaryCategory,
                SupplementalCategories = generatedResult.SupplementalCategories,
                Keywords = generatedResult.Keywords
            };
        }

        // Saving before the branches means the draft-only, review and apply paths all leave the
        // draft in the catalog.
        await SaveDraftToCatalogAsync(claim.Item, effectivePromptSettings, draft, generatedResult, ct).ConfigureAwait(false);

        // Draft-only jobs store the draft on the item and mark it Skipped.
        if (claim.Job.Settings.Execution.StoreDraftOnly)
        {
            await _store.SetItemStatusAsync(
                    claim.Item.ItemId,
                    AttributionItemStatus.Skipped,
                    draft,
                    "AI draft stored in catalog.",
                    ct)
                .ConfigureAwait(false);
            return;
        }

        // With moderation the item waits in NeedsReview with its draft, and ApplyAsync is not
        // called.
        if (claim.Job.Settings.Execution.ModerateBeforeApplying)
        {
            await _store.SetItemStatusAsync(
                    claim.Item.ItemId,
                    AttributionItemStatus.NeedsReview,
                    draft,
                    ct: ct)
                .ConfigureAwait(false);
            return;
        }

        var applyOutcome = await _applyService.ApplyAsync(claim.Item, draft, claim.Job.Settings, ct).ConfigureAwait(false);
        await _store.SetItemStatusAsync(
                claim.Item.ItemId,
                applyOutcome.FinalStatus,
                draft,
                applyOutcome.Message,
                ct)
            .ConfigureAwait(false);

        // The File commit event fires only for Completed. Other outcomes get only the Draft event
        // raised by SaveDraftToCatalogAsync.
        if (applyOutcome.FinalStatus == AttributionItemStatus.Completed)
        {
            RaiseItemCommitted(
                claim.Item,
                applyOutcome.FinalStatus,
                AttributionItemCommittedKind.File,
                draft.HasAnyValues,
                false);
        }
    }

    /// <summary>
    /// Returns the prompt settings unchanged when a place hint is already set or no place can be
    /// applied, and otherwise a copy with the resolved place. Resolver errors are logged and
    /// ignored, so attribution goes on without a place. The job's settings object is never
    /// modified.
    /// </summary>
    private async Task<AttributionPromptSettings> BuildEffectivePromptSettingsAsync(
        string filePath,
        AttributionPromptSettings promptSettings,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(promptSettings.PlaceHint))
        {
            return promptSettings;
        }

        try
        {
            var resolution = await _geoPlaceResolverService.ResolveAsync(filePath, ct).ConfigureAwait(false);
            if (!resolution.CanApplyPlace)
            {
                return promptSettings;
            }

            _logger.LogInformation(
                "AI attribution resolved automatic Place '{Place}' for {FilePath} from {Source}.",
                resolution.Place,
                filePath,
                resolution.Source);

            return ClonePromptSettingsWithPlaceHint(promptSettings, resolution.Place);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to resolve an automatic Place for {FilePath}. AI attribution will continue without a derived place.",
                filePath);
            return promptSettings;
        }
    }

    /// <summary>
    /// Builds a new settings object from the listed properties and replaces PlaceHint. A blank hint
    /// becomes null, and "  Rome " becomes "Rome".
    /// </summary>
    private static AttributionPromptSettings ClonePromptSettingsWithPlaceHint(
        AttributionPromptSettings promptSettings,
        string? placeHint)
    {
        return new AttributionPromptSettings
        {
            KeywordsCount = promptSettings.KeywordsCount,
            MaxTokens = promptSettings.MaxTokens,
            ModelRetryRequests = promptSettings.ModelRetryRequests,
            KeywordTopUpRequests = promptSettings.KeywordTopUpRequests,
            SingleWordKeywordsOnly = promptSettings.SingleWordKeywordsOnly,
            Language = promptSettings.Language,
            AiMode = promptSettings.AiMode,
            Style = promptSettings.Style,
            Tone = promptSettings.Tone,
            RequiredKeywords = promptSettings.RequiredKeywords,
            ExcludedKeywords = promptSettings.ExcludedKeywords,
            PlaceHint = string.IsNullOrWhiteSpace(placeHint) ? null : placeHint.Trim(),
            ObjectHint = promptSettings.ObjectHint,
            PromptHint = promptSettings.PromptHint,
            ContextHint = promptSettings.ContextHint,
            ContextHintIsAuthoritative = promptSettings.ContextHintIsAuthoritative
        };
    }

    /// <summary>
    /// Writes the prompt, the draft and the raw exchange to the catalog, then raises a Draft commit
    /// event. Without a generatedResult, as for approved or reused drafts, the raw fields are empty
    /// strings and ParsedStructuredOutput is true.
    /// </summary>
    private async Task SaveDraftToCatalogAsync(
        AttributionItemRecord item,
        AttributionPromptSettings promptSettings,
        AttributionMetadataDraft draft,
        ImageAttributionResult? generatedResult,
        CancellationToken ct)
    {
        await _catalogService.SaveAiMetadataDraftAsync(
                item.CatalogDatabasePath,
                item.RelativePath,
                new StoredAiMetadataDraft
                {
                    Prompt = CreateStoredAiMetadataPrompt(promptSettings),
                    Result = draft,
                    RawRequest = generatedResult?.RawRequest ?? string.Empty,
                    RawResponse = generatedResult?.RawResponse ?? string.Empty,
                    ParsedStructuredOutput = generatedResult?.ParsedStructuredOutput ?? true,
                    GeneratedAtUtc = DateTime.UtcNow
                },
                ct)
            .ConfigureAwait(false);
        // The event reports Skipped for every draft save, whatever the item's final status will
        // be.
        RaiseItemCommitted(
            item,
            AttributionItemStatus.Skipped,
            AttributionItemCommittedKind.Draft,
            draft.HasAnyValues,
            false);
    }

    /// <summary>
    /// Records an error in the catalog while keeping an earlier draft: the result and generation
    /// time come from the existing record, and the raw text does too unless the new result has
    /// non-blank values.
    /// </summary>
    private async Task SaveFailureToCatalogAsync(
        AttributionItemRecord item,
        AttributionPromptSettings promptSettings,
        string errorMessage,
        ImageAttributionResult? generatedResult,
        CancellationToken ct,
        AttributionItemStatus status = AttributionItemStatus.Failed)
    {
        var existingDraft = await _catalogService.GetAiMetadataDraftAsync(item.CatalogDatabasePath, item.RelativePath, ct)
            .ConfigureAwait(false);

        // For example, an existing response "R1" and a failed result with a blank response keep
        // "R1". ParsedStructuredOutput takes the new value, else the old one, else false, and a
        // blank error message becomes the default text.
        var storedDraft = new StoredAiMetadataDraft
        {
            Prompt = CreateStoredAiMetadataPrompt(promptSettings),
            Result = existingDraft?.Result ?? new AttributionMetadataDraft(),
            RawRequest = string.IsNullOrWhiteSpace(generatedResult?.RawRequest)
                ? existingDraft?.RawRequest ?? string.Empty
                : generatedResult!.RawRequest,
            RawResponse = string.IsNullOrWhiteSpace(generatedResult?.RawResponse)
                ? existingDraft?.RawResponse ?? string.Empty
                : generatedResult!.RawResponse,
            ParsedStructuredOutput = generatedResult?.ParsedStructuredOutput ?? existingDraft?.ParsedStructuredOutput ?? false,
            GeneratedAtUtc = existingDraft?.GeneratedAtUtc ?? DateTime.UtcNow,
            ErrorMessage = string.IsNullOrWhiteSpace(errorMessage)
                ? "The AI model returned no usable metadata."
                : errorMessage.Trim(),
            ErrorOccurredAtUtc = DateTime.UtcNow
        };

        await _catalogService.SaveAiMetadataDraftAsync(
                item.CatalogDatabasePath,
                item.RelativePath,
                storedDraft,
                ct)
            .ConfigureAwait(false);
        // Reports a Failure commit with HasStoredAiError true, and with HasStoredAiDraft taken
        // from the kept result.
        RaiseItemCommitted(item, status, AttributionItemCommittedKind.Failure, storedDraft.Result.HasAnyValues, true);
    }

    /// <summary>
    /// Stores a subset of the prompt settings; MaxTokens takes EffectiveMaxTokens rather than the
    /// raw setting.
    /// </summary>
    private static StoredAiMetadataPrompt CreateStoredAiMetadataPrompt(AttributionPromptSettings promptSettings)
    {
        return new StoredAiMetadataPrompt
        {
            KeywordsCount = promptSettings.KeywordsCount,
            MaxTokens = promptSettings.EffectiveMaxTokens,
            ModelRetryRequests = promptSettings.ModelRetryRequests,
            KeywordTopUpRequests = promptSettings.KeywordTopUpRequests,
            SingleWordKeywordsOnly = promptSettings.SingleWordKeywordsOnly,
            AiMode = promptSettings.AiMode,
            PlaceHint = promptSettings.PlaceHint,
            ObjectHint = promptSettings.ObjectHint,
            PromptHint = promptSettings.PromptHint
        };
    }

    /// <summary>
    /// Each call cancels the pending timer and starts a new 150 ms one, so only the last call of a
    /// burst raises the event. Calls at 0, 50 and 100 ms give one event near 250 ms.
    /// </summary>
    private void RaiseStateChanged()
    {
        if (_disposed)
        {
            return;
        }

        // Progress events can arrive many times per second. Coalesce them into a
        // single invocation shortly after the burst settles.
        CancellationToken token;
        lock (_sync)
        {
            // The old source is cancelled before disposal so its delay ends. The swap happens
            // under the lock, so two concurrent callers cannot both keep a live timer.
            _stateChangedCts?.Cancel();
            _stateChangedCts?.Dispose();
            _stateChangedCts = new CancellationTokenSource();
            token = _stateChangedCts.Token;
        }

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(StateChangedDebounce, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Checks the token again, since cancellation can come after the delay has already
            // completed.
            if (token.IsCancellationRequested)
            {
                return;
            }

            try
            {
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Subscribers must not break queue execution.
            }
        }).Observe(_logger, "AI attribution queue state-change debounce");
    }

    /// <summary>
    /// Raises the event synchronously on the calling thread and swallows subscriber failures.
    /// </summary>
    private void RaiseItemCommitted(
        AttributionItemRecord item,
        AttributionItemStatus status,
        AttributionItemCommittedKind kind,
        bool hasStoredAiDraft,
        bool hasStoredAiError)
    {
        try
        {
            ItemCommitted?.Invoke(this, new AttributionItemCommittedEventArgs
            {
                JobId = item.JobId,
                ItemId = item.ItemId,
                FilePath = item.FilePath,
                Status = status,
                Kind = kind,
                HasStoredAiDraft = hasStoredAiDraft,
                HasStoredAiError = hasStoredAiError
            });
        }
        catch
        {
            // Subscribers must not break queue execution.
        }
    }

    /// <summary>
    /// Throws ObjectDisposedException once Dispose has run; Start is its only caller.
    /// </summary>
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}

/*
 * Generates thumbnails for file paths in the background with a fixed pool of worker tasks. It
 * reports each result, failure and progress count through callbacks that run via a caller-supplied
 * UI dispatcher. Callers set an active session id, then enqueue paths for it: paths with a usable
 * cached thumbnail are reported at once, and the rest go into a FIFO queue that workers drain as a
 * semaphore signals them. Each path records the latest session that asked for it, so a worker
 * drops work for an inactive session and re-queues a path whose request moved to another session
 * while it ran. Locks are always taken in the order session lock, then queue lock, never the
 * reverse.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class ThumbnailLoader : IThumbnailLoader, IDisposable, IMemoryDiagnosticsSource
{
    /// <summary>
    /// Size of the worker pool started in the constructor; also reported as the worker limit in
    /// memory snapshots.
    /// </summary>
    private const int MaxParallelThumbnails = 10;

    private readonly IThumbnailService _thumbnailService;
    private readonly ILogger<ThumbnailLoader> _logger;
    /// <summary>
    /// FIFO of paths waiting for a worker; _pendingPaths mirrors its contents so membership checks
    /// and duplicate suppression do not scan the queue.
    /// </summary>
    private readonly System.Collections.Generic.Queue<string> _pendingQueue = new();
    /// <summary>
    /// Guards the queue, the pending and running sets and _requestedSessions together; _sessionLock
    /// may be held while taking it, never the other way round.
    /// </summary>
    private readonly System.Threading.Lock _queueLock = new();
    private readonly System.Threading.Lock _sessionLock = new();
    private readonly System.Collections.Generic.HashSet<string> _pendingPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest session that asked for each queued or running path; a later request overwrites the
    /// earlier one, which is how a worker learns its result is stale or must be redone.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, long> _requestedSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Generic.HashSet<string> _runningPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Tasks.Task[] _workers;
    /// <summary>
    /// Counts queued items: one release per enqueue, plus extra releases at dispose to wake every
    /// worker; a worker that wakes to an empty queue just waits again.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _queueSignal = new(0);
    private readonly System.Threading.CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Cancelled and replaced on each session switch or CancelAll; workers link its token with the
    /// shutdown token so either one aborts generation.
    /// </summary>
    private System.Threading.CancellationTokenSource _activeSessionCts = new();
    private System.Func<long, string, string, bool>? _onThumbnailLoaded;
    private System.Action<long, string, System.Exception?>? _onThumbnailFailed;
    private System.Action<long, int, int>? _onThumbnailProgress;
    private System.Action<System.Action>? _uiDispatcher;
    /// <summary>
    /// Session whose results are reported; written under _sessionLock and read atomically
    /// elsewhere.
    /// </summary>
    private long _activeSessionId;
    /// <summary>
    /// Per-session progress counters, reset by SetActiveSession and updated with Interlocked; they
    /// feed the progress callback as completed and total.
    /// </summary>
    private int _sessionTotal;
    private int _sessionCompleted;

    public ThumbnailLoader(IJobScheduler jobScheduler, IThumbnailService thumbnailService, ILogger<ThumbnailLoader> logger)
    {
        _thumbnailService = thumbnailService;
        _logger = logger;
        // Workers start immediately and run until Dispose; the ids 1 to 10 appear only in log
        // messages.
        _workers = Enumerable.Range(1, MaxParallelThumbnails)
            .Select(workerId => System.Threading.Tasks.Task.Run(() => WorkerLoopAsync(workerId)))
            .ToArray();
    }

    public void SetUiDispatcher(System.Action<System.Action>? dispatcher)
    {
        _uiDispatcher = dispatcher;
    }

    /// <summary>
    /// The callbacks are read when a dispatched action runs, not when it is queued, so replacing
    /// one may affect reports already handed to the dispatcher.
    /// </summary>
    public void SetThumbnailLoadedCallback(System.Func<long, string, string, bool>? callback)
    {
        _onThumbnailLoaded = callback;
    }

    public void SetThumbnailFailedCallback(System.Action<long, string, System.Exception?>? callback)
    {
        _onThumbnailFailed = callback;
    }

    public void SetThumbnailProgressCallback(System.Action<long, int, int>? callback)
    {
        _onThumbnailProgress = callback;
    }

    /// <summary>
    /// Order matters: the old token source is cancelled so running generations abort, and the
    /// pending queue is emptied so none of its old-session items is started. Running paths keep
    /// their request entries until FinishRunningPath drops or re-queues them.
    /// </summary>
    public void SetActiveSession(long sessionId)
    {
        lock (_sessionLock)
        {
            CancelAndReplaceActiveSession_NoLock();
            Interlocked.Exchange(ref _activeSessionId, sessionId);
            Interlocked.Exchange(ref _sessionTotal, 0);
            Interlocked.Exchange(ref _sessionCompleted, 0);
            ClearPendingQueue();
        }

        _logger.LogDebug("[THUMB] Active session set: {sessionId}", sessionId);
    }

    public void EnqueueMissingThumbnails(
        System.Collections.Generic.IReadOnlyList<string> filePaths,
        long sessionId,
        System.Threading.CancellationToken ct = default)
    {
        if (filePaths.Count == 0)
        {
            return;
        }

        var enqueuedCount = 0;
        var cachedCount = 0;

        // Duplicates are removed ignoring case, matching the comparers of the sets, and blank
        // paths are dropped; for example [a, A, b] yields [a, b].
        var candidates = filePaths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(filePath => !string.IsNullOrWhiteSpace(filePath))
            .ToList();

        if (candidates.Count == 0)
        {
            return;
        }

        foreach (var filePath in candidates)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // A cache hit counts as both total and completed at once: enqueuing [b, a] for session
            // 5 with b cached reports (5,1,1), then a raises total to 2, and a worker later
            // reports (5,2,2).
            var cachedPath = TryLoadExistingThumbnail(filePath);
            if (cachedPath is not null)
            {
                cachedCount++;
                var total = Interlocked.Increment(ref _sessionTotal);
                var completed = Interlocked.Increment(ref _sessionCompleted);
                DispatchToUi(() => _onThumbnailLoaded?.Invoke(sessionId, filePath, cachedPath));
                ReportProgress(sessionId, completed, total);
                continue;
            }

            var shouldSignal = false;
            lock (_queueLock)
            {
                // The request is recorded before the membership check, so a path that is already
                // running is redone for this session if its run served another one; see
                // FinishRunningPath.
                var hadPrevious = _requestedSessions.TryGetValue(filePath, out var previousSession);
                _requestedSessions[filePath] = sessionId;
                if (_pendingPaths.Contains(filePath) || _runningPaths.Contains(filePath))
                {
                    if (!hadPrevious || previousSession != sessionId)
                        Interlocked.Increment(ref _sessionTotal);
                    continue;
                }

                _pendingQueue.Enqueue(filePath);
                _pendingPaths.Add(filePath);
                shouldSignal = true;
            }

            // Paths already pending or running release no signal. They add to the total only when
            // their request moved to this session, so each path is counted once per session.
            if (!shouldSignal)
                continue;

            Interlocked.Increment(ref _sessionTotal);
            enqueuedCount++;
            _queueSignal.Release();
        }

        _logger.LogDebug(
            "[THUMB] Queue state: session={sessionId}, cached={cached}, enqueued={enqueued}",
            sessionId,
            cachedCount,
            enqueuedCount);
        // Logs extra context when nothing new reached the queue, whether everything was cached,
        // already queued, or the call was cancelled first.
        if (enqueuedCount == 0)
        {
            _logger.LogDebug(
                "[THUMB] Queue enqueue skipped: session={sessionId}, candidates={candidates}, cached={cached}, activeSession={activeSessionId}",
                sessionId,
                candidates.Count,
                cachedCount,
                Interlocked.Read(ref _activeSessionId));
        }
    }

    /// <summary>
    /// With no dispatcher set the action is dropped and no callback runs. Exceptions thrown while
    /// invoking the dispatcher are logged, not passed to the worker or caller.
    /// </summary>
    private void DispatchToUi(System.Action action)
    {
        try
        {
            _uiDispatcher?.Invoke(action);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "[ThumbLoader] DispatchToUi failed");
        }
    }

    private async System.Threading.Tasks.Task WorkerLoopAsync(int workerId)
    {
        _logger.LogDebug("[THUMB] Worker loop started: {workerId}", workerId);

        while (!_shutdownCts.IsCancellationRequested)
        {
            // Stays null when the wait is cancelled or the queue was empty, which the finally
            // block uses to skip FinishRunningPath.
            string filePath = null!;
            // Session this worker acted for; FinishRunningPath compares it with the latest request
            // to choose between dropping and re-queuing the path.
            long? servedSession = null;
            try
            {
                await _queueSignal.WaitAsync(_shutdownCts.Token).ConfigureAwait(false);
                lock (_queueLock)
                {
                    // An empty queue means the signal came from Dispose or the item was removed by
                    // ClearPendingQueue, so the worker waits again.
                    if (_pendingQueue.Count == 0)
                        continue;
                    filePath = _pendingQueue.Dequeue();
                    _pendingPaths.Remove(filePath);
                    _runningPaths.Add(filePath);
                }

                if (!TryGetRequestedSession(filePath, out var requestedSession))
                    continue;
                servedSession = requestedSession;

                // Items for an inactive session are skipped; because servedSession equals the
                // request, the finally block forgets the path.
                if (requestedSession != Interlocked.Read(ref _activeSessionId))
                {
                    _logger.LogDebug("[THUMB] Skip stale pending item: {filePath}", filePath);
                    continue;
                }

                _logger.LogDebug("[THUMB] Worker {workerId} processing: {filePath}", workerId, filePath);
                CancellationTokenSource sessionCts;
                // The second check under _sessionLock pairs the id with its token source:
                // SetActiveSession swaps both under this lock, so the captured source belongs to
                // the session just checked.
                lock (_sessionLock)
                {
                    if (requestedSession != Interlocked.Read(ref _activeSessionId))
                    {
                        _logger.LogDebug("[THUMB] Skip stale running item before decode: {filePath}", filePath);
                        continue;
                    }

                    sessionCts = _activeSessionCts;
                }

                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token, sessionCts.Token);
                var thumbnail = await _thumbnailService.GenerateThumbnailIfNeeded(filePath, linkedCts.Token).ConfigureAwait(false);

                // A blank result counts as a failure. Both outcomes are reported only if the
                // active session still holds the request after the await; if the request moved,
                // FinishRunningPath re-queues the path instead.
                if (string.IsNullOrWhiteSpace(thumbnail))
                {
                    if (TryGetRequestedSession(filePath, out requestedSession) &&
                        requestedSession == Interlocked.Read(ref _activeSessionId))
                    {
                        var completedFailure = Interlocked.Increment(ref _sessionCompleted);
                        // The failure callback fires only when the source file still exists, but
                        // the item counts as completed either way.
                        if (System.IO.File.Exists(filePath))
                            DispatchToUi(() => _onThumbnailFailed?.Invoke(requestedSession, filePath, null));
                        // CompareExchange with 0 and 0 serves as an atomic read of the total; it
                        // writes only when the value is already 0.
                        ReportProgress(requestedSession, completedFailure, Interlocked.CompareExchange(ref _sessionTotal, 0, 0));
                    }
                    continue;
                }

                if (TryGetRequestedSession(filePath, out requestedSession) &&
                    requestedSession == Interlocked.Read(ref _activeSessionId))
                {
                    var completed = Interlocked.Increment(ref _sessionCompleted);
                    DispatchToUi(() => _onThumbnailLoaded?.Invoke(requestedSession, filePath, thumbnail));
                    ReportProgress(requestedSession, completed, Interlocked.CompareExchange(ref _sessionTotal, 0, 0));
                }
            }
            catch (System.OperationCanceledException) when (_shutdownCts.IsCancellationRequested)
            {
                // Shutdown cancellation ends this worker's loop.
                break;
            }
            catch (System.OperationCanceledException)
            {
                // Other cancellations, such as a session switch or CancelAll, abandon only this
                // item; the finally block then drops or re-queues it.
                _logger.LogDebug(
                    "[THUMB] Worker {workerId} cancelled active item: {filePath}",
                    workerId,
                    filePath ?? "<null>");
                continue;
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "[THUMB] Worker {workerId} failed for {filePath}", workerId, filePath ?? "<null>");
                // Other errors count as completed failures for the active session, like a blank
                // result, with the exception passed to the failure callback.
                if (!string.IsNullOrWhiteSpace(filePath) &&
                    TryGetRequestedSession(filePath, out var requestedSession) &&
                    requestedSession == Interlocked.Read(ref _activeSessionId))
                {
                    var completed = Interlocked.Increment(ref _sessionCompleted);
                    if (System.IO.File.Exists(filePath))
                        DispatchToUi(() => _onThumbnailFailed?.Invoke(requestedSession, filePath, ex));
                    ReportProgress(requestedSession, completed, Interlocked.CompareExchange(ref _sessionTotal, 0, 0));
                }
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(filePath))
                    FinishRunningPath(filePath, servedSession);
            }
        }
    }

    /// <summary>
    /// Reads the latest requester under _queueLock, because enqueuers may overwrite it from other
    /// threads.
    /// </summary>
    private bool TryGetRequestedSession(string filePath, out long sessionId)
    {
        lock (_queueLock)
        {
            return _requestedSessions.TryGetValue(filePath, out sessionId);
        }
    }

    /// <summary>
    /// Example: path p runs for session 1, SetActiveSession(2) cancels it, and p is enqueued for
    /// session 2; the request now reads 2, not 1, so p returns to the queue with a new signal. If
    /// the request matches the served session, or none exists, the entry is removed. Adding to
    /// _pendingPaths first keeps a path from being queued twice.
    /// </summary>
    private void FinishRunningPath(string filePath, long? servedSession)
    {
        var shouldSignal = false;
        lock (_queueLock)
        {
            _runningPaths.Remove(filePath);
            if (!_requestedSessions.TryGetValue(filePath, out var requestedSession) ||
                (servedSession.HasValue && requestedSession == servedSession.Value))
            {
                _requestedSessions.Remove(filePath);
            }
            else
            {
                shouldSignal = _pendingPaths.Add(filePath);
                if (shouldSignal)
                    _pendingQueue.Enqueue(filePath);
            }
        }

        if (shouldSignal)
            _queueSignal.Release();
    }

    /// <summary>
    /// Unlike SetActiveSession, this keeps the active id and counters, so paths enqueued afterwards
    /// for the same session are still processed and reported.
    /// </summary>
    public void CancelAll()
    {
        lock (_sessionLock)
        {
            ClearPendingQueue();
            CancelAndReplaceActiveSession_NoLock();
        }

        _logger.LogDebug("[THUMB] Pending queue cleared and active thumbnail work cancelled");
    }

    /// <summary>
    /// Counts queued and running paths, including stale ones a worker has yet to skip.
    /// </summary>
    public bool HasWork()
    {
        lock (_queueLock)
        {
            return _pendingQueue.Count > 0 || _runningPaths.Count > 0;
        }
    }

    public System.Collections.Generic.IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        lock (_queueLock)
        {
            // Count is the number of tracked requests, and the session counters are clamped at
            // zero.
            return
            [
                new MemoryComponentSnapshot(
                    "work.thumbnails",
                    MemoryMeasurementKind.ApproximateObjectSize,
                    Count: _requestedSessions.Count,
                    Counters: new Dictionary<string, long>
                    {
                        ["queued"] = _pendingQueue.Count,
                        ["running"] = _runningPaths.Count,
                        ["worker_limit"] = MaxParallelThumbnails,
                        ["session_total"] = Math.Max(0, Volatile.Read(ref _sessionTotal)),
                        ["session_completed"] = Math.Max(0, Volatile.Read(ref _sessionCompleted)),
                    })
            ];
        }
    }

    /// <summary>
    /// True when a queued or running path's latest request belongs to sessionId; a path taken over
    /// by a newer session no longer counts for the old one.
    /// </summary>
    public bool HasWork(long sessionId)
    {
        lock (_queueLock)
        {
            foreach (var pair in _requestedSessions)
            {
                if (pair.Value != sessionId)
                    continue;
                if (_pendingPaths.Contains(pair.Key) || _runningPaths.Contains(pair.Key))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Removes only queued paths and their request entries; running paths keep theirs so their
    /// workers can finish.
    /// </summary>
    private void ClearPendingQueue()
    {
        lock (_queueLock)
        {
            while (_pendingQueue.Count > 0)
            {
                var item = _pendingQueue.Dequeue();
                _pendingPaths.Remove(item);
                _requestedSessions.Remove(item);
            }
        }
    }

    private void ReportProgress(long sessionId, int completed, int total)
    {
        DispatchToUi(() => _onThumbnailProgress?.Invoke(sessionId, completed, total));
    }

    /// <summary>
    /// The shutdown check makes repeated calls return early. Each worker gets one extra signal to
    /// wake it, then Dispose waits up to two seconds for all workers before clearing the queue and
    /// disposing the token sources and the semaphore.
    /// </summary>
    public void Dispose()
    {
        if (_shutdownCts.IsCancellationRequested)
            return;

        try
        {
            _shutdownCts.Cancel();
        }
        catch (System.ObjectDisposedException)
        {
            return;
        }

        for (var i = 0; i < _workers.Length; i++)
            _queueSignal.Release();

        try
        {
            System.Threading.Tasks.Task.WaitAll(_workers, 2000);
        }
        catch (System.AggregateException)
        {
        }
        catch (System.ObjectDisposedException)
        {
        }

        ClearPendingQueue();
        lock (_sessionLock)
        {
            try
            {
                _activeSessionCts.Cancel();
            }
            catch (System.ObjectDisposedException)
            {
            }
            _activeSessionCts.Dispose();
        }
        _shutdownCts.Dispose();
        _queueSignal.Dispose();
    }

    /// <summary>
    /// Caller must hold _sessionLock. The old source is cancelled before it is disposed, so linked
    /// tokens in running workers observe the cancellation.
    /// </summary>
    private void CancelAndReplaceActiveSession_NoLock()
    {
        try
        {
            _activeSessionCts.Cancel();
        }
        catch (System.ObjectDisposedException)
        {
        }

        _activeSessionCts.Dispose();
        _activeSessionCts = new System.Threading.CancellationTokenSource();
    }

    /// <summary>
    /// A hit needs a non-blank cached path from the service and that file on disk; otherwise null
    /// is returned, a warning is logged, and the caller queues the path.
    /// </summary>
    private string? TryLoadExistingThumbnail(string filePath)
    {
        var thumbPath = _thumbnailService.TryGetCached(filePath);
        var exists = !string.IsNullOrWhiteSpace(thumbPath) && System.IO.File.Exists(thumbPath);
        _logger.LogDebug(
            "[THUMB] DB hit: {filePath} -> {state}",
            filePath,
            exists ? "thumbnail exists" : "thumbnail not exists");

        _logger.LogDebug("[THUMB-LOAD] fullPath={fullPath}", filePath);
        _logger.LogDebug("[THUMB-LOAD] thumbPath={thumbPath}", thumbPath ?? string.Empty);
        _logger.LogDebug("[THUMB-LOAD] exists={exists}", exists);

        if (!exists)
        {
            _logger.LogWarning("[THUMB-ERROR] HASH MISMATCH OR PATH ERROR");
            _logger.LogWarning("[THUMB-ERROR] fullPath={fullPath}", filePath);
            return null;
        }

        return thumbPath;
    }
}

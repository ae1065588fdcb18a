/*
 * Merges progress updates for long-running operations and raises them as events. Start stores a
 * normalized snapshot and flushes at once on the caller's thread. Report overwrites the
 * operation's entry in the pending map and arms a one-shot timer, so several reports within 120 ms
 * reach subscribers as the latest snapshot only. Complete removes the operation from the active
 * and pending maps, records its id so later reports are ignored, and raises ProgressCompleted
 * directly. _gate guards the active and completed collections, while _flushArmed coordinates timer
 * arming between reporting threads and the timer thread.
 */
using System.Collections.Concurrent;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Thread-safe progress aggregator for long-lived operations.
///
/// Callers may invoke <see cref="Start"/>, <see cref="Report"/>, and
/// <see cref="Complete"/> from any thread. Both events are raised
/// synchronously on the thread that performed the mutation or on the
/// throttle timer's thread; this service never marshals to a UI dispatcher.
/// Subscribers that need UI-thread marshaling must do it themselves inside
/// their handler. Repeated updates for the same operation are merged and
/// surface to subscribers at a throttled rate.
/// </summary>
internal sealed class ProgressReportingService : IProgressReportingService, IDisposable
{
    private readonly ILogger<ProgressReportingService> _logger;
    private readonly Timer _flushTimer;
    private readonly object _gate = new();
    /// <summary>
    /// Latest normalized snapshot per running operation; read by GetOperation and
    /// GetActiveOperations under _gate.
    /// </summary>
    private readonly Dictionary<Guid, OperationProgressInfo> _activeOperations = new();
    /// <summary>
    /// Snapshots not yet raised, at most one per operation id, so a newer report replaces an unsent
    /// older one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, OperationProgressInfo> _pendingNotifications = new();
    /// <summary>
    /// Ids whose Complete has run; Report checks this so late reports do not bring a finished
    /// operation back.
    /// </summary>
    private readonly HashSet<Guid> _completedOperations = new();
    /// <summary>
    /// 0 when no flush is scheduled and 1 once the timer has been armed; only changed with
    /// Interlocked.Exchange.
    /// </summary>
    private int _flushArmed;
    private bool _disposed;

    private static readonly TimeSpan UpdateThrottle = TimeSpan.FromMilliseconds(120);

    public ProgressReportingService(ILogger<ProgressReportingService> logger)
    {
        _logger = logger;
        // The timer starts disabled with infinite due time and period, and QueueNotification arms
        // it per burst. The static lambda gets the instance through the state argument instead of
        // capturing it.
        _flushTimer = new Timer(
            static state => ((ProgressReportingService)state!).FlushPendingNotifications(),
            this,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    public event EventHandler<OperationProgressInfo>? ProgressChanged;
    public event EventHandler<Guid>? ProgressCompleted;

    public Guid Start(OperationProgressInfo initialInfo)
    {
        ThrowIfDisposed();

        var operationId = initialInfo.OperationId == Guid.Empty ? Guid.NewGuid() : initialInfo.OperationId;
        var normalized = Normalize(initialInfo, operationId);

        lock (_gate)
        {
            // Clearing the completed mark lets a caller restart an id that was used before and
            // report on it again.
            _completedOperations.Remove(operationId);
            _activeOperations[operationId] = normalized;
        }

        // Flushing immediately raises this operation and any other pending updates on the calling
        // thread.
        QueueNotification(normalized, immediate: true);
        return operationId;
    }

    public void Report(OperationProgressInfo progressInfo)
    {
        ThrowIfDisposed();

        if (progressInfo.OperationId == Guid.Empty)
            throw new ArgumentException("OperationId must be set before reporting progress.", nameof(progressInfo));

        var normalized = Normalize(progressInfo, progressInfo.OperationId);

        lock (_gate)
        {
            if (_completedOperations.Contains(progressInfo.OperationId))
                return;
            _activeOperations[progressInfo.OperationId] = normalized;
            // Queuing inside the lock means Complete cannot remove the pending entry between the
            // completed check and the enqueue.
            QueueNotification(normalized, immediate: false);
        }
    }

    public void Complete(Guid operationId)
    {
        ThrowIfDisposed();

        if (operationId == Guid.Empty)
            return;

        lock (_gate)
        {
            _activeOperations.Remove(operationId);
            _completedOperations.Add(operationId);

            _pendingNotifications.TryRemove(operationId, out _);
        }

        // Raised outside the lock, so handlers run without _gate held.
        RaiseProgressCompleted(operationId);
    }

    public OperationProgressInfo? GetOperation(Guid operationId)
    {
        lock (_gate)
        {
            return _activeOperations.TryGetValue(operationId, out var info) ? info : null;
        }
    }

    public IReadOnlyList<OperationProgressInfo> GetActiveOperations()
    {
        lock (_gate)
        {
            // Newest first, for example an operation updated at 10:05 sorts before one updated at
            // 10:01.
            return _activeOperations.Values
                .OrderByDescending(item => item.UpdatedAtUtc)
                .ToList();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _flushTimer.Dispose();
        _pendingNotifications.Clear();
        lock (_gate)
        {
            _activeOperations.Clear();
        }
    }

    private void QueueNotification(OperationProgressInfo info, bool immediate)
    {
        _pendingNotifications[info.OperationId] = info;

        if (immediate)
        {
            FlushPendingNotifications();
            return;
        }

        // The first deferred report arms the one-shot timer; later reports merge into that flush
        // until it runs. If Dispose wins the race, the pending update is dropped.
        if (Interlocked.Exchange(ref _flushArmed, 1) != 0)
            return;
        try { _flushTimer.Change(UpdateThrottle, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { /* shutdown race */ }
    }

    private void FlushPendingNotifications()
    {
        // The flag is reset before reading so that a report arriving during this flush arms a new
        // timer.
        Interlocked.Exchange(ref _flushArmed, 0);
        if (_disposed || _pendingNotifications.IsEmpty)
            return;

        var pending = _pendingNotifications.ToArray();
        if (pending.Length == 0)
            return;

        foreach (var kv in pending)
        {
            // TryRemove returns the current value, so an update written after the snapshot is
            // raised in its newest form. Entries already removed by Complete or another flush are
            // skipped.
            if (_pendingNotifications.TryRemove(kv.Key, out var info))
            {
                RaiseProgressChanged(info);
            }
        }
    }

    private void RaiseProgressChanged(OperationProgressInfo info)
    {
        // A throwing handler is logged and not rethrown. Because a multicast Invoke stops at the
        // first exception, handlers after it are not called for this update.
        try { ProgressChanged?.Invoke(this, info); }
        catch (Exception ex) { _logger.LogWarning(ex, "ProgressChanged handler failed for operation {OperationId}.", info.OperationId); }
    }

    private void RaiseProgressCompleted(Guid operationId)
    {
        try { ProgressCompleted?.Invoke(this, operationId); }
        catch (Exception ex) { _logger.LogWarning(ex, "ProgressCompleted handler failed for operation {OperationId}.", operationId); }
    }

    private static OperationProgressInfo Normalize(OperationProgressInfo info, Guid operationId)
    {
        // Negative totals become 0. With TotalUnits 10 and CompletedUnits 15, completed is clamped
        // to 10 and the percent becomes 10*100/10 = 100.
        var total = Math.Max(0, info.TotalUnits);
        var completed = total > 0
            ? Math.Clamp(info.CompletedUnits, 0, total)
            : Math.Max(0, info.CompletedUnits);

        // Indeterminate progress always reports 0%. Otherwise a positive total overrides the
        // supplied percent, and a zero total keeps the supplied ProgressPercent clamped to 0–100.
        var percent = info.IsIndeterminate ? 0d : Math.Clamp(info.ProgressPercent, 0d, 100d);
        if (!info.IsIndeterminate && total > 0)
            percent = Math.Clamp(completed * 100d / total, 0d, 100d);

        return new OperationProgressInfo
        {
            OperationId = operationId,
            ParentOperationId = info.ParentOperationId,
            Title = info.Title?.Trim() ?? string.Empty,
            CurrentStep = info.CurrentStep?.Trim() ?? string.Empty,
            ProgressPercent = percent,
            IsIndeterminate = info.IsIndeterminate,
            CanCancel = info.CanCancel,
            Kind = info.Kind,
            CompletedUnits = completed,
            TotalUnits = total,
            UpdatedAtUtc = info.UpdatedAtUtc == default ? DateTimeOffset.UtcNow : info.UpdatedAtUtc,
        };
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}

/*
 * Tracks cancellable operations by id, pairing each one's CancellationTokenSource with a
 * CancellationInfo snapshot that callers read and that is published through CancellationChanged.
 * Register stores an entry and hooks the token, so cancellation from any source updates the
 * snapshot through OnCancellationObserved. RequestCancellation records a reason and then cancels
 * the source, and Complete removes the entry and unhooks the token. All dictionary access happens
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

internal sealed class CancellationWorkflowService : ICancellationWorkflowService
{
    private readonly ILogger<CancellationWorkflowService> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most one entry per id, because Register overwrites any existing entry.
    /// </summary>
    private readonly Dictionary<Guid, CancellationRegistration> _registrations = new();

    public CancellationWorkflowService(ILogger<CancellationWorkflowService> logger)
    {
        _logger = logger;
    }

    public event EventHandler<CancellationInfo>? CancellationChanged;

    public void Register(Guid operationId, CancellationTokenSource cancellationTokenSource, bool canCancel)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("Operation id must be non-empty.", nameof(operationId));
        }

        ArgumentNullException.ThrowIfNull(cancellationTokenSource);

        // Re-registering an id replaces its entry, and the old token hook is kept here so it can
        // be disposed once the lock is released.
        CancellationTokenRegistration? replacedRegistration = null;
        CancellationInfo info;

        lock (_gate)
        {
            if (_registrations.TryGetValue(operationId, out var existing))
            {
                replacedRegistration = existing.TokenRegistration;
            }

            _registrations[operationId] = new CancellationRegistration(
                CancellationTokenSource: cancellationTokenSource,
                CanCancel: canCancel,
                Info: new CancellationInfo
                {
                    OperationId = operationId,
                    CanCancel = canCancel,
                    IsCancellationRequested = cancellationTokenSource.IsCancellationRequested
                },
                TokenRegistration: default);

            // If the token is already cancelled, this callback runs at once on this thread and
            // re-enters the same lock. It then finds the entry just stored, and the with-copy
            // below reads the updated entry.
            var tokenRegistration = cancellationTokenSource.Token.Register(() => OnCancellationObserved(operationId));
            _registrations[operationId] = _registrations[operationId] with
            {
                TokenRegistration = tokenRegistration
            };

            info = _registrations[operationId].Info;
        }

        // Dispose waits for a callback that is already running, and that callback needs _gate, so
        // disposal happens outside the lock.
        if (replacedRegistration.HasValue)
        {
            replacedRegistration.Value.Dispose();
        }

        RaiseCancellationChanged(info);
    }

    /// <summary>
    /// Unknown or completed ids get a snapshot that is neither cancellable nor requested, rather
    /// than an exception.
    /// </summary>
    public CancellationInfo GetInfo(Guid operationId)
    {
        lock (_gate)
        {
            return _registrations.TryGetValue(operationId, out var entry)
                ? entry.Info
                : new CancellationInfo
                {
                    OperationId = operationId,
                    CanCancel = false,
                    IsCancellationRequested = false
                };
        }
    }

    /// <summary>
    /// Newest requests come first, and entries never requested sort as MinValue and fall to the
    /// end.
    /// </summary>
    public IReadOnlyList<CancellationInfo> GetActiveCancellationInfos()
    {
        lock (_gate)
        {
            return _registrations.Values
                .Select(entry => entry.Info)
                .OrderByDescending(info => info.RequestedAtUtc ?? DateTimeOffset.MinValue)
                .ToList();
        }
    }

    public bool RequestCancellation(Guid operationId, string? reason = null)
    {
        CancellationTokenSource? tokenSource = null;
        CancellationInfo updated;

        lock (_gate)
        {
            // Unknown ids and entries registered with canCancel false return false, and their
            // token is left untouched.
            if (!_registrations.TryGetValue(operationId, out var entry) || !entry.Info.CanCancel)
            {
                return false;
            }

            var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "Cancellation requested." : reason.Trim();
            // The first request time is kept, so a repeat request replaces the reason but not
            // RequestedAtUtc.
            var requestedAt = entry.Info.RequestedAtUtc ?? DateTimeOffset.UtcNow;
            updated = new CancellationInfo
            {
                OperationId = entry.Info.OperationId,
                CanCancel = entry.Info.CanCancel,
                IsCancellationRequested = true,
                CancelReason = normalizedReason,
                RequestedAtUtc = requestedAt
            };

            _registrations[operationId] = entry with { Info = updated };
            tokenSource = entry.CancellationTokenSource;
        }

        // For example, a call with reason " user " stores "user" and raises the event. Cancel then
        // triggers OnCancellationObserved, which keeps "user" and the same time and raises the
        // event a second time.
        RaiseCancellationChanged(updated);

        try
        {
            if (tokenSource is not null && !tokenSource.IsCancellationRequested)
            {
                tokenSource.Cancel();
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown by token callbacks during Cancel are logged, and the request still
            // reports true.
            _logger.LogWarning(ex, "Cancellation request failed for operation {OperationId}.", operationId);
        }

        return true;
    }

    /// <summary>
    /// Does nothing for unknown ids. After removal, later token callbacks for the id are ignored.
    /// </summary>
    public void Complete(Guid operationId)
    {
        CancellationTokenRegistration registrationToDispose;

        lock (_gate)
        {
            if (!_registrations.TryGetValue(operationId, out var entry))
            {
                return;
            }

            registrationToDispose = entry.TokenRegistration;
            _registrations.Remove(operationId);
        }

        registrationToDispose.Dispose();
    }

    /// <summary>
    /// Runs whenever the token is cancelled, including by the source's owner. It fills in the
    /// default reason and the current time only when no request has recorded them.
    /// </summary>
    private void OnCancellationObserved(Guid operationId)
    {
        CancellationInfo? info = null;

        lock (_gate)
        {
            if (!_registrations.TryGetValue(operationId, out var entry))
            {
                return;
            }

            info = new CancellationInfo
            {
                OperationId = entry.Info.OperationId,
                CanCancel = entry.Info.CanCancel,
                IsCancellationRequested = true,
                CancelReason = string.IsNullOrWhiteSpace(entry.Info.CancelReason) ? "Cancellation requested." : entry.Info.CancelReason,
                RequestedAtUtc = entry.Info.RequestedAtUtc ?? DateTimeOffset.UtcNow
            };

            _registrations[operationId] = entry with { Info = info };
        }

        RaiseCancellationChanged(info);
    }

    /// <summary>
    /// Handler exceptions are logged rather than propagated, so callers still complete their cancel
    /// or registration steps.
    /// </summary>
    private void RaiseCancellationChanged(CancellationInfo info)
    {
        try
        {
            CancellationChanged?.Invoke(this, info);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CancellationChanged handler failed for operation {OperationId}.", info.OperationId);
        }
    }

    /// <summary>
    /// Each change stores a new copy with a new Info object instead of editing the stored entry.
    /// </summary>
    private sealed record CancellationRegistration(
        CancellationTokenSource CancellationTokenSource,
        bool CanCancel,
        CancellationInfo Info,
        CancellationTokenRegistration TokenRegistration);
}

/*
 * Runs a caller-supplied async operation while publishing its progress and marking a workflow
 * scope busy. Both RunAsync overloads lead into RunInternalAsync. It fills in defaults, starts a
 * progress record and a busy state, then passes the operation an IProgress whose reports are
 * normalized and forwarded to both services. However the operation ends, the finally block
 * completes the progress and clears the scope. A lock and flag shared by the progress callback and
 * that block keep late reports from arriving after completion.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class LongOperationService : ILongOperationService
{
    private readonly IProgressReportingService _progressReportingService;
    private readonly IWorkflowStateService _workflowStateService;

    public LongOperationService(
        IProgressReportingService progressReportingService,
        IWorkflowStateService workflowStateService)
    {
        _progressReportingService = progressReportingService;
        _workflowStateService = workflowStateService;
    }

    public Task RunAsync(
        LongOperationRequest request,
        Func<IProgress<OperationProgressInfo>, CancellationToken, Task> operation,
        CancellationToken ct = default)
    {
        // The operation is wrapped to return null, so both overloads share one generic path.
        return RunInternalAsync<object?>(
            request,
            async (progress, cancellationToken) =>
            {
                await operation(progress, cancellationToken).ConfigureAwait(false);
                return null;
            },
            ct);
    }

    public Task<TResult> RunAsync<TResult>(
        LongOperationRequest request,
        Func<IProgress<OperationProgressInfo>, CancellationToken, Task<TResult>> operation,
        CancellationToken ct = default)
    {
        return RunInternalAsync(request, operation, ct);
    }

    private async Task<TResult> RunInternalAsync<TResult>(
        LongOperationRequest request,
        Func<IProgress<OperationProgressInfo>, CancellationToken, Task<TResult>> operation,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(operation);

        // Example: an empty OperationId gets a new Guid, and a blank ScopeId then becomes
        // "operation:" plus that Guid's 32-digit N form, so runs only share a scope when callers
        // pass the same one.
        var operationId = request.OperationId == Guid.Empty ? Guid.NewGuid() : request.OperationId;
        var scopeId = string.IsNullOrWhiteSpace(request.ScopeId) ? $"operation:{operationId:N}" : request.ScopeId;
        var title = string.IsNullOrWhiteSpace(request.Title) ? "Working..." : request.Title;
        var busyReason = string.IsNullOrWhiteSpace(request.BusyReason) ? "Preparing..." : request.BusyReason;

        _progressReportingService.Start(new OperationProgressInfo
        {
            OperationId = operationId,
            ParentOperationId = request.ParentOperationId,
            Title = title,
            CurrentStep = busyReason,
            IsIndeterminate = request.IsIndeterminate,
            CanCancel = request.CanCancel,
            Kind = request.Kind,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        });

        _workflowStateService.SetState(new WorkflowStateInfo
        {
            ScopeId = scopeId,
            IsBusy = true,
            BusyReason = busyReason
        });

        // Progress<T> posts callbacks to the context captured here or to the thread pool, so a
        // report can run after the operation returns; the flag drops those.
        var finishGate = new object();
        var finished = false;
        var progress = new Progress<OperationProgressInfo>(info =>
        {
            lock (finishGate)
            {
                if (finished)
                {
                    return;
                }

                var normalized = NormalizeProgressInfo(operationId, request, title, info);
                _progressReportingService.Report(normalized);
                // When the report carries no step, the title is shown as the busy reason.
                _workflowStateService.SetState(new WorkflowStateInfo
                {
                    ScopeId = scopeId,
                    IsBusy = true,
                    BusyReason = string.IsNullOrWhiteSpace(normalized.CurrentStep) ? title : normalized.CurrentStep
                });
            }
        });

        try
        {
            // Exceptions and cancellation reach the caller unchanged, and the finally block still
            // runs.
            return await operation(progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // Taking the lock lets a callback already inside it finish before the flag is set, so
            // nothing reports after Complete.
            lock (finishGate)
            {
                finished = true;
                _progressReportingService.Complete(operationId);
                _workflowStateService.ClearState(scopeId);
            }
        }
    }

    /// <summary>
    /// Rebuilds a report so that it always carries this run's id and the request's CanCancel,
    /// filling a blank title, a missing parent or an Unspecified kind from the run.
    /// </summary>
    private static OperationProgressInfo NormalizeProgressInfo(
        Guid operationId,
        LongOperationRequest request,
        string fallbackTitle,
        OperationProgressInfo info)
    {
        // Negative unit counts are treated as zero.
        var total = Math.Max(0, info.TotalUnits);
        var completed = Math.Max(0, info.CompletedUnits);
        var percent = info.ProgressPercent;
        // Unit counts override any supplied percent: 3 of 12 gives 25, and 15 of 12 clamps to 100.
        if (total > 0)
        {
            percent = Math.Clamp(completed / (double)total * 100d, 0d, 100d);
        }
        else
        {
            // With no total, the reported percent is kept but clamped to 0–100.
            percent = Math.Clamp(percent, 0d, 100d);
        }

        // A report with no total and no positive percent is marked indeterminate even if the
        // caller said otherwise.
        return new OperationProgressInfo
        {
            OperationId = operationId,
            ParentOperationId = info.ParentOperationId ?? request.ParentOperationId,
            Title = string.IsNullOrWhiteSpace(info.Title) ? fallbackTitle : info.Title,
            CurrentStep = info.CurrentStep,
            ProgressPercent = percent,
            IsIndeterminate = info.IsIndeterminate || (total <= 0 && percent <= 0),
            CanCancel = request.CanCancel,
            Kind = info.Kind == LongOperationKind.Unspecified ? request.Kind : info.Kind,
            CompletedUnits = completed,
            TotalUnits = total,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }
}

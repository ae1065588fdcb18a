/*
 * Init-only data carriers for long-running work: a request to start an operation, its progress
 * reports, its cancellation state, and the busy or warning state of a scope. The progress,
 * cancellation and request types each carry an OperationId, and progress and request also carry an
 * optional ParentOperationId, while string members default to empty rather than null.
 */
namespace SytaRio.Core.Models;

public sealed class OperationProgressInfo
{
    public Guid OperationId { get; init; }
    public Guid? ParentOperationId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string CurrentStep { get; init; } = string.Empty;
    public double ProgressPercent { get; init; }
    public bool IsIndeterminate { get; init; }
    public bool CanCancel { get; init; }
    public LongOperationKind Kind { get; init; }
    /// <summary>
    /// Unit counts are stored independently of ProgressPercent, and nothing here derives one from
    /// the other.
    /// </summary>
    public int CompletedUnits { get; init; }
    public int TotalUnits { get; init; }
    /// <summary>
    /// Stamped with the current UTC time when the object is built unless a value is given, so each
    /// new report gets its own time.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class WorkflowStateInfo
{
    public string ScopeId { get; init; } = string.Empty;
    public bool IsBusy { get; init; }
    public string BusyReason { get; init; } = string.Empty;
    public bool HasWarnings { get; init; }
    public WorkflowWarningSeverity WarningSeverity { get; init; }
    public string WarningMessage { get; init; } = string.Empty;
}

public sealed class CancellationInfo
{
    public Guid OperationId { get; init; }
    public bool IsCancellationRequested { get; init; }
    public bool CanCancel { get; init; }
    public DateTimeOffset? RequestedAtUtc { get; init; }
    public string CancelReason { get; init; } = string.Empty;
}

public sealed class LongOperationRequest
{
    public Guid OperationId { get; init; }
    public Guid? ParentOperationId { get; init; }
    public LongOperationKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public string ScopeId { get; init; } = string.Empty;
    public string BusyReason { get; init; } = string.Empty;
    public bool IsIndeterminate { get; init; }
    public bool CanCancel { get; init; }
}

namespace SytaRio.Core.Models;

public enum OperationStatus
{
    UndoInProgress,
    UndoFailed,
    Undone,
    Planned,
    Running,
    Completed,
    CompletedWithErrors,
    Failed,
    CompletedWithVerificationIssues,
    RollingBack,
    NeedsAttention,
}

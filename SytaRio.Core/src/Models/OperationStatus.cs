/*
 * Operation statuses; RollbackFailed is zero, so a default status reads as RollbackFailed.
 */
namespace SytaRio.Core.Models;

public enum OperationStatus
{
    RollbackFailed,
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

/*
 * Item statuses; Succeeded is zero, so it is the default value.
 */
namespace SytaRio.Core.Models;

public enum OperationItemStatus
{
    Succeeded,
    Skipped,
    Cancelled,
    RolledBack,
    Applied,
    Planned,
    Reverted,
    UndoFailed,
    InProgress,
    Failed,
    Applying,
}

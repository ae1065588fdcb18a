/*
 * Conflict actions; RenameIncoming aliases KeepBothByRenaming, and Skip is the default.
 */
namespace SytaRio.Core.Models;

public enum FileTransferConflictAction
{
    Skip,
    BatchOverwriteOriginals,
    Cancel,
    KeepBothByRenaming,
    RenameIncoming = KeepBothByRenaming,
}

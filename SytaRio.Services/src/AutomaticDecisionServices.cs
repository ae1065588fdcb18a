/*
 * Supplies fixed, non-interactive answers to four decision interfaces: transfer conflicts always
 * resolve by keeping both files through renaming, history decisions hinge only on whether the
 * destination keeps history, and the sidecar and safe-write prompts always return null. No class
 * holds state or reads the cancellation token, so every call completes at once through
 * Task.FromResult.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class AutomaticFileTransferConflictResolutionService
    : IFileTransferConflictResolutionService
{
    public Task<FileTransferConflictResolution> ResolveConflictAsync(
        FileTransferConflictRequest request,
        CancellationToken ct = default)
    {
        return Task.FromResult(new FileTransferConflictResolution
        {
            Action = FileTransferConflictAction.KeepBothByRenaming
        });
    }
}

internal sealed class AutomaticSidecarConflictResolutionService
    : ISidecarConflictResolutionService
{
    public Task<SidecarConflictAnswer?> AskAsync(
        SidecarConflictRequest request,
        CancellationToken ct = default)
    {
        return Task.FromResult<SidecarConflictAnswer?>(null);
    }
}

internal sealed class AutomaticFileTransferHistoryDecisionService
    : IFileTransferHistoryDecisionService
{
    public Task<FileTransferHistoryAction> DecideAsync(
        FileTransferHistoryRequest request,
        CancellationToken ct = default)
    {
        // Only this class checks the request, because it is the only one that reads it; the other
        // three accept a null request without error.
        ArgumentNullException.ThrowIfNull(request);

        return Task.FromResult(request.DestinationKeepsHistory
            ? FileTransferHistoryAction.KeepCleanOriginalBothDates
            : FileTransferHistoryAction.SwapPasteTimeFirst);
    }
}

internal sealed class AutomaticSafeWritePromptService
    : ISafeWritePromptService
{
    public Task<bool?> AskAsync(
        SafeWritePromptRequest request,
        CancellationToken ct = default)
    {
        return Task.FromResult<bool?>(null);
    }
}

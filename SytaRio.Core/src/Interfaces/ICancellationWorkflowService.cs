/*
 * Tracks cancellable operations by id. Callers register each operation with its token source,
 * query it or request cancellation, then complete it, and CancellationChanged reports the changes.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ICancellationWorkflowService
{
    event EventHandler<CancellationInfo>? CancellationChanged;

    void Register(Guid operationId, CancellationTokenSource cancellationTokenSource, bool canCancel);
    CancellationInfo? GetInfo(Guid operationId);
    IReadOnlyList<CancellationInfo> GetActiveCancellationInfos();
    bool RequestCancellation(Guid operationId, string? reason = null);
    void Complete(Guid operationId);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Operation progress broker.
/// </summary>
/// <remarks>
/// This interface intentionally decouples operation progress from dialog lifetime.
/// Future background operations, automation, and CLI flows can report progress here
/// without being forced through a WinUI progress dialog first.
/// </remarks>
public interface IProgressReportingService
{
    /// <summary>
    /// Subscribers may be notified on the reporting thread and must marshal to the UI themselves.
    /// </summary>
    event EventHandler<OperationProgressInfo>? ProgressChanged;

    event EventHandler<Guid>? ProgressCompleted;

    /// <summary>
    /// Returns the id that Report and Complete refer to.
    /// </summary>
    Guid Start(OperationProgressInfo initialInfo);

    void Report(OperationProgressInfo progressInfo);

    /// <summary>
    /// After this, ProgressCompleted fires with the id, and the operation should leave
    /// GetActiveOperations.
    /// </summary>
    void Complete(Guid operationId);

    /// <summary>
    /// Returns null for an unknown or completed id.
    /// </summary>
    OperationProgressInfo? GetOperation(Guid operationId);

    IReadOnlyList<OperationProgressInfo> GetActiveOperations();
}

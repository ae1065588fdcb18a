using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Contract for the AI pipeline background executor.
/// </summary>
public interface IAiJobExecutor
{
    /// <summary>
    /// Raised once per successfully committed execution step. Caller unsubs before disposal via
    /// <see cref="IPresentationRunGate"/>-driven handler detach.
    /// </summary>
    event EventHandler<AttributionItemCommittedEventArgs>? ItemCommitted;

    /// <summary>Dequeues and executes the specified pending job by id; no-op when not pending.</summary>
    /// <param name="jobId">Unique id of the job to execute.</param>
    /// <param name="ct">Cancellation token.</param>
    Task ExecuteAsync(Guid jobId, CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// The application's bounded async work scheduler — the backbone every
/// heavyweight subsystem runs on. <see cref="EnqueueAsync(Func{CancellationToken,Task}, string, JobPriority, string?, CancellationToken)"/>
/// returns once the job has been accepted by a priority lane; actual execution
/// happens later on a bounded set of background workers, never on the caller's
/// thread. A cancelled or faulted job never takes down the scheduler or one
/// user's view — failures are observable through the returned task or a
/// <see cref="JobLifecycleEvent"/>. <see cref="CancelById(Guid)"/>,
/// <see cref="CancelByGroup(string)"/>, and <see cref="CancelAll"/> feed every
/// live job's own <see cref="CancellationToken"/>; a cooperative handler must
/// observe that token and return promptly, per the cancellation responsiveness
/// contract.
/// </summary>
public interface IJobScheduler
{
    /// <summary>
    /// Enqueues a fire-and-forget async work item (no result value).
    /// </summary>
    /// <param name="work">The work to run; receives a cancellation token tied to this job.</param>
    /// <param name="name">Human-readable job name, carried on every lifecycle event.</param>
    /// <param name="priority">Dispatch lane; defaults to <see cref="JobPriority.BACKGROUND"/>.</param>
    /// <param name="group">Optional cancellation group, see <see cref="CancelByGroup(string)"/>.</param>
    /// <param name="ct">Cancelling this token cancels the whole job — queued or running.</param>
    ValueTask EnqueueAsync(Func<CancellationToken, Task> work, string name, JobPriority priority = JobPriority.BACKGROUND, string? group = null, CancellationToken ct = default);

    /// <summary>
    /// Enqueues a fire-and-forget work item that needs no cancellation token or
    /// coordinator — a convenience overload for short, event-driven callers that
    /// would otherwise write a discarding <c>async _ =></c> lambda.
    /// </summary>
    /// <param name="work">The work to run.</param>
    /// <param name="name">Human-readable job name, carried on every lifecycle event.</param>
    /// <param name="priority">Dispatch lane; defaults to <see cref="JobPriority.BACKGROUND"/>.</param>
    /// <param name="group">Optional cancellation group, see <see cref="CancelByGroup(string)"/>.</param>
    /// <param name="ct">Cancelling this token cancels the whole job — queued or running.</param>
    ValueTask EnqueueAsync(Func<Task> work, string name, JobPriority priority = JobPriority.BACKGROUND, string? group = null, CancellationToken ct = default);

    /// <summary>
    /// Enqueues a work item that produces a result; awaiting the returned
    /// <see cref="ValueTask{T}"/> yields the result once the job has run.
    /// </summary>
    /// <param name="name">Human-readable job name, carried on every lifecycle event.</param>
    ValueTask<T> EnqueueAsync<T>(Func<CancellationToken, Task<T>> work, string name, JobPriority priority = JobPriority.BACKGROUND, string? group = null, CancellationToken ct = default);

    /// <summary>
    /// Cancels the single job with the given id, whether queued, waiting on its
    /// start promotion, or already running. A job still queued transitions
    /// directly to <see cref="JobState.CANCELLED"/> without ever starting; a
    /// running job observes its token and is then reported cancelled. Unknown
    /// or already-terminal ids are a silent no-op.
    /// </summary>
    void CancelById(Guid jobId);

    /// <summary>
    /// Cancels every job registered under <paramref name="group"/> at the time of
    /// the call. Jobs enqueued into the group afterward are unaffected.
    /// </summary>
    void CancelByGroup(string group);

    /// <summary>Cancels every job the scheduler currently knows about, queued or running.</summary>
    void CancelAll();

    /// <summary>Number of jobs currently waiting across all priority lanes.</summary>
    int QueueLength { get; }

    /// <summary>Number of <see cref="JobPriority.UI_CRITICAL"/> jobs currently running or waiting.</summary>
    int UiCriticalCount { get; }
}

/*
 * Queues Job items. Dequeue and peek may yield null, Count and IsEmpty expose the queue size, and
 * separate events exist for enqueued and dequeued jobs.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ITaskQueue
{
    ValueTask EnqueueAsync(Job job, CancellationToken ct = default);

    ValueTask<Job?> DequeueAsync(CancellationToken ct = default);

    ValueTask<Job?> PeekAsync(CancellationToken ct = default);

    int Count { get; }

    bool IsEmpty { get; }

    event EventHandler<Job>? JobEnqueued;

    event EventHandler<Job>? JobDequeued;
}

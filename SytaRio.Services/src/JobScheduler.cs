/*
 * Runs jobs on four worker loops that share one bounded channel and read it in write order; a
 * job's priority only decides whether it must also take a thumbnail or metadata semaphore slot.
 * Each enqueue registers a JobContext in _activeJobs before writing to the channel. A worker runs
 * a job only if its context is still registered, so removing the context cancels a queued job.
 * Work runs under a token linked to both the scheduler's source and the job's own source, and the
 * worker cancels and disposes the job's source when it finishes. The generic overload reports the
 * result, failure or cancellation through a completion source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Orders by Priority first, then by SequenceNumber, so items of equal priority keep their
/// numbering order; a null other sorts after this item.
/// </summary>
internal sealed class PrioritizedJob : IComparable<PrioritizedJob>
{
    public required Job Job { get; init; }
    public long SequenceNumber { get; init; }

    public int CompareTo(PrioritizedJob? other)
    {
        if (other is null)
        {
            return -1;
        }

        var priorityCompare = Job.Priority.CompareTo(other.Job.Priority);
        if (priorityCompare != 0)
        {
            return priorityCompare;
        }

        return SequenceNumber.CompareTo(other.SequenceNumber);
    }
}

internal sealed class JobContext
{
    public required Guid JobId { get; init; }
    public required CancellationTokenSource Cts { get; init; }
    /// <summary>
    /// Copied from the job so that CancelByGroup can find queued and running jobs of a group
    /// without reading the channel.
    /// </summary>
    public required string? Group { get; init; }
}

/// <summary>
/// A bounded-channel job scheduler with priority-based concurrency limits.
/// </summary>
#pragma warning disable CA1001 // _thumbnailSemaphore and _metadataSemaphore are freed in Dispose(); prefer IDisposable.
public sealed class JobScheduler : IJobScheduler, IDisposable, IMemoryDiagnosticsSource
{
    // --- Core state ---
    // Bounded to 2048 to provide backpressure under memory pressure.
    // Pending jobs wait at WriteAsync instead of accumulating unbounded.
    private const int MaxQueueCapacity = 2048;
    private readonly Channel<Job> _jobChannel = Channel.CreateBounded<Job>(new BoundedChannelOptions(MaxQueueCapacity)
    {
        SingleReader = false,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = false
    });
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _workers = [];
    private readonly object _workerLock = new();
    private readonly ILogger<JobScheduler> _logger;

    // --- Priority-based concurrency limits ---
    // UI > Metadata > Thumbnail
    // Keep the limits modest so the UI can stay responsive while decode/scan work is running.
    private const int MaxConcurrency = 4;
    private const int MaxThumbnailConcurrency = 2;
    private const int MaxMetadataConcurrency = 2;
    /// <summary>
    /// At most two workers at a time can run metadata jobs and at most two can run thumbnail jobs;
    /// the other priorities can occupy all four workers.
    /// </summary>
    private readonly SemaphoreSlim _thumbnailSemaphore = new(MaxThumbnailConcurrency, MaxThumbnailConcurrency);
    private readonly SemaphoreSlim _metadataSemaphore = new(MaxMetadataConcurrency, MaxMetadataConcurrency);

    // --- Cancellation tracking ---
    private readonly ConcurrentDictionary<Guid, JobContext> _activeJobs = new();
    /// <summary>
    /// Maps a group name to the source of the first job registered in that group; later jobs of the
    /// group do not replace it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _groupCts = new();

    // --- Telemetry ---
    private int _queueLength;
    private int _executingJobs;

    public int QueueLength => _queueLength;

    // Kept for API compat. Real priority is in each Job's Priority field.
    public int UiCriticalCount => 0;

    public JobScheduler(ILogger<JobScheduler> logger)
    {
        _logger = logger;
        StartWorkers(MaxConcurrency);
    }

    private void StartWorkers(int count)
    {
        for (var i = 0; i < count; i++)
        {
            var task = Task.Factory.StartNew(
                function: WorkerLoop,
                cancellationToken: CancellationToken.None,
                creationOptions: TaskCreationOptions.LongRunning,
                scheduler: TaskScheduler.Default);

            lock (_workerLock)
            {
                _workers.Add(task);
            }
        }
    }

    private async Task WorkerLoop()
    {
        var loopCounter = 0;

        while (!_cts.Token.IsCancellationRequested)
        {
            loopCounter++;
            if (loopCounter % 50 == 0)
            {
                _logger.LogDebug("[Scheduler] Worker loop alive");
            }

            JobContext? context = null;
            var executing = false;
            Job? job;

            try
            {
                job = await _jobChannel.Reader.ReadAsync(_cts.Token).ConfigureAwait(false);
                // The writer increments only after WriteAsync returns, so this decrement can
                // briefly push the count below zero; GetMemorySnapshots clamps it.
                Interlocked.Decrement(ref _queueLength);
            }
            catch (OperationCanceledException)
            {
                // A cancelled read ends the loop only when the scheduler token itself is
                // cancelled.
                if (_cts.Token.IsCancellationRequested)
                {
                    break;
                }
                continue;
            }
            catch (ChannelClosedException)
            {
                // Dispose completes the writer, so a completed channel with no jobs left ends the
                // loop.
                break;
            }
            catch (Exception)
            {
                continue;
            }

            // CancelById has already removed the context and cancelled it, so the job is dropped
            // without running and a generic caller has already seen the cancellation.
            if (job is null || !_activeJobs.TryGetValue(job.Id, out context))
            {
                continue;
            }

            SemaphoreSlim? semaphore = GetSemaphoreForPriority(job.Priority);
            var acquired = false;

            try
            {
                if (semaphore is not null)
                {
                    try
                    {
                        // The job waits for a free slot of its kind until the scheduler is
                        // cancelled; the finally releases only a slot that was taken.
                        await semaphore.WaitAsync(_cts.Token).ConfigureAwait(false);
                        acquired = true;
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    // If the scheduler stops during the wait, the job is skipped; the finally
                    // block still cancels the job's source, so a generic caller observes
                    // cancellation.
                    if (!acquired || _cts.Token.IsCancellationRequested)
                    {
                        continue;
                    }
                }

                if (_cts.Token.IsCancellationRequested)
                {
                    continue;
                }

                _logger.LogInformation("[Scheduler] Worker executing job: {jobType}", job.Name);
                // Work is cancelled by either scheduler shutdown or the job's own source, which
                // CancelById, CancelByGroup and the caller's token all reach.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, context.Cts.Token);
                Interlocked.Increment(ref _executingJobs);
                executing = true;
                await job.Work(linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Decremented only when the increment above ran, so skipped jobs leave
                // _executingJobs unchanged.
                if (executing)
                {
                    Interlocked.Decrement(ref _executingJobs);
                }

                if (semaphore is not null && acquired)
                {
                    try { semaphore.Release(); } catch { }
                }

                // Runs for every job that reached this try, including skipped ones. Cancelling
                // here fires the generic overload's TrySetCanceled, which does nothing once a
                // result or exception has been set.
                _activeJobs.TryRemove(job.Id, out _);
                try { context.Cts.Cancel(); } catch { }
                try { context.Cts.Dispose(); } catch { }
            }

            context = null;
        }
    }

    /// <summary>
    /// Example: with two MetadataFull jobs running, a third one waits inside its worker and holds
    /// that worker until a metadata slot frees.
    /// </summary>
    private SemaphoreSlim? GetSemaphoreForPriority(JobPriority priority)
    {
        return priority switch
        {
            JobPriority.MetadataFull => _metadataSemaphore,
            JobPriority.ThumbnailPriority => _thumbnailSemaphore,
            _ => null // Foreground and Background use full MaxConcurrency, no sub-semaphore
        };
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        var queued = Math.Max(0, Volatile.Read(ref _queueLength));
        var executing = Volatile.Read(ref _executingJobs);
        return
        [
            new MemoryComponentSnapshot(
                Name: "work.scheduler",
                Kind: MemoryMeasurementKind.Reachable,
                Bytes: null,
                Count: _activeJobs.Count,
                Counters: new Dictionary<string, long>
                {
                    ["queued"] = queued,
                    ["executing"] = executing,
                    ["concurrency_limit"] = MaxConcurrency,
                    ["queue_capacity"] = MaxQueueCapacity
                })
        ];
    }
    private void EnsureWorkersRunning()
    {
        // Workers are started in constructor; this is a no-op for backwards compat
    }

    // --- IJobScheduler implementation ---

    public ValueTask EnqueueAsync(
        Func<CancellationToken, Task> work,
        string name,
        JobPriority priority = JobPriority.Background,
        string? group = null,
        CancellationToken ct = default)
    {
        EnsureWorkersRunning();
        return EnqueueCoreAsync(work, name, priority, group, ct);
    }

    public ValueTask EnqueueAsync(
        Func<Task> work,
        string name,
        JobPriority priority = JobPriority.Background,
        string? group = null,
        CancellationToken ct = default)
    {
        return EnqueueAsync(_ => work(), name, priority, group, ct);
    }

    public async ValueTask<T> EnqueueAsync<T>(
        Func<CancellationToken, Task<T>> work,
        string name,
        JobPriority priority = JobPriority.Background,
        string? group = null,
        CancellationToken ct = default)
    {
        // Keeps the awaiting caller's continuation off the worker thread that sets the result.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The wrapper catches every exception from work, so failures reach the caller through tcs
        // and never reach the worker. A job cancelled or dropped before its wrapper sets a result
        // reaches the caller as cancelled through its own source.
        await EnqueueCoreAsync(async cts =>
        {
            try
            {
                var result = await work(cts);
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, name, priority, group, ct, () => tcs.TrySetCanceled());

        // The caller's token ends this wait directly; because it is also linked into the job's
        // source, the job sees the same cancellation.
        return await tcs.Task.WaitAsync(ct);
    }
    public void CancelById(Guid jobId)
    {
        // Removing the context before cancelling makes a worker skip a still-queued job instead of
        // starting it with a cancelled token.
        if (_activeJobs.TryRemove(jobId, out var context))
        {
            try { context.Cts.Cancel(); } catch { }
        }
    }

    public void CancelByGroup(string group)
    {
        // The stored source belongs to the group's first job, so cancelling it cancels that job as
        // well; removing it lets the next job in the group register a new source.
        if (_groupCts.TryRemove(group, out var cts))
        {
            try { cts.Cancel(); cts.Dispose(); } catch { }
        }

        // Contexts stay registered, so queued jobs of the group still reach a worker but start
        // with an already cancelled token.
        foreach (var kvp in _activeJobs.Where(x => x.Value.Group == group))
        {
            try { kvp.Value.Cts.Cancel(); } catch { }
        }
    }

    public void CancelAll()
    {
        _cts.Cancel();
        // Workers stop reading, so jobs still queued are cancelled through their own sources.
        foreach (var kvp in _activeJobs)
        {
            try { kvp.Value.Cts.Cancel(); } catch { }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Completing the writer lets workers that are blocked on a read exit through cancellation
        // or ChannelClosedException.
        _jobChannel.Writer.TryComplete();

        Task[] workerTasks;
        lock (_workerLock)
        {
            workerTasks = [.. _workers];
        }

        foreach (var worker in workerTasks)
        {
            // Each worker gets up to two seconds, so a worker that does not finish cannot block
            // Dispose indefinitely.
            try { worker.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }

        foreach (var kvp in _activeJobs)
        {
            try { kvp.Value.Cts.Cancel(); } catch { }
            kvp.Value.Cts.Dispose();
        }

        foreach (var kvp in _groupCts)
        {
            kvp.Value.Dispose();
        }

        _cts.Dispose();
        _thumbnailSemaphore.Dispose();
        _metadataSemaphore.Dispose();
    }

    private async ValueTask EnqueueCoreAsync(
        Func<CancellationToken, Task> work,
        string name,
        JobPriority priority,
        string? group,
        CancellationToken ct,
        Action? cancelled = null)
    {
        // Linking to the caller's token means the caller can cancel the job both while it is
        // queued and while it runs.
        var jobCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // If ct is already cancelled, Register runs the callback immediately.
        if (cancelled is not null)
            jobCts.Token.Register(cancelled);

        var job = new Job
        {
            Id = Guid.NewGuid(),
            Name = name,
            Work = work,
            Priority = priority,
            Group = group
        };

        // Registered before the write so that a worker reading the job immediately can find its
        // context.
        _activeJobs[job.Id] = new JobContext
        {
            JobId = job.Id,
            Cts = jobCts,
            Group = group
        };

        if (group is not null)
        {
            // The update factory returns the existing value, so only the first registered source
            // stands for the group.
            _groupCts.AddOrUpdate(group, jobCts, (_, existing) => existing);
        }

        try
        {
            await _jobChannel.Writer.WriteAsync(job, ct).ConfigureAwait(false);
            // Counted only after a successful write, so a write cancelled while the channel is
            // full is never counted.
            Interlocked.Increment(ref _queueLength);
            _logger.LogInformation("[Scheduler] Job queued: {jobType}", name);
        }
        catch
        {
            // A failed write never put the job into the channel, so its context, its group entry
            // (when it owns that entry) and its source are released before rethrowing.
            _activeJobs.TryRemove(job.Id, out _);
            if (group is not null && _groupCts.TryGetValue(group, out var existing_cts) && existing_cts == jobCts)
            {
                _groupCts.TryRemove(group, out _);
            }
            jobCts.Dispose();
            throw;
        }
    }
}
#pragma warning restore CA1001

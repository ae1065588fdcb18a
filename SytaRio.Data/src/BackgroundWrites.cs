namespace SytaRio.Data;

/// <summary>
/// Fire-and-forget writes that a service still owns: started with <see cref="Run"/>, awaited as a
/// group with <see cref="WhenIdleAsync"/> before the database is closed.
/// </summary>
public sealed class BackgroundWrites
{
    private readonly object _gate = new();
    private readonly HashSet<Task> _running = new();
    private TaskCompletionSource _idle = NewIdle(completed: true);

    public void Run(Func<Task> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        Task task;
        lock (_gate)
        {
            if (_running.Count == 0) _idle = NewIdle(completed: false);
            task = Task.Run(write);
            _running.Add(task);
        }

        _ = task.ContinueWith(Finished, TaskScheduler.Default);
    }

    public Task WhenIdleAsync(CancellationToken ct = default)
    {
        Task idle;
        lock (_gate)
        {
            idle = _idle.Task;
        }

        return idle.WaitAsync(ct);
    }

    private void Finished(Task task)
    {
        // Failures belong to the write itself; observing the exception keeps it from surfacing
        // as an unobserved task exception.
        _ = task.Exception;
        lock (_gate)
        {
            _running.Remove(task);
            if (_running.Count == 0) _idle.TrySetResult();
        }
    }

    private static TaskCompletionSource NewIdle(bool completed)
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed) source.SetResult();
        return source;
    }
}

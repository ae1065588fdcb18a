using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.Core.Threading;

/// <summary>
/// Runs an asynchronous refresh while guaranteeing that events arriving during a run are folded
/// into exactly one follow-up rerun: every request settles into one refresh from the final state.
/// </summary>
public sealed class CoalescingRunner
{
    private const int Idle = 0;
    private const int Running = 1;
    private const int RunningWithPending = 2;

    private readonly Func<Task> _refresh;
    private readonly Action<Exception> _onError;
    private int _state;

    public CoalescingRunner(Func<Task> refresh, Action<Exception> onError)
    {
        _refresh = refresh;
        _onError = onError;
    }

    /// <summary>
    /// Lock-free and never awaits; it only moves the state forward, so any thread may call it.
    /// </summary>
    public void Request()
    {
        while (true)
        {
            var state = Volatile.Read(ref _state);
            if (state == Idle)
            {
                // A failed exchange means another caller changed the state after the read, so the
                // loop re-reads and decides again.
                if (Interlocked.CompareExchange(ref _state, Running, Idle) != Idle)
                {
                    continue;
                }

                // Not awaited: exceptions from the refresh are caught inside the run and handed to
                // the error callback.
                _ = RunAsync();
                return;
            }

            if (state == Running)
            {
                if (Interlocked.CompareExchange(ref _state, RunningWithPending, Running) != Running)
                {
                    continue;
                }

                // Fold any number of concurrent requests into exactly one follow-up refresh.
            }

            // RunningWithPending already holds one queued follow-up, so further requests add
            // nothing.
            return;
        }
    }

    private async Task RunAsync()
    {
        // Reset to Running at the top of every iteration so a Request() arriving during a refresh
        // always observes Running (never Idle) and therefore folds into pending. A request that
        // arrives after the closing CAS in the same iteration observes Idle and triggers a fresh
        // cycle from the new state in its own Request() — never lost, never double-run.
        do
        {
            Volatile.Write(ref _state, Running);
            try
            {
                await _refresh().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _onError(ex);
            }
        }
        while (Interlocked.CompareExchange(ref _state, Idle, Running) != Running);
    }
}

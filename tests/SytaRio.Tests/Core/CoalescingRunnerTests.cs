/*
 * Drives CoalescingRunner with work delegates that report their progress through task completion
 * sources, so each test waits on exact moments and not on guessed delays. One test checks that
 * requests made while a run is active fold into a single rerun. The other checks that an exception
 * reaches the error callback and that a later request still runs.
 */
using SytaRio.Core.Threading;
using Xunit;

namespace SytaRio.Tests.Core;

public class CoalescingRunnerTests
{
    [Fact]
    public async Task Requests_during_a_run_fold_into_exactly_one_rerun()
    {
        var runs = 0;
        var firstStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var releaseFirst = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var secondDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first run signals firstStarted and then blocks on releaseFirst, so all ten requests
        // below arrive while it is still running.
        var runner = new CoalescingRunner(async () =>
        {
            var run = Interlocked.Increment(ref runs);
            if (run == 1)
            {
                firstStarted.SetResult();
                await releaseFirst.Task;
            }
            else
            {
                secondDone.TrySetResult();
            }
        }, ex => throw ex);

        runner.Request();
        await firstStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        for (var i = 0; i < 10; i++) runner.Request();
        releaseFirst.SetResult();
        await secondDone.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Gives any extra rerun time to start before the count is read; a third run would make the
        // count 3.
        await Task.Delay(100);

        Assert.Equal(2, Volatile.Read(ref runs));
    }

    [Fact]
    public async Task A_failing_refresh_is_reported_and_the_runner_keeps_working()
    {
        var errors = new List<Exception>();
        var calls = 0;
        var secondRun = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var runner = new CoalescingRunner(() =>
        {
            if (Interlocked.Increment(ref calls) == 1) throw new InvalidOperationException("boom");
            secondRun.TrySetResult();
            return Task.CompletedTask;
        }, ex => { lock (errors) errors.Add(ex); });

        runner.Request();
        await Task.Delay(50);
        runner.Request();
        await secondRun.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.IsType<InvalidOperationException>(Assert.Single(errors));
    }
}

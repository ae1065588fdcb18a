using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Queue;

/// <summary>
/// The scheduler with its real workers and concurrency limits.
/// </summary>
public sealed class JobSchedulerTests
{
    [Fact]
    public async Task A_result_job_cancelled_by_its_group_before_it_starts_reaches_its_caller_as_cancelled()
    {
        using var scheduler = new JobScheduler(NullLogger<JobScheduler>.Instance);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Two thumbnail jobs hold both thumbnail slots, so a third waits for one.
        foreach (var holding in new[] { new TaskCompletionSource(), new TaskCompletionSource() })
        {
            await scheduler.EnqueueAsync(_ => { holding.SetResult(); return release.Task; }, "hold", JobPriority.ThumbnailPriority);
            await holding.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        var waiting = scheduler.EnqueueAsync(_ => Task.FromResult(1), "waiting", JobPriority.ThumbnailPriority, group: "folder").AsTask();
        scheduler.CancelByGroup("folder");
        release.SetResult();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}

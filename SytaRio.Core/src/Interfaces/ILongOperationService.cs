using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Runs a long mutation under one declared agree-and-continue boundary while
/// presenting the existing progress surface, throttling notifications, and
/// cancellation affect to feature code.
/// </summary>
public interface ILongOperationService
{
    /// <summary>
    /// Runs the operation inside one agree-and-continue boundary; progress goes through the
    /// supplied reporter, which the service throttles.
    /// </summary>
    Task RunAsync(
        LongOperationRequest request,
        Func<IProgress<OperationProgressInfo>, CancellationToken, Task> operation,
        CancellationToken ct = default);

    /// <summary>
    /// Same as RunAsync, returning the operation's result.
    /// </summary>
    Task<TResult> RunAsync<TResult>(
        LongOperationRequest request,
        Func<IProgress<OperationProgressInfo>, CancellationToken, Task<TResult>> operation,
        CancellationToken ct = default);
}

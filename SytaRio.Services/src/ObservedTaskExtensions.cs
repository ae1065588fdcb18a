/*
 * Logs failures of fire-and-forget tasks as warnings, so they are not lost. Observe checks a task
 * that has already finished on the spot. Otherwise it starts an awaiting helper and discards that
 * helper's task, which is fine because the helper catches every exception itself.
 */
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

internal static class ObservedTaskExtensions
{
    public static void Observe(this Task task, ILogger logger, string operationName, bool ignoreCancellation = true)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationName);

        // A finished task is inspected directly, with no async state machine. A cancelled task is
        // not faulted, so on this path it is never logged, whatever ignoreCancellation is.
        if (task.IsCompleted)
        {
            ObserveCompletedTask(task, logger, operationName, ignoreCancellation);
            return;
        }

        _ = ObserveAsync(task, logger, operationName, ignoreCancellation);
    }

    private static async Task ObserveAsync(Task task, ILogger logger, string operationName, bool ignoreCancellation)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ignoreCancellation)
        {
            // Cancellation is an expected outcome for observed background work.
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Observed background task failed: {OperationName}", operationName);
        }
    }

    private static void ObserveCompletedTask(Task task, ILogger logger, string operationName, bool ignoreCancellation)
    {
        if (!task.IsFaulted)
        {
            return;
        }

        // GetBaseException unwraps the AggregateException to its innermost cause, and that cause
        // is both logged and tested for cancellation.
        var exception = task.Exception?.GetBaseException();
        if (exception is OperationCanceledException && ignoreCancellation)
        {
            return;
        }

        logger.LogWarning(exception, "Observed background task failed: {OperationName}", operationName);
    }
}

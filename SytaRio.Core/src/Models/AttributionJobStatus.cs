/*
 * Attribution job statuses; all twelve are distinct values, so Review and AwaitingReview differ.
 */
namespace SytaRio.Core.Models;

public enum AttributionJobStatus
{
    Pending,
    Processing,
    AwaitingModeration,
    Completed,
    Failed,
    Cancelled,
    PausedDueToBalance,
    Paused,
    Running,
    AwaitingReview,
    PausedInsufficientCredits,
    Review,
}

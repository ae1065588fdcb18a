/*
 * AI job states; Pending is zero, so default values read as Pending.
 */
namespace SytaRio.Core.Models;

public enum AiJobState
{
    Pending,
    Review,
    Error,
    Applied,
    Cancelled,
    Done,
    Processing,
    PausedDueToBalance,
}

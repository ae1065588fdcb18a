/*
 * Quota pause reasons; None is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum OpenRouterQuotaPauseReason
{
    None,
    MinuteQuotaExceeded,
    DailyQuotaExceeded,
    RateLimitExceeded,
    Exhausted,
}

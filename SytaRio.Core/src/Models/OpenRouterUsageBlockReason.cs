/*
 * Usage block reasons; None is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum OpenRouterUsageBlockReason
{
    None,
    PaidUsageUnavailable,
    RequestRateLimitExceeded,
    BalanceUnavailable,
    LowBalance,
    BalanceServiceUnavailable,
    Exhausted,
}

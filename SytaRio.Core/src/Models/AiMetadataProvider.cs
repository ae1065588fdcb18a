
/*
 * Holds the immutable state and error types used when checking OpenRouter quota and usage, plus an
 * error for an OpenAI model that cannot do photo attribution. The two snapshot classes are filled
 * once through init setters and then only read. Each has a matching exception that carries a pause
 * or block reason, a clamped retry delay and the snapshot itself. A handler can therefore both
 * wait the right amount and show the account state that caused the stop.
 */
namespace SytaRio.Core.Models;

/// <summary>
/// Represents an exception that indicates the selected OpenAI model does not support photo attribution tasks.
/// </summary>
/// <remarks>Use this exception to signal that the current OpenAI model is unsuitable for photo attribution behaviors, allowing callers to prompt users to select a compatible model. Catch this exception to handle scenarios where model selection is required or to display guidance on supported models.</remarks>
public sealed class OpenAiAttributionModelUnsupportedException : Exception
{
    public const string DefaultMessage = "The selected OpenAI model is not supported for photo attribution. Select a compatible model and retry the job.";

    /// <summary>
    /// The base message is set before the guard runs, but a null, empty or whitespace model id
    /// still makes construction throw an argument exception, so ModelId is never blank on an
    /// instance that exists.
    /// </summary>
    public OpenAiAttributionModelUnsupportedException(string modelId)
        : base(DefaultMessage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ModelId = modelId;
    }

    public string ModelId { get; }
}

/// <summary>
/// Holds OpenRouter account quota information.
/// </summary>
public sealed class OpenRouterQuotaSnapshot
{
    public string BaseUrl { get; init; } = "https://openrouter.ai/api/v1";

    public bool IsConfigured { get; init; }

    public bool IsServerSnapshotAvailable { get; init; }

    public bool? IsFreeTier { get; init; }

    public decimal? CreditLimit { get; init; }

    public decimal? CreditLimitRemaining { get; init; }

    public decimal? CreditUsageDaily { get; init; }

    public decimal? CreditUsageWeekly { get; init; }

    public decimal? CreditUsageMonthly { get; init; }

    public string? EstimatedFreeRequestsPerMinuteLimitSource { get; init; }

    public string? ModelIdEvaluatedForMinuteLimit { get; init; }

    /// <summary>
    /// Falls back to 20 requests per minute when the builder leaves it unset, so a snapshot built
    /// without server data still reports that limit rather than zero.
    /// </summary>
    public int EstimatedFreeRequestsPerMinuteLimit { get; init; } = 20;

    public int? EstimatedFreeRequestsPerDayLimit { get; init; }

    public int LocalTrackedFreeRequestsLastMinute { get; init; }

    public int LocalTrackedFreeRequestsToday { get; init; }

    public int EstimatedRemainingFreeRequestsThisMinute { get; init; }

    public int? EstimatedRemainingFreeRequestsToday { get; init; }

    /// <summary>
    /// Stamped with the clock when the object is constructed unless an initializer supplies a time,
    /// so it records the build moment, not necessarily when the data was fetched.
    /// </summary>
    public DateTime RetrievedAtUtc { get; init; } = DateTime.UtcNow;

    public bool IsAttributionPausedByQuota { get; init; }

    public OpenRouterQuotaPauseReason PauseReason { get; init; }

    public DateTime? NextQuotaRefreshUtc { get; init; }

    public string? StatusMessage { get; init; }
}

public sealed class OpenRouterUsageInfo
{
        public string BaseUrl { get; init; } = "https://openrouter.ai/api/v1";

        public bool IsConfigured { get; init; }

        public string? ModelId { get; init; }

        public bool IsFreeModel { get; init; }

        /// <summary>
        /// Derived only from IsFreeModel, so any model not flagged free, including one with no
        /// ModelId set, counts as paid.
        /// </summary>
        public bool IsPaidModel => !IsFreeModel;

        public bool? IsFreeTierAccount { get; init; }

        public decimal? CurrentBalance { get; init; }

        public decimal? TotalCredits { get; init; }

        public decimal? TotalUsage { get; init; }

        public decimal? CreditLimitRemaining { get; init; }

        public decimal? CreditUsageDaily { get; init; }

        public decimal? CreditUsageWeekly { get; init; }

        public decimal? CreditUsageMonthly { get; init; }

        public string? EstimatedFreeRequestsPerMinuteLimitSource { get; init; }

        public string? ModelIdEvaluatedForMinuteLimit { get; init; }

        public decimal MinimumBalanceThreshold { get; init; }

        public int EstimatedFreeRequestsPerMinuteLimit { get; init; } = 20;

        public int? EstimatedFreeRequestsPerDayLimit { get; init; }

        public int LocalTrackedFreeRequestsLastMinute { get; init; }

        public int LocalTrackedFreeRequestsToday { get; init; }

        public int EstimatedRemainingFreeRequestsThisMinute { get; init; }

        public int? EstimatedRemainingFreeRequestsToday { get; init; }

        public bool HasBalanceInformation { get; init; }

        public bool IsBalanceLow { get; init; }

        public bool IsUsingCachedData { get; init; }

        public OpenRouterUsageBlockReason BlockReason { get; init; }

        /// <summary>
        /// Any non-zero value of the reason enum counts as blocked; only its default (zero) value
        /// means not blocked.
        /// </summary>
        public bool IsBlocked => BlockReason != default;

        public DateTime LastRefreshUtc { get; init; } = DateTime.UtcNow;

        public DateTime? NextRefreshUtc { get; init; }

        public string? StatusMessage { get; init; }
    }

public sealed class OpenRouterQuotaUnavailableException : InvalidOperationException
{
    public OpenRouterQuotaUnavailableException(
        string? message,
        OpenRouterQuotaPauseReason reason,
        TimeSpan retryAfter,
        OpenRouterQuotaSnapshot snapshot)
        : base(message)
    {
        Reason = reason;
        // Negative delays are clamped, so a computed retryAfter of -5 s becomes TimeSpan.Zero and
        // callers never see a negative wait, while 30 s passes through unchanged.
        RetryAfter = retryAfter < TimeSpan.Zero ? TimeSpan.Zero : retryAfter;
        // Stored as given, with no null check.
        Snapshot = snapshot;
    }

    public OpenRouterQuotaPauseReason Reason { get; }

    public TimeSpan RetryAfter { get; }

    public OpenRouterQuotaSnapshot Snapshot { get; }
}

public sealed class OpenRouterUsageUnavailableException : InvalidOperationException
{
    public OpenRouterUsageUnavailableException(
        string? message,
        OpenRouterUsageBlockReason reason,
        TimeSpan retryAfter,
        OpenRouterUsageInfo usageInfo)
        : base(message)
    {
        Reason = reason;
        // Same clamping as the quota exception: a retryAfter of -2 s is stored as zero.
        RetryAfter = retryAfter < TimeSpan.Zero ? TimeSpan.Zero : retryAfter;
        UsageInfo = usageInfo;
    }

    public OpenRouterUsageBlockReason Reason { get; }

    public TimeSpan RetryAfter { get; }

    public OpenRouterUsageInfo UsageInfo { get; }
}

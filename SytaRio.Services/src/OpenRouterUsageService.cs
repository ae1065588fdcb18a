/*
 * Decides whether an OpenRouter model call may go ahead and reports usage status for it. Free
 * models are answered from the quota service. Paid models use a per-key UsageState, found in a
 * dictionary keyed by the normalized base URL plus a SHA-256 hash of the API key, which holds a
 * cached credits balance, a one-minute window of approved paid attempts and an optional timed
 * pause. GetUsageInfoAsync only reports, EnsurePaidRequestAllowedAsync gates and records one paid
 * attempt, and RegisterPaidRequestFailureAsync turns a refusal into a pause; all three go through
 * GetPaidUsageInfoAsync. That method fetches over the network outside the state lock and merges
 * the results inside it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Tracks OpenRouter usage, remaining balance, and local minimum-credit guards for paid model processing.
/// </summary>
public sealed class OpenRouterUsageService : IOpenRouterUsageService
{
    /// <summary>
    /// Mutable per-key state shared by every caller that uses the same base URL and API key. Every
    /// member is read and written under Sync. PaidRequestAttemptUtc stays in ascending time order
    /// because entries are only appended with the current time and only removed from the front.
    /// </summary>
    private sealed class UsageState
    {
        /// <summary>
        /// Lock object for this state; methods whose names end in "Locked" expect the caller to
        /// already hold it.
        /// </summary>
        public object Sync { get; } = new();
        public OpenRouterQuotaSnapshot? LastQuotaSnapshot { get; set; }
        public CreditsSnapshot? CreditsSnapshot { get; set; }
        /// <summary>
        /// Number of approved paid requests since the last successful credits fetch; once it
        /// reaches MaxPaidRequestsBetweenRefresh the next check refetches the balance.
        /// </summary>
        public int PaidRequestsSinceRefresh { get; set; }
        /// <summary>
        /// Times of approved paid requests, pruned to the last minute and compared against the
        /// model's per-minute limit.
        /// </summary>
        public List<DateTime> PaidRequestAttemptUtc { get; } = [];
        /// <summary>
        /// While set and not yet expired, a report requested with observePause returns this block
        /// from cached data without any network call.
        /// </summary>
        public PaidPauseState? Pause { get; set; }
        /// <summary>
        /// Warning from the last failed credits fetch; cleared by a successful fetch or when a
        /// pause is applied, so that the pause message is shown instead.
        /// </summary>
        public string? CachedWarningMessage { get; set; }
    }

    private sealed class CreditsSnapshot
    {
        public required DateTime RetrievedAtUtc { get; init; }
        public required decimal TotalCredits { get; init; }
        public required decimal TotalUsage { get; init; }
        /// <summary>
        /// Balance is credits minus usage; for example 10.00 credits and 9.95 usage give 0.05,
        /// which is blocked under a 0.10 threshold because the checks use less-than-or-equal.
        /// </summary>
        public decimal CurrentBalance => TotalCredits - TotalUsage;
    }

    /// <summary>
    /// Outcome of one credits fetch: the fetch code fills in either the snapshot or a warning,
    /// never both.
    /// </summary>
    private sealed class CreditsFetchResult
    {
        public CreditsSnapshot? Snapshot { get; init; }
        public string? WarningMessage { get; init; }
    }

    /// <summary>
    /// A timed block on paid processing, with the reason it reports and the message shown until
    /// NextRefreshUtc.
    /// </summary>
    private sealed class PaidPauseState
    {
        public required OpenRouterUsageBlockReason Reason { get; init; }
        public required DateTime NextRefreshUtc { get; init; }
        public required string Message { get; init; }
    }

    private const string LowBalanceMessage = "OpenRouter balance exhausted or below safe threshold.";
    /// <summary>
    /// Maximum age of a credits snapshot, also used as the maximum age of the cached quota
    /// snapshot.
    /// </summary>
    private static readonly TimeSpan BalanceSnapshotTtl = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Pause length for a rate-limit block when no recorded attempt gives an earlier reset time.
    /// </summary>
    private static readonly TimeSpan PaidRateLimitRetryInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Pause length for every block reason other than the rate limit.
    /// </summary>
    private static readonly TimeSpan PaidBalanceRetryInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Forces a credits refresh after this many approved paid requests, even when the snapshot is
    /// younger than the TTL.
    /// </summary>
    private const int MaxPaidRequestsBetweenRefresh = 4;

    private readonly IOpenRouterQuotaService _quotaService;
    private readonly ILogger<OpenRouterUsageService> _logger;
    /// <summary>
    /// The client itself never times out; each credits request gets its own deadline through a
    /// linked cancellation source.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// States are created on demand and never removed, one for each distinct base URL and key hash.
    /// </summary>
    private readonly Dictionary<string, UsageState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards only the dictionary; each state's fields use that state's own Sync lock.
    /// </summary>
    private readonly object _statesLock = new();

    public OpenRouterUsageService(
        IOpenRouterQuotaService quotaService,
        ILogger<OpenRouterUsageService> logger)
    {
        _quotaService = quotaService;
        _logger = logger;
    }

    /// <summary>
    /// A model counts as free when its resolved id is "openrouter/free" or ends in ":free" (for
    /// example "vendor/model:free" matches without a cache lookup), or when the cached model list
    /// marks it as free. An empty resolved id is never free.
    /// </summary>
    public bool IsFreeModel(OpenRouterAiSettings settings, string? modelId)
    {
        var normalizedModelId = ResolveModelId(settings, modelId);
        if (string.IsNullOrWhiteSpace(normalizedModelId))
            return false;

        if (string.Equals(normalizedModelId, "openrouter/free", StringComparison.OrdinalIgnoreCase)
            || normalizedModelId.EndsWith(":free", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Falls back to cached model metadata, matched case-insensitively; an id that is not in
        // the cache counts as paid.
        var model = settings.CachedModels.FirstOrDefault(entry =>
            string.Equals(entry.ModelId, normalizedModelId, StringComparison.OrdinalIgnoreCase));
        return model?.IsFree == true;
    }

    /// <summary>
    /// Reports usage without recording an attempt. It refreshes only what is stale unless
    /// forceRefresh is set, and an active paid pause is returned as is.
    /// </summary>
    public async Task<OpenRouterUsageInfo> GetUsageInfoAsync(
        OpenRouterAiSettings settings,
        string? modelId = null,
        bool forceRefresh = false,
        CancellationToken ct = default)
    {
        // Missing settings, API key or base URL produce an unconfigured report without creating
        // state or calling any service.
        if (!IsConfigured(settings))
        {
            return new OpenRouterUsageInfo
            {
                IsConfigured = false,
                BaseUrl = settings?.BaseUrl ?? "https://openrouter.ai/api/v1",
                ModelId = ResolveModelId(settings, modelId),
                IsFreeModel = false,
                MinimumBalanceThreshold = settings?.EffectiveMinimumOpenRouterBalance ?? 0.10m,
                StatusMessage = "OpenRouter API key is not configured."
            };
        }

        var resolvedModelId = ResolveModelId(settings, modelId);
        // Free models are reported only from the quota snapshot and never touch the paid state.
        if (IsFreeModel(settings, resolvedModelId))
        {
            var quotaSnapshot = await _quotaService.GetSnapshotAsync(settings, forceRefresh, ct)
                .ConfigureAwait(false);
            return BuildFreeUsageInfo(resolvedModelId, settings, quotaSnapshot);
        }

        // observePause is true here, so an unexpired pause comes back without a new balance check.
        return await GetPaidUsageInfoAsync(settings, resolvedModelId, forceRefresh, observePause: true, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Gate to call before each paid request. It throws OpenRouterUsageUnavailableException when
    /// blocked and otherwise records the attempt. Free models are passed through to
    /// GetUsageInfoAsync and are never blocked here.
    /// </summary>
    public async Task<OpenRouterUsageInfo> EnsurePaidRequestAllowedAsync(
        OpenRouterAiSettings settings,
        string? modelId,
        CancellationToken ct = default)
    {
        var resolvedModelId = ResolveModelId(settings, modelId);
        if (IsFreeModel(settings, resolvedModelId))
        {
            return await GetUsageInfoAsync(settings, resolvedModelId, forceRefresh: false, ct)
                .ConfigureAwait(false);
        }

        var cacheKey = BuildCacheKey(settings);
        var state = GetOrCreateState(cacheKey);
        var usageInfo = await GetPaidUsageInfoAsync(settings, resolvedModelId, forceRefresh: false, observePause: true, ct)
            .ConfigureAwait(false);

        // The report from the refresh may already carry a pause, a rate-limit block or a low
        // balance.
        if (usageInfo.IsBlocked)
            throw CreateUsageUnavailableException(usageInfo);

        // Checks again under the lock, because other callers may have recorded attempts or changed
        // the state during the await above.
        lock (state.Sync)
        {
            var now = DateTime.UtcNow;
            // Drops attempts older than a minute before counting, so the window reflects only the
            // last 60 seconds.
            PrunePaidRequestAttemptsLocked(state, now);

            var creditsSnapshot = state.CreditsSnapshot;
            var quotaSnapshot = state.LastQuotaSnapshot;
            var paidRequestsPerMinuteLimit = ResolvePaidRequestsPerMinuteLimit(settings, resolvedModelId);
            // With a limit of 20 and 20 attempts still in the window, this request would be the
            // 21st, so it is refused and a pause is stored.
            if (paidRequestsPerMinuteLimit.HasValue
                && paidRequestsPerMinuteLimit.Value > 0
                && state.PaidRequestAttemptUtc.Count >= paidRequestsPerMinuteLimit.Value)
            {
                // The oldest attempt is at index 0; if it was made at 12:00:10 the window frees a
                // slot at 12:01:10, which becomes the pause end.
                var next1 = state.PaidRequestAttemptUtc[0].AddMinutes(1);
                throw CreateUsageUnavailableException(ApplyPaidPauseLocked(
                    state,
                    resolvedModelId,
                    settings,
                    quotaSnapshot,
                    creditsSnapshot,
                    OpenRouterUsageBlockReason.RequestRateLimitExceeded,
                    "OpenRouter paid-model request rate limit is currently exhausted.",
                    nextRefreshUtcOverride: next1));
            }

            // With no balance snapshot at all, paid calls are paused for 10 minutes; the text
            // passed here is appended to the pause message after "Last refusal:".
            if (creditsSnapshot is null)
            {
                throw CreateUsageUnavailableException(ApplyPaidPauseLocked(
                    state,
                    resolvedModelId,
                    settings,
                    quotaSnapshot,
                    creditsSnapshot,
                    OpenRouterUsageBlockReason.BalanceUnavailable,
                    "Paid OpenRouter processing is blocked because no valid balance information is available."));
            }

            // A balance equal to the threshold is also refused, because the comparison is
            // less-than-or-equal.
            if (creditsSnapshot.CurrentBalance <= settings.EffectiveMinimumOpenRouterBalance)
            {
                throw CreateUsageUnavailableException(ApplyPaidPauseLocked(
                    state,
                    resolvedModelId,
                    settings,
                    quotaSnapshot,
                    creditsSnapshot,
                    OpenRouterUsageBlockReason.LowBalance,
                    null));
            }

            // Recorded only after every check has passed, so refused calls use neither a rate slot
            // nor a refresh count.
            state.PaidRequestsSinceRefresh++;
            state.PaidRequestAttemptUtc.Add(now);
        }

        // The returned report was built before this attempt was recorded, so its local counts do
        // not include this request.
        return usageInfo;
    }

    /// <summary>
    /// Returns null for free models and for failures that do not look like a rate or balance
    /// refusal. Otherwise it refetches balance and quota, then stores a new pause for the
    /// classified reason, replacing any earlier pause even when the fresh balance is healthy.
    /// </summary>
    public async Task<OpenRouterUsageInfo?> RegisterPaidRequestFailureAsync(
        OpenRouterAiSettings settings,
        string? modelId,
        int? httpStatusCode,
        string? errorMessage,
        CancellationToken ct = default)
    {
        var resolvedModelId = ResolveModelId(settings, modelId);
        if (IsFreeModel(settings, resolvedModelId))
            return null;

        var reason = TryClassifyPaidBalanceFailure(httpStatusCode, errorMessage);
        if (reason is null)
            return null;

        var cacheKey = BuildCacheKey(settings);
        var state = GetOrCreateState(cacheKey);

        // forceRefresh makes the credits and quota fetches happen, and observePause false keeps an
        // existing pause from cutting this short.
        await GetPaidUsageInfoAsync(settings, resolvedModelId, forceRefresh: true, observePause: false, ct)
            .ConfigureAwait(false);

        lock (state.Sync)
        {
            // Uses whatever snapshots the refresh left in state; a failed fetch leaves the earlier
            // balance in place.
            return ApplyPaidPauseLocked(
                state,
                resolvedModelId,
                settings,
                state.LastQuotaSnapshot,
                state.CreditsSnapshot,
                reason.Value,
                errorMessage);
        }
    }

    /// <summary>
    /// Works in three phases: return early on an active pause, fetch outside the lock, then merge
    /// and build the report under the lock. Concurrent callers can therefore fetch at the same
    /// time, and the last merge wins.
    /// </summary>
    private async Task<OpenRouterUsageInfo> GetPaidUsageInfoAsync(
        OpenRouterAiSettings settings,
        string? modelId,
        bool forceRefresh,
        bool observePause,
        CancellationToken ct)
    {
        var cacheKey = BuildCacheKey(settings);
        var state = GetOrCreateState(cacheKey);
        PaidPauseState? pause;
        bool shouldRefreshCredits;
        lock (state.Sync)
        {
            pause = state.Pause;
            // An unexpired pause answers from cached state only; an expired one falls through so
            // that ShouldRefreshCredits forces a refetch.
            if (observePause && pause is not null && DateTime.UtcNow < pause.NextRefreshUtc)
            {
                PrunePaidRequestAttemptsLocked(state, DateTime.UtcNow);
                var paidRequestsPerMinuteLimit = ResolvePaidRequestsPerMinuteLimit(settings, modelId);
                // Balance state with no snapshot reports BalanceServiceUnavailable when a fetch
                // warning is cached, otherwise BalanceUnavailable; the rate reset is the oldest
                // attempt plus one minute.
                return BuildPaidUsageInfo(
                    modelId,
                    settings,
                    state.LastQuotaSnapshot,
                    state.CreditsSnapshot,
                    isUsingCachedData: state.CreditsSnapshot is not null,
                    pause,
                    cachedWarningMessage: state.CachedWarningMessage,
                    localPaidRequestsLastMinute: state.PaidRequestAttemptUtc.Count,
                    paidRequestsPerMinuteLimit: paidRequestsPerMinuteLimit,
                    paidRequestsPerMinuteLimitSource: paidRequestsPerMinuteLimit.HasValue ? "model metadata" : null,
                    rateLimitNextRefreshUtc: paidRequestsPerMinuteLimit is > 0 && state.PaidRequestAttemptUtc.Count > 0
                        ? state.PaidRequestAttemptUtc[0].AddMinutes(1)
                        : null,
                    noBalanceReason: state.CreditsSnapshot is null
                        ? string.IsNullOrWhiteSpace(state.CachedWarningMessage)
                            ? OpenRouterUsageBlockReason.BalanceUnavailable
                            : OpenRouterUsageBlockReason.BalanceServiceUnavailable
                        : OpenRouterUsageBlockReason.None);
            }
        }

        // Each helper takes the state lock briefly on its own; no lock is held during the awaits
        // below.
        shouldRefreshCredits = ShouldRefreshCredits(forceRefresh, state);
        // A credits refresh always brings a forced quota refresh with it; otherwise quota is
        // refetched only when missing or older than the TTL.
        OpenRouterQuotaSnapshot? refreshedQuota = shouldRefreshCredits || ShouldRefreshQuota(forceRefresh, state)
            ? await _quotaService.GetSnapshotAsync(settings, forceRefresh: true, ct).ConfigureAwait(false)
            : state.LastQuotaSnapshot;

        // Makes one more, non-forced quota call if the chosen path produced no quota snapshot.
        refreshedQuota ??= await _quotaService.GetSnapshotAsync(settings, forceRefresh: false, ct)
            .ConfigureAwait(false);

        CreditsFetchResult? creditsFetch = null;
        if (shouldRefreshCredits)
        {
            creditsFetch = await TryFetchCreditsSnapshotAsync(settings, ct)
                .ConfigureAwait(false);
        }

        lock (state.Sync)
        {
            if (refreshedQuota is not null)
                state.LastQuotaSnapshot = refreshedQuota;

            // A successful fetch replaces the snapshot, resets the refresh counter and clears any
            // warning; a failed one keeps the older snapshot and only stores its warning.
            if (creditsFetch?.Snapshot is not null)
            {
                state.CreditsSnapshot = creditsFetch.Snapshot;
                state.PaidRequestsSinceRefresh = 0;
                state.CachedWarningMessage = null;
            }
            else if (!string.IsNullOrWhiteSpace(creditsFetch?.WarningMessage))
            {
                state.CachedWarningMessage = creditsFetch.WarningMessage;
            }

            // A pause whose time has passed is dropped here, after a refresh attempt, so the new
            // report is based on current data.
            if (state.Pause is not null && DateTime.UtcNow >= state.Pause.NextRefreshUtc)
                state.Pause = null;

            var now = DateTime.UtcNow;
            PrunePaidRequestAttemptsLocked(state, now);

            var paidRequestsPerMinuteLimit = ResolvePaidRequestsPerMinuteLimit(settings, modelId);
            var localPaidRequestsLastMinute = state.PaidRequestAttemptUtc.Count;
            // The rate reset time is reported only when a limit is known and at least one attempt
            // is in the window.
            var rateResetUtc = paidRequestsPerMinuteLimit is > 0 && localPaidRequestsLastMinute > 0
                ? (DateTime?)state.PaidRequestAttemptUtc[0].AddMinutes(1)
                : null;
            // Chooses the block reason used when no balance is known, which tells a failed balance
            // service apart from simply having no data.
            var noBalanceReason = state.CreditsSnapshot is null
                ? string.IsNullOrWhiteSpace(state.CachedWarningMessage)
                    ? OpenRouterUsageBlockReason.BalanceUnavailable
                    : OpenRouterUsageBlockReason.BalanceServiceUnavailable
                : OpenRouterUsageBlockReason.None;

            // isUsingCachedData is true only when a credits refresh was attempted, failed, and an
            // older snapshot is still in use.
            var usageInfo = BuildPaidUsageInfo(
                modelId,
                settings,
                state.LastQuotaSnapshot,
                state.CreditsSnapshot,
                isUsingCachedData: state.CreditsSnapshot is not null && creditsFetch?.Snapshot is null && shouldRefreshCredits,
                state.Pause,
                cachedWarningMessage: state.CachedWarningMessage,
                localPaidRequestsLastMinute: localPaidRequestsLastMinute,
                paidRequestsPerMinuteLimit: paidRequestsPerMinuteLimit,
                paidRequestsPerMinuteLimitSource: paidRequestsPerMinuteLimit.HasValue ? "model metadata" : null,
                rateLimitNextRefreshUtc: rateResetUtc,
                noBalanceReason: noBalanceReason);

            // Lifts a still-running pause early when the report built with it shows known balance
            // above the threshold and no block reason, then rebuilds the report without the pause
            // or warning. Because a pause's own reason takes precedence in the report, this
            // happens only when that reason is None.
            if (state.Pause is not null
                && usageInfo.HasBalanceInformation
                && !usageInfo.IsBalanceLow
                && usageInfo.BlockReason == OpenRouterUsageBlockReason.None)
            {
                state.Pause = null;
                state.CachedWarningMessage = null;
                usageInfo = BuildPaidUsageInfo(
                    modelId,
                    settings,
                    state.LastQuotaSnapshot,
                    state.CreditsSnapshot,
                    isUsingCachedData: usageInfo.IsUsingCachedData,
                    pause: null,
                    cachedWarningMessage: null,
                    localPaidRequestsLastMinute: localPaidRequestsLastMinute,
                    paidRequestsPerMinuteLimit: paidRequestsPerMinuteLimit,
                    paidRequestsPerMinuteLimitSource: paidRequestsPerMinuteLimit.HasValue ? "model metadata" : null,
                    rateLimitNextRefreshUtc: rateResetUtc,
                    noBalanceReason: noBalanceReason);
            }

            return usageInfo;
        }
    }

    /// <summary>
    /// Reports a free model by copying the quota snapshot; balance fields stay empty and the data
    /// counts as cached when no server snapshot was available.
    /// </summary>
    private static OpenRouterUsageInfo BuildFreeUsageInfo(
        string? modelId,
        OpenRouterAiSettings settings,
        OpenRouterQuotaSnapshot quotaSnapshot)
    {
        return new OpenRouterUsageInfo
        {
            IsConfigured = quotaSnapshot.IsConfigured,
            BaseUrl = quotaSnapshot.BaseUrl,
            ModelId = modelId,
            IsFreeModel = true,
            IsFreeTierAccount = quotaSnapshot.IsFreeTier,
            MinimumBalanceThreshold = settings.EffectiveMinimumOpenRouterBalance,
            LastRefreshUtc = quotaSnapshot.RetrievedAtUtc,
            CurrentBalance = null,
            TotalCredits = null,
            TotalUsage = null,
            HasBalanceInformation = false,
            IsBalanceLow = false,
            IsUsingCachedData = !quotaSnapshot.IsServerSnapshotAvailable,
            BlockReason = MapQuotaPauseReason(quotaSnapshot.PauseReason),
            NextRefreshUtc = quotaSnapshot.NextQuotaRefreshUtc,
            StatusMessage = quotaSnapshot.StatusMessage,
            CreditLimitRemaining = quotaSnapshot.CreditLimitRemaining,
            CreditUsageDaily = quotaSnapshot.CreditUsageDaily,
            CreditUsageWeekly = quotaSnapshot.CreditUsageWeekly,
            CreditUsageMonthly = quotaSnapshot.CreditUsageMonthly,
            EstimatedFreeRequestsPerMinuteLimit = quotaSnapshot.EstimatedFreeRequestsPerMinuteLimit,
            EstimatedFreeRequestsPerMinuteLimitSource = quotaSnapshot.EstimatedFreeRequestsPerMinuteLimitSource,
            ModelIdEvaluatedForMinuteLimit = quotaSnapshot.ModelIdEvaluatedForMinuteLimit,
            EstimatedFreeRequestsPerDayLimit = quotaSnapshot.EstimatedFreeRequestsPerDayLimit,
            LocalTrackedFreeRequestsLastMinute = quotaSnapshot.LocalTrackedFreeRequestsLastMinute,
            LocalTrackedFreeRequestsToday = quotaSnapshot.LocalTrackedFreeRequestsToday,
            EstimatedRemainingFreeRequestsThisMinute = quotaSnapshot.EstimatedRemainingFreeRequestsThisMinute,
            EstimatedRemainingFreeRequestsToday = quotaSnapshot.EstimatedRemainingFreeRequestsToday
        };
    }

    /// <summary>
    /// Builds a paid report. The block reason takes the first that applies: the pause's reason, the
    /// local rate limit, a low balance, then noBalanceReason when no balance is known.
    /// </summary>
    private static OpenRouterUsageInfo BuildPaidUsageInfo(
        string? modelId,
        OpenRouterAiSettings settings,
        OpenRouterQuotaSnapshot? quotaSnapshot,
        CreditsSnapshot? creditsSnapshot,
        bool isUsingCachedData,
        PaidPauseState? pause,
        string? cachedWarningMessage,
        int localPaidRequestsLastMinute,
        int? paidRequestsPerMinuteLimit,
        string? paidRequestsPerMinuteLimitSource,
        DateTime? rateLimitNextRefreshUtc,
        OpenRouterUsageBlockReason noBalanceReason)
    {
        var minimumBalance = settings.EffectiveMinimumOpenRouterBalance;
        var hasBalanceInformation = creditsSnapshot is not null;
        // Without a snapshot the balance is never low, so the missing-balance case is reported
        // through noBalanceReason instead.
        var isBalanceLow = hasBalanceInformation && creditsSnapshot!.CurrentBalance <= minimumBalance;
        // The limit is reached when the recorded count equals it: 5 attempts against a limit of 5
        // is already exceeded.
        var requestRateLimitExceeded = paidRequestsPerMinuteLimit.HasValue
                                       && paidRequestsPerMinuteLimit.Value > 0
                                       && localPaidRequestsLastMinute >= paidRequestsPerMinuteLimit.Value;
        var blockReason = pause?.Reason ??
                          (requestRateLimitExceeded
                              ? OpenRouterUsageBlockReason.RequestRateLimitExceeded
                              : hasBalanceInformation
                                  ? (isBalanceLow ? OpenRouterUsageBlockReason.LowBalance : OpenRouterUsageBlockReason.None)
                                  : noBalanceReason);

        // Message order: pause message, cached fetch warning, rate-limit text, missing balance,
        // low balance, healthy. A cached warning therefore hides the rate-limit text.
        var statusMessage = pause?.Message;
        if (string.IsNullOrWhiteSpace(statusMessage))
        {
            if (!string.IsNullOrWhiteSpace(cachedWarningMessage))
            {
                statusMessage = cachedWarningMessage;
            }
            else if (requestRateLimitExceeded)
            {
                statusMessage =
                    $"OpenRouter paid-model request rate guard is active. Local usage is {localPaidRequestsLastMinute}/{paidRequestsPerMinuteLimit} this minute.";
            }
            else if (!hasBalanceInformation)
            {
                statusMessage = "OpenRouter balance data is unavailable for the selected paid model.";
            }
            else if (isBalanceLow)
            {
                // Shows the balance with two decimals, for example "$0.05".
                statusMessage =
                    $"{LowBalanceMessage} Current balance: ${creditsSnapshot!.CurrentBalance:0.00}.";
            }
            else
            {
                statusMessage = "OpenRouter paid-model balance check is healthy.";
            }
        }

        // The fields named for free requests also carry the paid per-minute limit and counts; a
        // missing limit is reported as 0, and so is the remaining count.
        return new OpenRouterUsageInfo
        {
            IsConfigured = true,
            BaseUrl = settings.BaseUrl,
            ModelId = modelId,
            IsFreeModel = false,
            IsFreeTierAccount = quotaSnapshot?.IsFreeTier,
            CurrentBalance = creditsSnapshot?.CurrentBalance,
            TotalCredits = creditsSnapshot?.TotalCredits,
            TotalUsage = creditsSnapshot?.TotalUsage,
            MinimumBalanceThreshold = minimumBalance,
            HasBalanceInformation = hasBalanceInformation,
            LastRefreshUtc = creditsSnapshot?.RetrievedAtUtc ?? quotaSnapshot?.RetrievedAtUtc ?? DateTime.UtcNow,
            IsBalanceLow = isBalanceLow,
            IsUsingCachedData = isUsingCachedData,
            BlockReason = blockReason,
            NextRefreshUtc = pause?.NextRefreshUtc ??
                             (blockReason == OpenRouterUsageBlockReason.RequestRateLimitExceeded
                                 ? rateLimitNextRefreshUtc
                                 : null),
            StatusMessage = statusMessage,
            CreditLimitRemaining = quotaSnapshot?.CreditLimitRemaining,
            CreditUsageDaily = quotaSnapshot?.CreditUsageDaily,
            CreditUsageWeekly = quotaSnapshot?.CreditUsageWeekly,
            CreditUsageMonthly = quotaSnapshot?.CreditUsageMonthly,
            EstimatedFreeRequestsPerMinuteLimit = paidRequestsPerMinuteLimit ?? 0,
            EstimatedFreeRequestsPerMinuteLimitSource = paidRequestsPerMinuteLimitSource,
            ModelIdEvaluatedForMinuteLimit = modelId,
            EstimatedFreeRequestsPerDayLimit = quotaSnapshot?.EstimatedFreeRequestsPerDayLimit,
            LocalTrackedFreeRequestsLastMinute = localPaidRequestsLastMinute,
            LocalTrackedFreeRequestsToday = quotaSnapshot?.LocalTrackedFreeRequestsToday ?? 0,
            EstimatedRemainingFreeRequestsThisMinute = paidRequestsPerMinuteLimit is > 0
                ? Math.Max(0, paidRequestsPerMinuteLimit.Value - localPaidRequestsLastMinute)
                : 0,
            EstimatedRemainingFreeRequestsToday = quotaSnapshot?.EstimatedRemainingFreeRequestsToday
        };
    }

    /// <summary>
    /// Turns a quota pause into a usage block reason; any other quota reason means no block.
    /// </summary>
    private static OpenRouterUsageBlockReason MapQuotaPauseReason(OpenRouterQuotaPauseReason reason)
    {
        return reason switch
        {
            OpenRouterQuotaPauseReason.RateLimitExceeded => OpenRouterUsageBlockReason.RequestRateLimitExceeded,
            OpenRouterQuotaPauseReason.Exhausted => OpenRouterUsageBlockReason.Exhausted,
            _ => OpenRouterUsageBlockReason.None
        };
    }

    /// <summary>
    /// Credits are refetched when forced, when a pause has expired, when there is no snapshot, when
    /// the snapshot is older than the TTL, or after the configured number of approved requests.
    /// </summary>
    private static bool ShouldRefreshCredits(bool forceRefresh, UsageState state)
    {
        if (forceRefresh)
            return true;

        var now = DateTime.UtcNow;
        lock (state.Sync)
        {
            if (state.Pause is not null && now >= state.Pause.NextRefreshUtc)
                return true;

            if (state.CreditsSnapshot is null)
                return true;

            // With the 2-minute TTL, a snapshot taken at 12:00:00 is stale from just after
            // 12:02:00.
            if (now - state.CreditsSnapshot.RetrievedAtUtc > BalanceSnapshotTtl)
                return true;

            return state.PaidRequestsSinceRefresh >= MaxPaidRequestsBetweenRefresh;
        }
    }

    /// <summary>
    /// Quota is refetched when forced, when missing, or when older than the same 2-minute TTL.
    /// </summary>
    private static bool ShouldRefreshQuota(bool forceRefresh, UsageState state)
    {
        if (forceRefresh)
            return true;

        lock (state.Sync)
        {
            return state.LastQuotaSnapshot is null || DateTime.UtcNow - state.LastQuotaSnapshot.RetrievedAtUtc > BalanceSnapshotTtl;
        }
    }

    /// <summary>
    /// Every failure is returned as a warning instead of thrown, including an invalid URL, a bad
    /// response body, a timeout and cancellation by the caller.
    /// </summary>
    private async Task<CreditsFetchResult?> TryFetchCreditsSnapshotAsync(
        OpenRouterAiSettings settings,
        CancellationToken ct)
    {
        try
        {
            // An unparsable base URL is thrown so that the general catch below turns it into a
            // warning.
            if (!Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out var baseUri))
                throw new InvalidOperationException("The OpenRouter base URL is invalid.");

            var requestUri = BuildEndpointUri(baseUri, "credits");
            _logger.LogInformation(
                "Requesting OpenRouter credits snapshot. BaseUrl={BaseUrl} Endpoint={Endpoint}",
                settings.BaseUrl,
                requestUri);
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            // The key is trimmed because surrounding whitespace would change the bearer value.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey.Trim());
            request.Headers.TryAddWithoutValidation("X-OpenRouter-Title", "SytaRio");

            // Linking to ct keeps the caller's cancellation working while also adding a
            // per-request deadline.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The configured timeout is clamped to 5 to 300 seconds: a setting of 2 becomes 5, and
            // 600 becomes 300.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 5, 300)));

            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            // The body is read under the same deadline as the request itself.
            var json = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);

            // A non-success status yields only a warning; the caller keeps its older snapshot, if
            // it has one.
            if (!response.IsSuccessStatusCode)
            {
                return new CreditsFetchResult
                {
                    WarningMessage = BuildCreditsWarningMessage(response.StatusCode, json)
                };
            }

            // Malformed JSON throws from Parse and ends in the general catch below.
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("OpenRouter credits response did not contain a data object.");
            }

            // Both values are required; each may arrive as a JSON number or as a numeric string.
            var totalCredits = TryGetDecimal(data, "total_credits");
            var totalUsage = TryGetDecimal(data, "total_usage");
            if (!totalCredits.HasValue || !totalUsage.HasValue)
            {
                throw new InvalidOperationException(
                    "OpenRouter credits response did not contain total_credits/total_usage.");
            }

            var creditsSnapshot = new CreditsSnapshot
            {
                RetrievedAtUtc = DateTime.UtcNow,
                TotalCredits = totalCredits.Value,
                TotalUsage = totalUsage.Value
            };

            _logger.LogInformation(
                "OpenRouter credits snapshot received. BaseUrl={BaseUrl} TotalCredits={TotalCredits} TotalUsage={TotalUsage} CurrentBalance={CurrentBalance}",
                settings.BaseUrl,
                creditsSnapshot.TotalCredits,
                creditsSnapshot.TotalUsage,
                creditsSnapshot.CurrentBalance);

            return new CreditsFetchResult
            {
                Snapshot = creditsSnapshot
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the linked deadline fired while the caller's token was not
            // canceled, so this is a timeout.
            _logger.LogWarning("OpenRouter credits request timed out for {BaseUrl}.", settings.BaseUrl);
            return new CreditsFetchResult
            {
                WarningMessage = "OpenRouter balance request timed out. Using cached balance if available."
            };
        }
        catch (Exception ex)
        {
            // Catches every other error, including cancellation by the caller, because the filter
            // above excludes that case.
            _logger.LogWarning(ex, "Failed to fetch OpenRouter credits snapshot for {BaseUrl}.", settings.BaseUrl);
            return new CreditsFetchResult
            {
                WarningMessage = "OpenRouter balance could not be refreshed. Using cached balance if available."
            };
        }
    }

    /// <summary>
    /// A 401 or 403 gets its own wording saying that balance cannot be verified for this key; other
    /// statuses report the numeric code.
    /// </summary>
    private static string BuildCreditsWarningMessage(HttpStatusCode statusCode, string responseJson)
    {
        var isUnavailable = statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
        if (isUnavailable)
        {
            return
                "OpenRouter balance endpoint is unavailable for this API key. Paid processing is blocked until balance can be verified.";
        }

        return
            $"OpenRouter balance endpoint returned HTTP {(int)statusCode}. Using cached balance if available.";
    }

    /// <summary>
    /// Matches the status code first, then substrings of the lowercased message. Rate limits are
    /// checked first, so "429 insufficient credits" counts as a rate limit, while "Insufficient
    /// credits" alone counts as a low balance.
    /// </summary>
    private static OpenRouterUsageBlockReason? TryClassifyPaidBalanceFailure(int? httpStatusCode, string? errorMessage)
    {
        var normalized = Normalize(errorMessage);
        if (httpStatusCode == 429
            || normalized.Contains("rate limit", StringComparison.Ordinal)
            || normalized.Contains("too many requests", StringComparison.Ordinal)
            || normalized.Contains("429", StringComparison.Ordinal))
        {
            return OpenRouterUsageBlockReason.RequestRateLimitExceeded;
        }

        if (httpStatusCode == 402
            || normalized.Contains("balance", StringComparison.Ordinal)
            || normalized.Contains("credit", StringComparison.Ordinal)
            || normalized.Contains("payment required", StringComparison.Ordinal)
            || normalized.Contains("insufficient", StringComparison.Ordinal)
            || normalized.Contains("402", StringComparison.Ordinal))
        {
            return OpenRouterUsageBlockReason.LowBalance;
        }

        return null;
    }

    /// <summary>
    /// An explicit id is trimmed and used as given; otherwise the vision model, then the text
    /// model, then an empty string.
    /// </summary>
    private static string ResolveModelId(OpenRouterAiSettings settings, string? modelId)
    {
        var normalizedModelId = NormalizeOptionalText(modelId);
        if (!string.IsNullOrWhiteSpace(normalizedModelId))
            return normalizedModelId;

        return settings.ResolveVisionModelId() ?? settings.ResolveTextModelId() ?? string.Empty;
    }

    /// <summary>
    /// Configured means settings exist and both the API key and the base URL contain non-whitespace
    /// text.
    /// </summary>
    private static bool IsConfigured(OpenRouterAiSettings? settings)
    {
        return settings is not null
               && !string.IsNullOrWhiteSpace(settings.ApiKey)
               && !string.IsNullOrWhiteSpace(settings.BaseUrl);
    }

    private static string BuildCacheKey(OpenRouterAiSettings settings)
    {
        return $"{Normalize(settings.BaseUrl)}|{HashSecret(settings.ApiKey ?? string.Empty)}";
    }

    /// <summary>
    /// The lock makes creating a state atomic, so concurrent callers with the same key share one
    /// instance.
    /// </summary>
    private UsageState GetOrCreateState(string cacheKey)
    {
        lock (_statesLock)
        {
            if (_states.TryGetValue(cacheKey, out var state))
                return state;

            state = new UsageState();
            _states[cacheKey] = state;
            return state;
        }
    }

    /// <summary>
    /// retryAfter is the time left until NextRefreshUtc, which can be negative if that moment has
    /// passed, or zero when no time is known.
    /// </summary>
    private static OpenRouterUsageUnavailableException CreateUsageUnavailableException(OpenRouterUsageInfo usageInfo)
    {
        var retryAfter = usageInfo.NextRefreshUtc.HasValue
            ? usageInfo.NextRefreshUtc.Value - DateTime.UtcNow
            : TimeSpan.Zero;
        return new OpenRouterUsageUnavailableException(
            usageInfo.StatusMessage ?? LowBalanceMessage,
            usageInfo.BlockReason,
            retryAfter,
            usageInfo);
    }

    /// <summary>
    /// Caller must hold state.Sync. Stores a pause, clears the cached warning and returns the
    /// report for it. The override lets the rate gate pass the exact reset time it computed.
    /// </summary>
    private static OpenRouterUsageInfo ApplyPaidPauseLocked(
        UsageState state,
        string? modelId,
        OpenRouterAiSettings settings,
        OpenRouterQuotaSnapshot? quotaSnapshot,
        CreditsSnapshot? creditsSnapshot,
        OpenRouterUsageBlockReason reason,
        string? sourceErrorMessage,
        DateTime? nextRefreshUtcOverride = null)
    {
        var now = DateTime.UtcNow;
        PrunePaidRequestAttemptsLocked(state, now);
        var paidRequestsPerMinuteLimit = ResolvePaidRequestsPerMinuteLimit(settings, modelId);
        var localPaidRequestsLastMinute = state.PaidRequestAttemptUtc.Count;
        // A rate-limit pause ends when the oldest attempt leaves the window, or one minute from
        // now if there are no attempts; every other reason pauses for 10 minutes.
        var nextRefreshUtc = nextRefreshUtcOverride ?? (reason == OpenRouterUsageBlockReason.RequestRateLimitExceeded
            ? localPaidRequestsLastMinute > 0
                ? state.PaidRequestAttemptUtc[0].AddMinutes(1)
                : now.Add(PaidRateLimitRetryInterval)
            : now.Add(PaidBalanceRetryInterval));
        var message = BuildPaidPauseMessage(reason, settings, creditsSnapshot, nextRefreshUtc, sourceErrorMessage);
        state.Pause = new PaidPauseState
        {
            Reason = reason,
            NextRefreshUtc = nextRefreshUtc,
            Message = message
        };
        // Cleared so that the pause message, not an old fetch warning, is the one reported.
        state.CachedWarningMessage = null;
        return BuildPaidUsageInfo(
            modelId,
            settings,
            quotaSnapshot,
            creditsSnapshot,
            isUsingCachedData: creditsSnapshot is not null,
            pause: state.Pause,
            cachedWarningMessage: null,
            localPaidRequestsLastMinute: localPaidRequestsLastMinute,
            paidRequestsPerMinuteLimit: paidRequestsPerMinuteLimit,
            paidRequestsPerMinuteLimitSource: paidRequestsPerMinuteLimit.HasValue ? "model metadata" : null,
            rateLimitNextRefreshUtc: reason == OpenRouterUsageBlockReason.RequestRateLimitExceeded ? nextRefreshUtc : null,
            noBalanceReason: creditsSnapshot is null
                ? OpenRouterUsageBlockReason.BalanceUnavailable
                : OpenRouterUsageBlockReason.None);
    }

    /// <summary>
    /// Builds the pause text from a base line for the reason, the balance and threshold when known,
    /// the refusal text, and the next check time in server local time.
    /// </summary>
    private static string BuildPaidPauseMessage(
        OpenRouterUsageBlockReason reason,
        OpenRouterAiSettings settings,
        CreditsSnapshot? creditsSnapshot,
        DateTime nextRefreshUtc,
        string? sourceErrorMessage)
    {
        var message = reason switch
        {
            OpenRouterUsageBlockReason.LowBalance
                => LowBalanceMessage,
            OpenRouterUsageBlockReason.RequestRateLimitExceeded
                => "OpenRouter paid-model request rate limit is currently exhausted.",
            OpenRouterUsageBlockReason.BalanceServiceUnavailable
            or OpenRouterUsageBlockReason.BalanceUnavailable
                => "OpenRouter paid-model processing is blocked because balance could not be verified.",
            _ => LowBalanceMessage
        };

        if (creditsSnapshot is not null)
        {
            message +=
                $" Current balance: ${creditsSnapshot.CurrentBalance:0.00}; threshold: ${settings.EffectiveMinimumOpenRouterBalance:0.00}.";
        }

        if (!string.IsNullOrWhiteSpace(sourceErrorMessage))
            message += " Last refusal: " + sourceErrorMessage.Trim();

        // The "1 minute" or "10 minutes" wording depends only on the reason, while the clock time
        // shown comes from nextRefreshUtc.
        message += reason == OpenRouterUsageBlockReason.RequestRateLimitExceeded
            ? $" Will re-check request limits in 1 minute. Next check at {nextRefreshUtc.ToLocalTime():HH:mm:ss}."
            : $" Will re-check balance in 10 minutes. Next check at {nextRefreshUtc.ToLocalTime():HH:mm:ss}.";

        return message;
    }

    /// <summary>
    /// The per-minute limit comes only from cached model metadata; zero, negative or missing values
    /// give null, which turns the rate gate off.
    /// </summary>
    private static int? ResolvePaidRequestsPerMinuteLimit(OpenRouterAiSettings settings, string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
            return null;

        var cached = settings.CachedModels.FirstOrDefault(model =>
            string.Equals(model.ModelId, modelId, StringComparison.OrdinalIgnoreCase));
        return cached?.RequestsPerMinuteLimit is > 0 ? cached.RequestsPerMinuteLimit : null;
    }

    /// <summary>
    /// Relies on ascending order so it can stop at the first entry still inside the window; an
    /// attempt exactly one minute old is removed.
    /// </summary>
    private static void PrunePaidRequestAttemptsLocked(UsageState state, DateTime utcNow)
    {
        if (state.PaidRequestAttemptUtc.Count == 0)
            return;

        var cutoffUtc = utcNow - TimeSpan.FromMinutes(1);
        while (state.PaidRequestAttemptUtc.Count > 0 && state.PaidRequestAttemptUtc[0] <= cutoffUtc)
            state.PaidRequestAttemptUtc.RemoveAt(0);
    }

    /// <summary>
    /// Trims slashes on both sides so that joining never doubles or drops the separator.
    /// </summary>
    private static Uri BuildEndpointUri(Uri baseUri, string resourcePath)
    {
        var normalizedBase = baseUri.AbsoluteUri.TrimEnd('/');
        var normalizedPath = resourcePath.TrimStart('/');
        return new Uri(normalizedBase + "/" + normalizedPath, UriKind.Absolute);
    }

    /// <summary>
    /// Returns null for a missing property, a non-numeric string or any other JSON kind; strings
    /// are parsed with the invariant culture, so "12.5" is read the same on every machine.
    /// </summary>
    private static decimal? TryGetDecimal(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDecimal(out var number) => number,
            JsonValueKind.String when decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Whitespace-only or null text becomes empty; anything else is trimmed and lowercased for
    /// comparisons that ignore case.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Trimmed text, or null when nothing but whitespace remains.
    /// </summary>
    private static string? NormalizeOptionalText(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Hex-encoded SHA-256 of the UTF-8 bytes; used only to build the cache key.
    /// </summary>
    private static string HashSecret(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}

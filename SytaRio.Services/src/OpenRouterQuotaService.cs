/*
 * Keeps a local estimate of OpenRouter free-model usage for each base URL and API key, and decides
 * when free-model requests must pause. Each credential maps to one in-memory QuotaState holding
 * several things: a trailing one-minute list of request times, a daily count persisted through the
 * library settings store, the last server snapshot, and an optional pause. Public calls first load
 * the stored daily count. Under the state's lock they then roll the day, prune the minute window
 * and merge server data with local counts. Callers track each attempt before sending, which throws
 * while exhausted, and report refusals so a timed pause is set.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class OpenRouterQuotaService : IOpenRouterQuotaService
{
    /// <summary>
    /// Prefix for the settings-store key. The rest of that key is a SHA-256 hash of the cache key,
    /// so neither the URL nor the API key appears in the stored key name.
    /// </summary>
    private const string UsageSettingPrefix = "openrouter_free_quota_usage_v1:";
    /// <summary>
    /// GetSnapshotAsync refetches server snapshots older than this. Tracking a free-model attempt
    /// refetches only when an existing pause has reached its retry time.
    /// </summary>
    private static readonly TimeSpan SnapshotTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Delay before a minute pause is re-checked. BuildPauseMessage hard-codes the matching "1
    /// minute" text, so change both together.
    /// </summary>
    private static readonly TimeSpan MinuteQuotaRetryInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Delay before a daily pause is re-checked. BuildPauseMessage hard-codes the matching "10
    /// minutes" text.
    /// </summary>
    private static readonly TimeSpan DailyQuotaRetryInterval = TimeSpan.FromMinutes(10);

    private readonly ILibraryService _libraryService;
    private readonly ILogger<OpenRouterQuotaService> _logger;
    /// <summary>
    /// The client-wide timeout is off because each fetch gets its own linked token, cancelled after
    /// the clamped settings timeout.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// One QuotaState per cache key for the life of this service instance. Entries are only added,
    /// so every later call with the same credentials shares the same counters and pause.
    /// </summary>
    private readonly Dictionary<string, QuotaState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards only the dictionary lookup and insert. Each state's own fields are guarded by that
    /// state's Sync object.
    /// </summary>
    private readonly object _statesLock = new();

    public OpenRouterQuotaService(
        ILibraryService libraryService,
        ILogger<OpenRouterQuotaService> logger)
    {
        _libraryService = libraryService;
        _logger = logger;
    }

    /// <summary>
    /// Returns the merged quota view. It refetches the server snapshot when forced, when none
    /// exists yet, or when it is older than SnapshotTtl. The model used for the minute limit comes
    /// from ResolveSnapshotModelId, not from the caller.
    /// </summary>
    public async Task<OpenRouterQuotaSnapshot> GetSnapshotAsync(
        OpenRouterAiSettings settings,
        bool forceRefresh = false,
        CancellationToken ct = default)
    {
        // Settings may be null here, hence the null-conditional base URL. No state is created for
        // unconfigured settings.
        if (!IsConfigured(settings))
        {
            return new OpenRouterQuotaSnapshot
            {
                IsConfigured = false,
                BaseUrl = settings?.BaseUrl ?? "https://openrouter.ai/api/v1",
                StatusMessage = "OpenRouter API key is not configured.",
            };
        }

        var cacheKey = BuildCacheKey(settings);
        var state = GetOrCreateState(cacheKey);

        // Loading the stored daily count before the first reset means a restart keeps today's
        // count instead of starting from zero.
        await EnsureUsageLoadedAsync(cacheKey, state, ct).ConfigureAwait(false);
        lock (state.Sync)
        {
            // Reset and prune on reads too, so the view reflects a UTC day rollover or aged-out
            // minute entries even when nothing has been tracked since.
            ResetDailyUsageIfNeeded(state);
            PruneMinuteWindow(state);
        }

        // Example: a snapshot retrieved 31 seconds ago is past the 30-second TTL and is refetched.
        // At 29 seconds the cached one is reused.
        var shouldRefresh = forceRefresh
                            || state.ServerSnapshot == null
                            || DateTime.UtcNow - state.ServerSnapshot.RetrievedAtUtc > SnapshotTtl;
        _logger.LogDebug(
            "OpenRouter quota snapshot requested. BaseUrl={BaseUrl} ForceRefresh={ForceRefresh} ShouldRefresh={ShouldRefresh} HasServerSnapshot={HasServerSnapshot}",
            settings.BaseUrl,
            forceRefresh,
            shouldRefresh,
            state.ServerSnapshot != null);

        if (shouldRefresh)
        {
            // The fetch runs outside the lock. Its failures are logged and turned into a fallback
            // snapshot, and that fallback then replaces the stored server snapshot.
            var refreshed = await FetchServerSnapshotAsync(settings, state, ct).ConfigureAwait(false);
            lock (state.Sync)
            {
                state.ServerSnapshot = refreshed;
            }
        }

        lock (state.Sync)
        {
            // Built under the lock because BuildSnapshot reads the minute list, daily count and
            // pause, all of which tracking and refusal calls change.
            return BuildSnapshot(settings, ResolveSnapshotModelId(settings), state.ServerSnapshot, state);
        }
    }

    /// <summary>
    /// Counts one free-model request, or throws OpenRouterQuotaUnavailableException if a pause
    /// still holds or local estimates show the minute or daily budget used up. Requests for
    /// non-free models, and calls with unconfigured settings, are not counted and just receive a
    /// normal snapshot.
    /// </summary>
    public async Task<OpenRouterQuotaSnapshot> TrackRequestAttemptAsync(
        OpenRouterAiSettings settings,
        string modelId,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings) || !IsFreeModel(modelId))
        {
            return await GetSnapshotAsync(settings, forceRefresh: false, ct).ConfigureAwait(false);
        }

        var cacheKey = BuildCacheKey(settings);
        var state = GetOrCreateState(cacheKey);
        await EnsureUsageLoadedAsync(cacheKey, state, ct).ConfigureAwait(false);

        // A non-null result means a pause is still in effect: either its retry time has not come,
        // or the re-check still found the quota exhausted. The request is refused without being
        // counted.
        var waitedOutSnapshot = await TryWaitOutQuotaPauseAsync(settings, modelId, state, ct).ConfigureAwait(false);
        if (waitedOutSnapshot != null)
        {
            throw CreateQuotaUnavailableException(waitedOutSnapshot);
        }

        OpenRouterQuotaSnapshot snapshot;

        lock (state.Sync)
        {
            ResetDailyUsageIfNeeded(state);
            PruneMinuteWindow(state);

            snapshot = BuildSnapshot(settings, modelId, state.ServerSnapshot, state);
            // Example: with limit 20 and 20 timestamps in the trailing minute, remaining is 0 and
            // a one-minute pause is set. Because the minute check runs before the daily one here,
            // exhausting both gives the one-minute pause. The next attempt after that minute then
            // reaches ResolveExceededQuotaReason, which reports the daily reason.
            if (snapshot.EstimatedRemainingFreeRequestsThisMinute <= 0)
            {
                snapshot = ApplyQuotaPause(
                    settings,
                    modelId,
                    state,
                    OpenRouterQuotaPauseReason.MinuteQuotaExceeded,
                    snapshot);
                throw CreateQuotaUnavailableException(snapshot);
            }

            // Only active once a server snapshot has reported is_free_tier. Without it the daily
            // limit is unknown and this check is skipped.
            if (snapshot.EstimatedRemainingFreeRequestsToday.HasValue && snapshot.EstimatedRemainingFreeRequestsToday.Value <= 0)
            {
                snapshot = ApplyQuotaPause(
                    settings,
                    modelId,
                    state,
                    OpenRouterQuotaPauseReason.DailyQuotaExceeded,
                    snapshot);
                throw CreateQuotaUnavailableException(snapshot);
            }

            // The attempt is counted now, whatever the outcome of the request itself, so a request
            // that later fails still uses budget.
            state.TrackedFreeRequestsUtc.Add(DateTime.UtcNow);
            // ResetDailyUsageIfNeeded just ran, so this date is today's unless midnight UTC passed
            // in between.
            state.Usage.UtcDate = DateOnly.FromDateTime(DateTime.UtcNow);
            state.Usage.FreeRequestCount++;
            state.Usage.LastUpdatedUtc = DateTime.UtcNow;
            // Passing both checks clears any pause, since both budgets were just shown to have
            // room.
            state.Pause = null;

            snapshot = BuildSnapshot(settings, modelId, state.ServerSnapshot, state);
        }

        // Persisted outside the lock. Only the daily count is stored; the minute list lives in
        // memory and starts empty after a restart.
        await PersistUsageAsync(cacheKey, state.Usage, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Tracked OpenRouter free-model request. BaseUrl={BaseUrl} Model={ModelId} LastMinute={LastMinuteCount}/{MinuteLimit} Today={TodayCount}{DailyLimitSuffix} MinuteLimitSource={MinuteLimitSource}",
            settings.BaseUrl,
            modelId ?? string.Empty,
            snapshot.LocalTrackedFreeRequestsLastMinute,
            snapshot.EstimatedFreeRequestsPerMinuteLimit,
            snapshot.LocalTrackedFreeRequestsToday,
            snapshot.EstimatedFreeRequestsPerDayLimit.HasValue ? $"/{snapshot.EstimatedFreeRequestsPerDayLimit.Value}" : string.Empty,
            snapshot.EstimatedFreeRequestsPerMinuteLimitSource ?? "fallback");

        return snapshot;
    }

    /// <summary>
    /// Records a refusal the caller saw and sets a pause when the status code or message looks
    /// quota-related. Returns null and leaves state unchanged for non-free models, unconfigured
    /// settings, or unclassified errors. A refusal does not add to the local counts.
    /// </summary>
    public async Task<OpenRouterQuotaSnapshot?> RegisterQuotaFailureAsync(
        OpenRouterAiSettings settings,
        string modelId,
        int? httpStatusCode,
        string? errorMessage,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings) || !IsFreeModel(modelId))
        {
            return null;
        }

        var pauseReason = TryClassifyQuotaFailure(httpStatusCode, errorMessage);
        if (!pauseReason.HasValue)
        {
            return null;
        }

        var cacheKey = BuildCacheKey(settings);
        var state = GetOrCreateState(cacheKey);
        await EnsureUsageLoadedAsync(cacheKey, state, ct).ConfigureAwait(false);

        OpenRouterQuotaSnapshot snapshot;
        lock (state.Sync)
        {
            ResetDailyUsageIfNeeded(state);
            PruneMinuteWindow(state);

            var currentSnapshot = BuildSnapshot(settings, modelId, state.ServerSnapshot, state);
            // The new pause replaces any existing one and restarts its retry clock from now. The
            // refusal text is appended to the pause message.
            snapshot = ApplyQuotaPause(settings, modelId, state, pauseReason.Value, currentSnapshot, errorMessage);
        }

        _logger.LogWarning(
            "Registered OpenRouter quota refusal. BaseUrl={BaseUrl} Model={ModelId} Reason={Reason} HttpStatusCode={HttpStatusCode} RetryAfter={RetryAfter} Error={Error}",
            settings.BaseUrl,
            modelId ?? string.Empty,
            snapshot.PauseReason,
            httpStatusCode,
            snapshot.NextQuotaRefreshUtc.HasValue ? snapshot.NextQuotaRefreshUtc.Value - DateTime.UtcNow : TimeSpan.Zero,
            errorMessage ?? string.Empty);

        return snapshot;
    }

    /// <summary>
    /// Reads the key endpoint under the base URL and maps its data object into a server snapshot.
    /// Every failure is logged and replaced by the previous server values stamped with the current
    /// time, so this method returns instead of throwing. That covers an invalid URL, a non-success
    /// status, a missing data object, a timeout, and caller cancellation.
    /// </summary>
    private async Task<OpenRouterQuotaSnapshot> FetchServerSnapshotAsync(
        OpenRouterAiSettings settings,
        QuotaState state,
        CancellationToken ct)
    {
        try
        {
            if (!Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out var baseUri))
            {
                throw new InvalidOperationException("The OpenRouter base URL is invalid.");
            }

            // The base's trailing slash is trimmed before joining, so bases ending in "v1" and
            // "v1/" both yield "v1/key".
            var endpoint = BuildEndpointUri(baseUri, "key");
            _logger.LogInformation(
                "Requesting OpenRouter quota snapshot. BaseUrl={BaseUrl} Endpoint={Endpoint}",
                settings.BaseUrl,
                endpoint);

            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            // Trimmed here because IsConfigured only rejects blank keys. The cache-key hash uses
            // the untrimmed value.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey.Trim());
            request.Headers.TryAddWithoutValidation("X-OpenRouter-Title", "SytaRio");

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Example: a configured 0 becomes 5 seconds and 600 becomes 300. The linked source
            // lets either the caller or this timeout cancel the send and the read.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 5, 300)));

            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            // The body is read before the status check. A non-success status throws here and lands
            // in the general catch below.
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("OpenRouter quota response did not contain a data object.");
            }

            // Fields that are missing or cannot be parsed become null instead of failing the whole
            // snapshot. IsFreeTier in particular decides the daily limit estimate.
            var refreshed = new OpenRouterQuotaSnapshot
            {
                IsConfigured = true,
                IsServerSnapshotAvailable = true,
                BaseUrl = settings.BaseUrl,
                RetrievedAtUtc = DateTime.UtcNow,
                IsFreeTier = TryGetBoolean(data, "is_free_tier"),
                CreditLimit = TryGetDecimal(data, "limit"),
                CreditLimitRemaining = TryGetDecimal(data, "limit_remaining"),
                CreditUsageDaily = TryGetDecimal(data, "usage_daily"),
                CreditUsageWeekly = TryGetDecimal(data, "usage_weekly"),
                CreditUsageMonthly = TryGetDecimal(data, "usage_monthly"),
                StatusMessage = "OpenRouter quota snapshot loaded.",
            };
            _logger.LogInformation(
                "OpenRouter quota snapshot received. BaseUrl={BaseUrl} IsFreeTier={IsFreeTier} LimitRemaining={LimitRemaining} UsageDaily={UsageDaily}",
                settings.BaseUrl,
                refreshed.IsFreeTier,
                refreshed.CreditLimitRemaining,
                refreshed.CreditUsageDaily);
            return refreshed;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("OpenRouter quota request timed out for {BaseUrl}.", settings.BaseUrl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch OpenRouter quota snapshot for {BaseUrl}.", settings.BaseUrl);
        }

        // The fallback keeps the prior credit figures but sets RetrievedAtUtc to now.
        // GetSnapshotAsync therefore treats it as fresh and waits a full TTL before fetching
        // again.
        lock (state.Sync)
        {
            return new OpenRouterQuotaSnapshot
            {
                IsConfigured = true,
                IsServerSnapshotAvailable = state.ServerSnapshot?.IsServerSnapshotAvailable ?? false,
                BaseUrl = settings.BaseUrl,
                RetrievedAtUtc = DateTime.UtcNow,
                IsFreeTier = state.ServerSnapshot?.IsFreeTier,
                CreditLimit = state.ServerSnapshot?.CreditLimit,
                CreditLimitRemaining = state.ServerSnapshot?.CreditLimitRemaining,
                CreditUsageDaily = state.ServerSnapshot?.CreditUsageDaily,
                CreditUsageWeekly = state.ServerSnapshot?.CreditUsageWeekly,
                CreditUsageMonthly = state.ServerSnapshot?.CreditUsageMonthly,
                StatusMessage = "OpenRouter quota snapshot could not be refreshed. Showing cached/local estimate.",
            };
        }
    }

    /// <summary>
    /// Combines local counts, the minute limit for modelId and the daily limit implied by the
    /// server snapshot. The caller must hold state.Sync and should prune and reset first, because
    /// the minute count is the raw list length. Example: limit 20 with 23 tracked gives 0
    /// remaining, not -3. A free tier with 12 counted today gives 38 left today.
    /// </summary>
    private static OpenRouterQuotaSnapshot BuildSnapshot(
        OpenRouterAiSettings settings,
        string? modelId,
        OpenRouterQuotaSnapshot? serverSnapshot,
        QuotaState state)
    {
        var localTrackedLastMinute = state.TrackedFreeRequestsUtc.Count;
        var localTrackedToday = state.Usage.FreeRequestCount;
        var minuteLimitResult = ResolveMinuteLimit(settings, modelId);
        var estimatedMinuteLimit = minuteLimitResult.MinuteLimit;
        var estimatedDailyLimit = ResolveEstimatedDailyLimit(serverSnapshot);
        var estimatedRemaining = estimatedMinuteLimit - localTrackedLastMinute;
        var estimatedRemainingToday = estimatedDailyLimit.HasValue
            ? Math.Max(0, estimatedDailyLimit.Value - localTrackedToday)
            : (int?)null;
        // An active pause overrides the server status message and supplies the next check time.
        var pauseState = state.Pause;

        return new OpenRouterQuotaSnapshot
        {
            IsConfigured = true,
            IsServerSnapshotAvailable = serverSnapshot?.IsServerSnapshotAvailable ?? false,
            BaseUrl = settings.BaseUrl,
            RetrievedAtUtc = serverSnapshot?.RetrievedAtUtc ?? DateTime.UtcNow,
            IsFreeTier = serverSnapshot?.IsFreeTier,
            CreditLimit = serverSnapshot?.CreditLimit,
            CreditLimitRemaining = serverSnapshot?.CreditLimitRemaining,
            CreditUsageDaily = serverSnapshot?.CreditUsageDaily,
            CreditUsageWeekly = serverSnapshot?.CreditUsageWeekly,
            CreditUsageMonthly = serverSnapshot?.CreditUsageMonthly,
            EstimatedFreeRequestsPerMinuteLimit = estimatedMinuteLimit,
            EstimatedFreeRequestsPerMinuteLimitSource = minuteLimitResult.Source,
            ModelIdEvaluatedForMinuteLimit = minuteLimitResult.ModelId,
            EstimatedFreeRequestsPerDayLimit = estimatedDailyLimit,
            LocalTrackedFreeRequestsLastMinute = localTrackedLastMinute,
            LocalTrackedFreeRequestsToday = localTrackedToday,
            EstimatedRemainingFreeRequestsThisMinute = Math.Max(0, estimatedRemaining),
            EstimatedRemainingFreeRequestsToday = estimatedRemainingToday,
            IsAttributionPausedByQuota = pauseState != null,
            PauseReason = pauseState?.Reason ?? OpenRouterQuotaPauseReason.None,
            NextQuotaRefreshUtc = pauseState?.NextRefreshUtc,
            StatusMessage = pauseState?.Message ?? serverSnapshot?.StatusMessage,
        };
    }

    /// <summary>
    /// Decides whether an existing pause still blocks tracking. Returns null when there is no
    /// pause, or when local counts or a fresh server check after NextRefreshUtc show room; in those
    /// cases the pause is cleared. Otherwise it returns a paused snapshot, and the pause is renewed
    /// when the re-check still finds the quota exhausted.
    /// </summary>
    private async Task<OpenRouterQuotaSnapshot?> TryWaitOutQuotaPauseAsync(
        OpenRouterAiSettings settings,
        string modelId,
        QuotaState state,
        CancellationToken ct)
    {
        OpenRouterQuotaPauseState? pauseStateToProbe;
        OpenRouterQuotaSnapshot? pausedSnapshot = null;

        lock (state.Sync)
        {
            ResetDailyUsageIfNeeded(state);
            PruneMinuteWindow(state);

            pauseStateToProbe = state.Pause;
            if (pauseStateToProbe != null)
            {
                var localSnapshot = BuildSnapshot(settings, modelId, state.ServerSnapshot, state);
                // Local counts alone can lift a pause before NextRefreshUtc. Example: a pause set
                // by a refusal while only 5 of 20 minute slots were counted is dropped on the next
                // attempt.
                var stillExceeded = ResolveExceededQuotaReason(localSnapshot);
                if (!stillExceeded.HasValue)
                {
                    state.Pause = null;
                    pauseStateToProbe = null;
                }
                else
                {
                    pausedSnapshot = localSnapshot;
                }
            }
        }

        if (pauseStateToProbe == null)
        {
            return null;
        }

        // Before the retry time, the stored pause and its message are returned without contacting
        // the server.
        if (DateTime.UtcNow < pauseStateToProbe.NextRefreshUtc)
        {
            return pausedSnapshot;
        }

        // Refetching first means a changed is_free_tier flag can change the daily limit before the
        // budgets are re-evaluated.
        var refreshed = await FetchServerSnapshotAsync(settings, state, ct).ConfigureAwait(false);
        lock (state.Sync)
        {
            state.ServerSnapshot = refreshed;
            ResetDailyUsageIfNeeded(state);
            PruneMinuteWindow(state);

            var snapshot = BuildSnapshot(settings, modelId, state.ServerSnapshot, state);
            var stillExceeded = ResolveExceededQuotaReason(snapshot);
            if (!stillExceeded.HasValue)
            {
                state.Pause = null;
                return null;
            }

            // Still exhausted, so a new pause starts from now and moves the next check out by
            // another retry interval.
            return ApplyQuotaPause(settings, modelId, state, stillExceeded.Value, snapshot);
        }
    }

    /// <summary>
    /// Daily is checked first, so a day exhausted together with a full minute gets the longer
    /// ten-minute retry.
    /// </summary>
    private static OpenRouterQuotaPauseReason? ResolveExceededQuotaReason(OpenRouterQuotaSnapshot snapshot)
    {
        if (snapshot.EstimatedRemainingFreeRequestsToday.HasValue &&
            snapshot.EstimatedRemainingFreeRequestsToday.Value <= 0)
        {
            return OpenRouterQuotaPauseReason.DailyQuotaExceeded;
        }

        if (snapshot.EstimatedRemainingFreeRequestsThisMinute <= 0)
        {
            return OpenRouterQuotaPauseReason.MinuteQuotaExceeded;
        }

        return null;
    }

    /// <summary>
    /// Classifies a refusal from its status code or from lower-cased substrings of its message. A
    /// quota-like failure counts as daily when the text mentions a day or the listed request
    /// counts, and as per-minute otherwise. Example: 429 with "Daily limit reached" is daily, 429
    /// with an empty message is per-minute, and 500 with "Internal error" gives null.
    /// </summary>
    private static OpenRouterQuotaPauseReason? TryClassifyQuotaFailure(
        int? httpStatusCode,
        string? errorMessage)
    {
        var normalized = NormalizeForClassification(errorMessage);
        var looksLikeQuotaFailure = httpStatusCode == 429
                                    || normalized.Contains("quota", StringComparison.Ordinal)
                                    || normalized.Contains("rate limit", StringComparison.Ordinal)
                                    || normalized.Contains("too many requests", StringComparison.Ordinal)
                                    || normalized.Contains("requests per minute", StringComparison.Ordinal)
                                    || normalized.Contains("429", StringComparison.Ordinal);

        if (!looksLikeQuotaFailure)
        {
            return null;
        }

        // The "50 requests" and "1000 requests" phrases match the daily limits that
        // ResolveEstimatedDailyLimit uses.
        if (normalized.Contains("daily", StringComparison.Ordinal)
            || normalized.Contains("per day", StringComparison.Ordinal)
            || normalized.Contains("today", StringComparison.Ordinal)
            || normalized.Contains("50 requests", StringComparison.Ordinal)
            || normalized.Contains("1000 requests", StringComparison.Ordinal))
        {
            return OpenRouterQuotaPauseReason.DailyQuotaExceeded;
        }

        return OpenRouterQuotaPauseReason.MinuteQuotaExceeded;
    }

    /// <summary>
    /// A null or blank message becomes an empty string, so the Contains checks find nothing and
    /// only the status code can classify it.
    /// </summary>
    private static string NormalizeForClassification(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Replaces the state's pause with one expiring after the reason's retry interval, and returns
    /// a snapshot showing it. The caller must hold state.Sync. The message uses currentSnapshot's
    /// minute limit, taken before the pause was set.
    /// </summary>
    private static OpenRouterQuotaSnapshot ApplyQuotaPause(
        OpenRouterAiSettings settings,
        string modelId,
        QuotaState state,
        OpenRouterQuotaPauseReason reason,
        OpenRouterQuotaSnapshot currentSnapshot,
        string? sourceErrorMessage = null)
    {
        var detectedAtUtc = DateTime.UtcNow;
        var retryInterval = reason == OpenRouterQuotaPauseReason.DailyQuotaExceeded
            ? DailyQuotaRetryInterval
            : MinuteQuotaRetryInterval;
        var nextRefreshUtc = detectedAtUtc.Add(retryInterval);
        var pauseMessage = BuildPauseMessage(currentSnapshot, reason, nextRefreshUtc, sourceErrorMessage);

        state.Pause = new OpenRouterQuotaPauseState
        {
            Reason = reason,
            NextRefreshUtc = nextRefreshUtc,
            Message = pauseMessage,
        };

        return BuildSnapshot(settings, modelId, state.ServerSnapshot, state);
    }

    /// <summary>
    /// Example: a minute pause with limit 20 and refusal "Too many requests" reads "...minute quota
    /// is exhausted (20 requests/minute). Last refusal: Too many requests Will re-check quota in 1
    /// minute. Next check at HH:mm:ss."
    /// </summary>
    private static string BuildPauseMessage(
        OpenRouterQuotaSnapshot snapshot,
        OpenRouterQuotaPauseReason reason,
        DateTime nextRefreshUtc,
        string? sourceErrorMessage)
    {
        var reasonText = reason == OpenRouterQuotaPauseReason.DailyQuotaExceeded
            ? "OpenRouter free-model daily quota is exhausted."
            : $"OpenRouter free-model minute quota is exhausted ({snapshot.EstimatedFreeRequestsPerMinuteLimit} requests/minute).";

        if (!string.IsNullOrWhiteSpace(sourceErrorMessage))
        {
            reasonText += $" Last refusal: {sourceErrorMessage.Trim()}";
        }

        var retryIntervalText = reason == OpenRouterQuotaPauseReason.DailyQuotaExceeded
            ? "Will re-check quota in 10 minutes."
            : "Will re-check quota in 1 minute.";

        // Shown in the machine's local time zone, while every stored time stays in UTC.
        var localRefreshTime = nextRefreshUtc.ToLocalTime().ToString("HH:mm:ss");
        return $"{reasonText} {retryIntervalText} Next check at {localRefreshTime}.";
    }

    private static OpenRouterQuotaUnavailableException CreateQuotaUnavailableException(
        OpenRouterQuotaSnapshot snapshot)
    {
        // A snapshot without a pause time gives a zero retry-after.
        var retryAfter = snapshot.NextQuotaRefreshUtc.HasValue
            ? snapshot.NextQuotaRefreshUtc.Value - DateTime.UtcNow
            : TimeSpan.Zero;

        return new OpenRouterQuotaUnavailableException(
            snapshot.StatusMessage ?? "OpenRouter free-model quota is currently exhausted. Attribution is paused until quota is re-checked.",
            snapshot.PauseReason,
            retryAfter,
            snapshot);
    }

    /// <summary>
    /// Only the server's is_free_tier flag sets the daily limit: true gives 50 and false gives
    /// 1000. An unknown flag, such as no snapshot yet or a missing field, gives null, which turns
    /// off every daily check.
    /// </summary>
    private static int? ResolveEstimatedDailyLimit(OpenRouterQuotaSnapshot? snapshot)
    {
        if (snapshot?.IsFreeTier == true)
        {
            return 50;
        }

        if (snapshot?.IsFreeTier == false)
        {
            return 1000;
        }

        return null;
    }

    /// <summary>
    /// Loads the stored daily usage once per state. The store read happens outside the lock. The
    /// second check under the lock stops a concurrent loader from overwriting usage that another
    /// call already loaded or incremented.
    /// </summary>
    private async Task EnsureUsageLoadedAsync(string cacheKey, QuotaState state, CancellationToken ct)
    {
        if (state.UsageLoaded)
        {
            return;
        }

        var storageKey = BuildUsageSettingKey(cacheKey);
        var raw = await _libraryService.GetSettingAsync(storageKey, ct).ConfigureAwait(false);
        // Missing or unreadable stored data becomes a zero count for today instead of an error.
        var usage = DeserializeUsage(raw);

        lock (state.Sync)
        {
            if (state.UsageLoaded)
            {
                return;
            }

            state.Usage = usage;
            state.UsageLoaded = true;
        }
    }

    /// <summary>
    /// Writes the whole usage object as JSON under the hashed key, replacing the previous value.
    /// </summary>
    private async Task PersistUsageAsync(string cacheKey, OpenRouterFreeUsageState usage, CancellationToken ct)
    {
        var storageKey = BuildUsageSettingKey(cacheKey);
        var json = JsonSerializer.Serialize(usage);
        await _libraryService.SetSettingAsync(storageKey, json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A stored count from an earlier day is returned unchanged; the next ResetDailyUsageIfNeeded
    /// call zeroes it.
    /// </summary>
    private static OpenRouterFreeUsageState DeserializeUsage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new OpenRouterFreeUsageState
            {
                UtcDate = DateOnly.FromDateTime(DateTime.UtcNow),
                FreeRequestCount = 0,
                LastUpdatedUtc = DateTime.UtcNow,
            };
        }

        try
        {
            return JsonSerializer.Deserialize<OpenRouterFreeUsageState>(raw)
                   ?? new OpenRouterFreeUsageState
                   {
                       UtcDate = DateOnly.FromDateTime(DateTime.UtcNow),
                       FreeRequestCount = 0,
                       LastUpdatedUtc = DateTime.UtcNow,
                   };
        }
        catch
        {
            // Any deserialization error is swallowed and treated the same as having nothing
            // stored.
            return new OpenRouterFreeUsageState
            {
                UtcDate = DateOnly.FromDateTime(DateTime.UtcNow),
                FreeRequestCount = 0,
                LastUpdatedUtc = DateTime.UtcNow,
            };
        }
    }

    /// <summary>
    /// Starts a fresh zero count whenever the stored date differs from today's UTC date, so the day
    /// boundary is midnight UTC, not local midnight. An active pause is left untouched.
    /// </summary>
    private static void ResetDailyUsageIfNeeded(QuotaState state)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (state.Usage.UtcDate == today)
        {
            return;
        }

        state.Usage = new OpenRouterFreeUsageState
        {
            UtcDate = today,
            FreeRequestCount = 0,
            LastUpdatedUtc = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Drops timestamps older than one minute, so the list length equals requests in the trailing
    /// minute. Example: entries 70 and 20 seconds old leave only the 20-second one.
    /// </summary>
    private static void PruneMinuteWindow(QuotaState state)
    {
        var cutoff = DateTime.UtcNow - TimeSpan.FromMinutes(1);
        state.TrackedFreeRequestsUtc.RemoveAll(timestamp => timestamp < cutoff);
    }

    /// <summary>
    /// Returns the same QuotaState for every call with an equal key, so all methods share one lock
    /// and one set of counters per credential.
    /// </summary>
    private QuotaState GetOrCreateState(string cacheKey)
    {
        lock (_statesLock)
        {
            if (_states.TryGetValue(cacheKey, out var existing))
            {
                return existing;
            }

            var created = new QuotaState();
            _states[cacheKey] = created;
            return created;
        }
    }

    /// <summary>
    /// Checks only that both values are present. An invalid URL is caught later, when the fetch
    /// tries to parse it.
    /// </summary>
    private static bool IsConfigured(OpenRouterAiSettings? settings)
        => settings != null
           && !string.IsNullOrWhiteSpace(settings.ApiKey)
           && !string.IsNullOrWhiteSpace(settings.BaseUrl);

    /// <summary>
    /// Example: "Some/Model:FREE " is free after trimming and case-insensitive matching.
    /// "some/model" is not, and "openrouter/free" matches exactly.
    /// </summary>
    private static bool IsFreeModel(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return false;
        }

        var normalized = modelId.Trim();
        return string.Equals(normalized, "openrouter/free", StringComparison.OrdinalIgnoreCase)
               || normalized.EndsWith(":free", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the vision model, then the text model, whichever is free. If neither is free it
    /// returns the vision id, or the text id when the vision id is null.
    /// </summary>
    private static string? ResolveSnapshotModelId(OpenRouterAiSettings settings)
    {
        var preferredModelId = settings.ResolveVisionModelId();
        if (IsFreeModel(preferredModelId))
        {
            return preferredModelId;
        }

        var textModelId = settings.ResolveTextModelId();
        if (IsFreeModel(textModelId))
        {
            return textModelId;
        }

        return preferredModelId ?? textModelId;
    }

    /// <summary>
    /// A positive limit on the cached entry matching modelId case-insensitively wins. Otherwise the
    /// limit is 20, and Source records whether the model was free, absent from the cache, or cached
    /// without a limit.
    /// </summary>
    private static MinuteLimitResolution ResolveMinuteLimit(OpenRouterAiSettings settings, string? modelId)
    {
        var normalizedModelId = NormalizeOptionalText(modelId);
        // A null modelId matches only a cached entry whose ModelId is also null.
        var modelCacheEntry = settings.CachedModels
            .FirstOrDefault(model => string.Equals(model.ModelId, normalizedModelId, StringComparison.OrdinalIgnoreCase));

        if (modelCacheEntry?.RequestsPerMinuteLimit is > 0)
        {
            return new MinuteLimitResolution
            {
                MinuteLimit = modelCacheEntry.RequestsPerMinuteLimit.Value,
                Source = "OpenRouter model metadata (/models -> per_request_limits)",
                ModelId = modelCacheEntry.ModelId,
            };
        }

        if (IsFreeModel(normalizedModelId))
        {
            return new MinuteLimitResolution
            {
                MinuteLimit = 20,
                Source = "OpenRouter free-model fallback policy",
                ModelId = normalizedModelId,
            };
        }

        return new MinuteLimitResolution
        {
            MinuteLimit = 20,
            Source = modelCacheEntry == null
                ? "No cached model metadata; using conservative fallback"
                : "No per-minute limit found in model metadata; using conservative fallback",
            ModelId = normalizedModelId,
        };
    }

    /// <summary>
    /// The URL is trimmed and lower-cased and the key is hashed untrimmed. So URLs differing only
    /// in case share state, while a key with extra spaces gets separate state.
    /// </summary>
    private static string BuildCacheKey(OpenRouterAiSettings settings)
        => Normalize(settings.BaseUrl) + "|" + HashSecret(settings.ApiKey ?? string.Empty);

    /// <summary>
    /// Hashing again gives the settings key a fixed length: the prefix plus 64 hex characters.
    /// </summary>
    private static string BuildUsageSettingKey(string cacheKey)
        => UsageSettingPrefix + HashSecret(cacheKey);

    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();

    private static string? NormalizeOptionalText(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Upper-case hex of the SHA-256 digest of the value's UTF-8 bytes.
    /// </summary>
    private static string HashSecret(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static Uri BuildEndpointUri(Uri baseUri, string resourcePath)
    {
        var normalizedBase = baseUri.AbsoluteUri.TrimEnd('/');
        var normalizedPath = resourcePath.TrimStart('/');
        return new Uri(normalizedBase + "/" + normalizedPath, UriKind.Absolute);
    }

    /// <summary>
    /// Accepts JSON booleans or strings that bool.TryParse understands, such as "False". Numbers,
    /// null and other text give null.
    /// </summary>
    private static bool? TryGetBoolean(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(property.GetString(), out var parsed) => parsed,
            _ => null,
        };
    }

    /// <summary>
    /// Accepts JSON numbers that fit in a decimal, or strings parsed with the invariant culture
    /// such as "1.5". JSON null or an unparsable string gives null.
    /// </summary>
    private static decimal? TryGetDecimal(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetDecimal(out var number) => number,
            JsonValueKind.String when decimal.TryParse(
                property.GetString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var number) => number,
            _ => null,
        };
    }

    /// <summary>
    /// Mutable per-credential state. Callers take Sync before changing any of its fields.
    /// </summary>
    private sealed class QuotaState
    {
        public object Sync { get; } = new();
        public OpenRouterQuotaSnapshot? ServerSnapshot { get; set; }
        /// <summary>
        /// Times of counted free requests. After PruneMinuteWindow it holds only the trailing
        /// minute.
        /// </summary>
        public List<DateTime> TrackedFreeRequestsUtc { get; } = new();
        /// <summary>
        /// A zero count for today, used until EnsureUsageLoadedAsync swaps in the stored value.
        /// </summary>
        public OpenRouterFreeUsageState Usage { get; set; } = new()
        {
            UtcDate = DateOnly.FromDateTime(DateTime.UtcNow),
            FreeRequestCount = 0,
            LastUpdatedUtc = DateTime.UtcNow,
        };
        /// <summary>
        /// Set once the stored usage has been read, so later calls skip the settings store.
        /// </summary>
        public bool UsageLoaded { get; set; }
        /// <summary>
        /// Null when no pause is active. BuildSnapshot reads it to set the pause flag, reason, next
        /// check and message.
        /// </summary>
        public OpenRouterQuotaPauseState? Pause { get; set; }
    }

    /// <summary>
    /// The JSON shape written by PersistUsageAsync and read back by DeserializeUsage. Renaming its
    /// properties changes what stored values map to.
    /// </summary>
    private sealed class OpenRouterFreeUsageState
    {
        public DateOnly UtcDate { get; set; }
        public int FreeRequestCount { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
    }

    private sealed class MinuteLimitResolution
    {
        /// <summary>
        /// Source and ModelId are copied into the snapshot and the tracking log to show where the
        /// limit came from.
        /// </summary>
        public int MinuteLimit { get; init; } = 20;
        public string? Source { get; init; }
        public string? ModelId { get; init; }
    }

    /// <summary>
    /// Immutable pause record. Renewing or clearing a pause replaces or nulls the whole object.
    /// </summary>
    private sealed class OpenRouterQuotaPauseState
    {
        public required OpenRouterQuotaPauseReason Reason { get; init; }
        public required DateTime NextRefreshUtc { get; init; }
        public required string Message { get; init; }
    }
}

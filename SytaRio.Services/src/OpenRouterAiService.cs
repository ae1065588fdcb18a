/*
 * Routes generation, connection tests and model listing to an OpenRouter endpoint through the
 * shared OpenAI-compatible endpoint service, adding a title header to every call. Before a
 * generate or test request, the usage service classes the model as free or paid. For free models
 * the attempt is recorded with the quota service; paid models must pass the usage service's
 * allowance check. If the endpoint then throws AiEndpointRequestException, the failure is reported
 * to the matching service. A returned snapshot or usage info is turned into a quota or usage
 * exception; otherwise the original exception is rethrown.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class OpenRouterAiService
{
    /// <summary>
    /// Shared by all instances and passed as additional headers on each OpenRouter request made
    /// here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> OpenRouterHeaders = new Dictionary<string, string>
    {
        ["X-OpenRouter-Title"] = "SytaRio"
    };

    private readonly OpenAiCompatibleEndpointService _endpointService;
    private readonly IOpenRouterQuotaService _quotaService;
    private readonly IOpenRouterUsageService _usageService;

    public OpenRouterAiService(OpenAiCompatibleEndpointService endpointService, IOpenRouterQuotaService quotaService, IOpenRouterUsageService usageService)
    {
        _endpointService = endpointService;
        _quotaService = quotaService;
        _usageService = usageService;
    }

    public async Task<string> GenerateAsync(OpenRouterAiSettings settings, AttributionPromptSettings promptSettings, string prompt, IReadOnlyList<string> imagePaths, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            throw new InvalidOperationException("Enter an OpenRouter API key first.");
        }

        // An empty image list picks the text model and any image picks the vision model. Either
        // may resolve to null, which is passed to the usage checks as is and sent to the endpoint
        // as an empty string.
        var modelId = imagePaths.Count == 0 ? settings.ResolveTextModelId() : settings.ResolveVisionModelId();
        // Tracking or the paid check happens before the request, so a free-model attempt is
        // recorded even when the call later fails.
        if (_usageService.IsFreeModel(settings, modelId))
        {
            await _quotaService.TrackRequestAttemptAsync(settings, modelId, ct).ConfigureAwait(false);
        }
        else
        {
            await _usageService.EnsurePaidRequestAllowedAsync(settings, modelId, ct).ConfigureAwait(false);
        }

        try
        {
            return await _endpointService.GenerateAsync(
                "OpenRouter",
                settings.BaseUrl,
                settings.ApiKey,
                modelId ?? string.Empty,
                settings.TimeoutSeconds,
                prompt,
                imagePaths,
                promptSettings.EffectiveMaxTokens,
                additionalHeaders: OpenRouterHeaders,
                ct: ct).ConfigureAwait(false);
        }
        catch (AiEndpointRequestException exception)
        {
            // Classification is repeated here, and the HTTP status is passed as its integer code.
            // When the service returns null, the bare throw below rethrows the original exception
            // with its stack trace intact.
            if (_usageService.IsFreeModel(settings, modelId))
            {
                var snapshot = await _quotaService.RegisterQuotaFailureAsync(settings, modelId, (int)exception.StatusCode, exception.Message, ct).ConfigureAwait(false);
                if (snapshot is not null)
                {
                    throw CreateQuotaUnavailableException(snapshot);
                }
            }
            else
            {
                var usageInfo = await _usageService.RegisterPaidRequestFailureAsync(settings, modelId, (int)exception.StatusCode, exception.Message, ct).ConfigureAwait(false);
                if (usageInfo is not null)
                {
                    throw CreateUsageUnavailableException(usageInfo);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Not async, so a missing key throws synchronously rather than inside the returned task.
    /// Unlike OpenAiService, it is not converted into a failed LlmTestResult.
    /// </summary>
    public Task<LlmTestResult> TestConnectionAsync(OpenRouterAiSettings settings, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            throw new InvalidOperationException("Enter an OpenRouter API key first.");
        }

        var modelId = settings.ResolveTextModelId();
        return TestConnectionTrackedAsync(settings, modelId, ct);
    }

    /// <summary>
    /// Follows the same track-or-check, send, register-failure sequence as GenerateAsync, but
    /// always uses the text model and the endpoint service's own connection test.
    /// </summary>
    private async Task<LlmTestResult> TestConnectionTrackedAsync(OpenRouterAiSettings settings, string? modelId, CancellationToken ct)
    {
        if (_usageService.IsFreeModel(settings, modelId))
        {
            await _quotaService.TrackRequestAttemptAsync(settings, modelId, ct).ConfigureAwait(false);
        }
        else
        {
            await _usageService.EnsurePaidRequestAllowedAsync(settings, modelId, ct).ConfigureAwait(false);
        }

        try
        {
            return await _endpointService.TestConnectionAsync(
                "OpenRouter",
                settings.BaseUrl,
                settings.ApiKey,
                modelId,
                settings.TimeoutSeconds,
                additionalHeaders: OpenRouterHeaders,
                ct: ct).ConfigureAwait(false);
        }
        catch (AiEndpointRequestException exception)
        {
            if (_usageService.IsFreeModel(settings, modelId))
            {
                var snapshot = await _quotaService.RegisterQuotaFailureAsync(settings, modelId, (int)exception.StatusCode, exception.Message, ct).ConfigureAwait(false);
                if (snapshot is not null)
                {
                    throw CreateQuotaUnavailableException(snapshot);
                }
            }
            else
            {
                var usageInfo = await _usageService.RegisterPaidRequestFailureAsync(settings, modelId, (int)exception.StatusCode, exception.Message, ct).ConfigureAwait(false);
                if (usageInfo is not null)
                {
                    throw CreateUsageUnavailableException(usageInfo);
                }
            }

            throw;
        }
    }

    public async Task<List<string>> GetModelsAsync(OpenRouterAiSettings settings, CancellationToken ct)
    {
        var models = await _endpointService.FetchModelsAsync("OpenRouter", settings.BaseUrl, settings.ApiKey, settings.TimeoutSeconds, additionalHeaders: OpenRouterHeaders, ct: ct).ConfigureAwait(false);
        // Keeps only the model IDs, in the order the endpoint returned them.
        return models.Select(static model => model.ModelId).ToList();
    }

    private static OpenRouterQuotaUnavailableException CreateQuotaUnavailableException(OpenRouterQuotaSnapshot snapshot)
    {
        // Time until the next quota refresh. For example, a refresh 90 seconds from now gives
        // 00:01:30, and with no refresh time the exception gets TimeSpan.Zero.
        var retryAfter = snapshot.NextQuotaRefreshUtc.HasValue
            ? snapshot.NextQuotaRefreshUtc.Value - DateTime.UtcNow
            : TimeSpan.Zero;

        // Falls back to a generic exhausted-quota message when the snapshot has none, and the
        // snapshot itself travels on the exception.
        return new OpenRouterQuotaUnavailableException(
            snapshot.StatusMessage ?? "OpenRouter free-model quota is currently exhausted. Attribution is paused until quota is re-checked.",
            snapshot.PauseReason,
            retryAfter,
            snapshot);
    }

    private static OpenRouterUsageUnavailableException CreateUsageUnavailableException(OpenRouterUsageInfo usageInfo)
    {
        // Same derivation as the quota case, using NextRefreshUtc. The exception carries the usage
        // info's StatusMessage or a generic paused message, plus its BlockReason.
        var retryAfter = usageInfo.NextRefreshUtc.HasValue
            ? usageInfo.NextRefreshUtc.Value - DateTime.UtcNow
            : TimeSpan.Zero;

        return new OpenRouterUsageUnavailableException(
            usageInfo.StatusMessage ?? "OpenRouter paid-model processing is currently paused until balance or rate limits are healthy again.",
            usageInfo.BlockReason,
            retryAfter,
            usageInfo);
    }
}

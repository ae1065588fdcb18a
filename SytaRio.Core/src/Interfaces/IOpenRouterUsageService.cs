/*
 * Reports OpenRouter usage for a settings object and model id, both of which may be null, and
 * gates paid requests. IsFreeModel separates free models, EnsurePaidRequestAllowedAsync is checked
 * before a paid request, and RegisterPaidRequestFailureAsync records a failed one with its HTTP
 * status and message. GetUsageInfoAsync accepts forceRefresh.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IOpenRouterUsageService
{
    bool IsFreeModel(OpenRouterAiSettings? settings, string? modelId);

    Task<OpenRouterUsageInfo> GetUsageInfoAsync(
        OpenRouterAiSettings? settings,
        string? modelId = null,
        bool forceRefresh = false,
        CancellationToken ct = default);

    Task<OpenRouterUsageInfo> EnsurePaidRequestAllowedAsync(
        OpenRouterAiSettings? settings,
        string? modelId,
        CancellationToken ct = default);

    Task<OpenRouterUsageInfo> RegisterPaidRequestFailureAsync(
        OpenRouterAiSettings? settings,
        string? modelId,
        int? httpStatusCode,
        string? errorMessage,
        CancellationToken ct = default);
}

/*
 * Contract for reading a merged OpenRouter quota view, counting a free-model request before it
 * goes out, and recording a refused request as a quota pause, which may yield no snapshot.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IOpenRouterQuotaService
{
    Task<OpenRouterQuotaSnapshot> GetSnapshotAsync(
        OpenRouterAiSettings settings,
        bool forceRefresh = false,
        CancellationToken ct = default);

    Task<OpenRouterQuotaSnapshot> TrackRequestAttemptAsync(
        OpenRouterAiSettings settings,
        string modelId,
        CancellationToken ct = default);

    Task<OpenRouterQuotaSnapshot?> RegisterQuotaFailureAsync(
        OpenRouterAiSettings settings,
        string modelId,
        int? httpStatusCode,
        string? errorMessage,
        CancellationToken ct = default);
}

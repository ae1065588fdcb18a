using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Tracks free-model quota as snapshots. Every call returns the updated snapshot, so callers never
/// need to re-query after an update.
/// </summary>
public interface IOpenRouterQuotaService
{
    /// <summary>
    /// forceRefresh skips any cached snapshot the implementation may hold.
    /// </summary>
    Task<OpenRouterQuotaSnapshot> GetSnapshotAsync(
        OpenRouterAiSettings settings,
        bool forceRefresh = false,
        CancellationToken ct = default);

    /// <summary>
    /// Counts an attempt against the model before its outcome is known.
    /// </summary>
    Task<OpenRouterQuotaSnapshot> TrackRequestAttemptAsync(
        OpenRouterAiSettings settings,
        string modelId,
        CancellationToken ct = default);

    /// <summary>
    /// Status code and message are both nullable, which covers failures that never produced an HTTP
    /// response.
    /// </summary>
    Task<OpenRouterQuotaSnapshot> RegisterQuotaFailureAsync(
        OpenRouterAiSettings settings,
        string modelId,
        int? httpStatusCode,
        string? errorMessage,
        CancellationToken ct = default);
}

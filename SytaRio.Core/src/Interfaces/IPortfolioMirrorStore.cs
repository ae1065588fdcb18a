/*
 * Persists portfolio mirror sources, their sync runs and their assets. A source is found by id, or
 * by provider code together with a normalized source key. A sync run is saved, and its outcome is
 * written back onto the source through UpdateSourceSyncStateAsync. Assets are upserted in batches
 * per source and read back in pages.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IPortfolioMirrorStore
{
    Task<PortfolioMirrorSourceRecord?> GetSourceByIdAsync(Guid sourceId, CancellationToken ct = default);

    Task<PortfolioMirrorSourceRecord?> GetSourceByKeyAsync(
        string providerCode,
        string normalizedSourceKey,
        CancellationToken ct = default);

    Task<PortfolioMirrorSourceRecord> SaveSourceAsync(
        PortfolioMirrorSourceRecord source,
        CancellationToken ct = default);

    Task<PortfolioMirrorSyncRunRecord> SaveSyncRunAsync(
        PortfolioMirrorSyncRunRecord run,
        CancellationToken ct = default);

    /// <summary>
    /// Writes a sync outcome onto the source: the run id, timestamps and status are nullable, while
    /// the asset count is a required int.
    /// </summary>
    Task UpdateSourceSyncStateAsync(
        Guid sourceId,
        Guid? lastCompletedRunId,
        DateTime? lastSyncStartedUtc,
        DateTime? lastSyncCompletedUtc,
        string? lastSyncStatus,
        int assetCountLastSync,
        CancellationToken ct = default);

    Task UpsertAssetsAsync(
        Guid sourceId,
        IReadOnlyList<PortfolioMirrorAssetRecord> assets,
        CancellationToken ct = default);

    Task<int> GetCurrentAssetCountAsync(Guid sourceId, CancellationToken ct = default);

    /// <summary>
    /// The defaults read the first 1000 assets; offset 1000 with limit 1000 asks for the next 1000.
    /// </summary>
    Task<IReadOnlyList<PortfolioMirrorAssetRecord>> GetCurrentAssetsAsync(
        Guid sourceId,
        int offset = 0,
        int limit = 1000,
        CancellationToken ct = default);
}

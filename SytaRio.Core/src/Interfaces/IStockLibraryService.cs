using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Source of truth for the stock-site catalog. The table is GLOBAL, not per catalog.</summary>
public interface IStockLibraryService
{
    /// <summary>
    /// Deleted platforms are hidden unless includeDeleted is true.
    /// </summary>
    Task<IReadOnlyList<StockPlatformRecord>> GetStockPlatformsAsync(
        bool includeDeleted = false,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the saved record, which may carry an assigned id.
    /// </summary>
    Task<StockPlatformRecord> SaveStockPlatformAsync(
        StockPlatformRecord stockPlatform,
        CancellationToken ct = default);

    /// <summary>
    /// After deletion the platform shows only when includeDeleted is true.
    /// </summary>
    Task DeleteStockPlatformAsync(
        Guid stockPlatformId,
        CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Exposes the per-photo stock-submission ledger to the host, backing the
/// stock column of the sidecar (ingested from the installed
/// Stock Panel extension module). Strictly local — browser open is
/// user-initiated only, the agency portal is never contacted by the host,
/// and campaign tooling was removed from the concept.
/// </summary>
public interface IImageStockService
{
    /// <summary>
    /// Returns everything the column/panel binding needs for a single photo,
    /// or null if the path is empty / nothing is keyed.
    /// </summary>
    Task<ImageStockPanelState?> GetImageStockStateAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Batch form of GetImageStockStateAsync; the shell reads many photos at once through it, and
    /// host access stays strictly local.
    /// </summary>
    Task<IReadOnlyList<ImageStockPanelState>> GetImageStockStatesBatchAsync(
        IReadOnlyList<string> filePaths,
        CancellationToken ct = default);

    /// <summary>Writes one platform's derived status for one photo.</summary>
    Task SetStockStatusAsync(string filePath, Guid stockPlatformId, string statusCode, CancellationToken ct = default);
}

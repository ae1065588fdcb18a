namespace SytaRio.Core.Interfaces;

/// <summary>
/// Brokered single-row catalog reader, shared by both the front door
/// (<see cref="ISidecarReconciliationCoordinator"/>) and the engine's
/// metadata-commit completion handler.
/// </summary>
public interface ICatalogRowRefresher
{
    /// <summary>
    /// Reloads the catalog row for a supported image file from its .cimg archive and
    /// publishes the standard catalog-rows-changed event. Null-safe and non-throwing
    /// by contract: missing rows, unsupported types, and reader-handle absence just end
    /// the refresh. Callers fire-and-forget; no confirmation flows back.
    /// </summary>
    Task RefreshAsync(string filePath, CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// A connection to the engine's catalog worker.
/// </summary>
public interface IEngineCatalogSession
{
    /// <summary>
    /// Raised when the connection is lost.
    /// </summary>
    event EventHandler? Disconnected;

    /// <summary>
    /// Asks the engine to open the catalog for <paramref name="folderPath"/>.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when the engine cannot provide the catalog; the caller then uses its own read path.
    /// </remarks>
    Task<CatalogViewOpenResult?> TryOpenAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// Returns a previously opened lease.
    /// </summary>
    Task ReleaseAsync(Guid leaseId, CancellationToken ct = default);

    /// <summary>
    /// Prepares the catalog for <paramref name="folderPath"/> for access. The default implementation does nothing.
    /// </summary>
    Task PrepareForAccessAsync(string folderPath, CancellationToken ct = default)
        => Task.CompletedTask;
}

using SytaRio.Core.Interfaces;
using Serilog;

namespace SytaRio.Services;

/// <summary>Refreshes one catalog row from its current file bytes through the platform-agnostic interface.</summary>
public sealed class CatalogRowRefresher : ICatalogRowRefresher
{
    // CatalogService is registered as a singleton that constructs its own backing store, so resolving it at
    // construction time would create a second store and WAL connections for the same catalog database. The
    // accessor defers resolving until the refresher is actually used.
    private readonly Func<ICatalogService?> _catalogServiceAccessor;

    /// <summary>Initializes the refresher with a lazy accessor for the application-lifetime catalog service.</summary>
    public CatalogRowRefresher(Func<ICatalogService?> catalogServiceAccessor)
    {
        _catalogServiceAccessor = catalogServiceAccessor;
    }

    /// <inheritdoc />
    public async Task RefreshAsync(string filePath, CancellationToken ct = default)
    {
        // Blank paths are ignored rather than treated as an error.
        if (string.IsNullOrWhiteSpace(filePath)) return;

        ICatalogService? catalogService;
        try
        {
            // The accessor may throw or return null while the service is not yet available; both
            // end the refresh silently instead of failing the caller.
            catalogService = _catalogServiceAccessor();
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "The catalog service was not available to refresh the row for '{FilePath}'.", filePath);
            return;
        }
        if (catalogService is null) return;

        // Hashes are invalidated before metadata is resynced, so the sync does not rely on hashes
        // taken from the old bytes.
        await catalogService.InvalidateFileHashesAsync(filePath, ct).ConfigureAwait(false);
        await catalogService.SyncFileMetadataAsync(filePath, ct).ConfigureAwait(false);
    }
}

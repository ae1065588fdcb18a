using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Reads mounted catalog storage state and owns the high-level logical migration
/// entry point. Platform providers supply disk facts; the core service composes the
/// existing engine-brokered migration pipeline.
/// </summary>
public interface ICatalogStorageManagementService
{
    /// <summary>
    /// Lists mounted volumes with disk facts supplied by platform providers.
    /// </summary>
    Task<IReadOnlyList<CatalogStorageVolume>> GetVolumesAsync(
        CancellationToken ct = default);

    Task<IReadOnlyList<CatalogStorageEntry>> GetCatalogsAsync(
        CatalogStorageVolume volume,
        CancellationToken ct = default);

    /// <summary>
    /// Stores the storage preference for one volume.
    /// </summary>
    Task SetPreferenceAsync(
        CatalogStorageVolume volume,
        CatalogStoragePreference preference,
        CancellationToken ct = default);

    /// <summary>
    /// Moves a catalog through the engine-brokered migration pipeline to the destination
    /// preference.
    /// </summary>
    Task MoveCatalogAsync(
        CatalogStorageEntry catalog,
        CatalogStoragePreference destination,
        CancellationToken ct = default);
}

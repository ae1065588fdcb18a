using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;

namespace SytaRio.Services;

/// <summary>Coordinates mounted-volume enumeration, route persistence, and transactional catalog moves.</summary>
public sealed class CatalogStorageManagementService : ICatalogStorageManagementService
{
    private readonly IMediaVolumeEnumerator _enumerator;
    private readonly IStorageVolumeResolver _resolver;
    private readonly RemovableCatalogStorageStore _store;
    private readonly LibraryService _library;

    public CatalogStorageManagementService(
        IMediaVolumeEnumerator enumerator,
        IStorageVolumeResolver resolver,
        RemovableCatalogStorageStore store,
        LibraryService library)
    {
        _enumerator = enumerator;
        _resolver = resolver;
        _store = store;
        _library = library;
    }

    public Data.Connection.CatalogVolumeRoute? ResolveRoute(string path)
    {
        var volume = _resolver.Resolve(path);
        // Custom paths and paths without a resolvable volume root get no volume route.
        if (volume.Kind == RemovableMediaKind.CustomPath || string.IsNullOrEmpty(volume.VolumeRoot)) return null;
        var portable = IsPortable(volume.Kind, volume.MediumKind, volume.IsUsb, volume.IsKnownInternal, volume.MountedVolumeId);
        var automatic = AutomaticPlacement(volume.Kind, volume.MediumKind, portable);
        // Volumes without a mounted id cannot hold a saved preference, so they use the automatic
        // placement.
        var saved = volume.MountedVolumeId is null ? default : _store.GetPreference(volume.MountedVolumeId);
        // Unmounted volumes are unknown, not failures: keep the normal portable-local route until hardware returns.
        return new(volume.VolumeRoot, volume.MountedVolumeId, portable,
            saved == CatalogStoragePreference.Automatic ? automatic : saved);
    }

    public Task<IReadOnlyList<CatalogStorageVolume>> GetVolumesAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<CatalogStorageVolume>>(() => _enumerator.EnumerateVolumes()
            .Where(v => v.Kind is not RemovableMediaKind.CustomPath and not RemovableMediaKind.NetworkDrive)
            .Select(v => new CatalogStorageVolume(v.Path, v.Label, v.MountedVolumeId,
                v.MountedVolumeId is { } id ? _store.GetPreference(id) : CatalogStoragePreference.Automatic,
                AutomaticPlacement(v.Kind, v.MediumKind, IsPortable(v.Kind, v.MediumKind, v.IsUsb, v.IsKnownInternal, v.MountedVolumeId))))
            .OrderBy(v => v.Path, StringComparer.OrdinalIgnoreCase).ToArray(), ct);

    public Task<IReadOnlyList<CatalogStorageEntry>> GetCatalogsAsync(CatalogStorageVolume volume,
        CancellationToken ct = default) => _library.GetVolumeCatalogsAsync(volume.Path, ct);

    public async Task SetPreferenceAsync(CatalogStorageVolume volume, CatalogStoragePreference preference,
        CancellationToken ct = default)
    {
        var current = await Task.Run(() => _enumerator.EnumerateVolumes()
            .FirstOrDefault(v => string.Equals(v.Path, volume.Path, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)), ct).ConfigureAwait(false);
        // The preference is saved only if the same volume id is still mounted at that path, so a
        // choice is not written to a different drive that now uses the same letter or mount point.
        if (volume.VolumeId is not { } id || current?.MountedVolumeId != id)
            throw new IOException("The selected volume is no longer mounted.");
        await _store.SetPreferenceAsync(id, preference, ct).ConfigureAwait(false);
    }

    public Task MoveCatalogAsync(CatalogStorageEntry catalog, CatalogStoragePreference destination,
        CancellationToken ct = default) => _library.ScheduleCatalogMoveAsync(catalog, destination, ct);

    /// <summary>
    /// A drive that is not known to be internal but has a mounted id counts as portable, even
    /// without USB or removable flags.
    /// </summary>
    private static bool IsPortable(RemovableMediaKind kind, StorageMediumKind medium, bool usb, bool internalDisk,
        string? id) => usb || kind is RemovableMediaKind.Removable or RemovableMediaKind.NetworkDrive ||
            medium is StorageMediumKind.Removable or StorageMediumKind.Floppy ||
            (!internalDisk && id is not null);

    /// <summary>
    /// Network, removable and floppy media always keep the catalog on the media. Other portable
    /// media do too, except optical and virtual ones, which cannot hold it and use the local
    /// fallback.
    /// </summary>
    private static CatalogStoragePreference AutomaticPlacement(RemovableMediaKind kind, StorageMediumKind medium,
        bool portable) => kind is RemovableMediaKind.NetworkDrive ||
            medium is StorageMediumKind.Removable or StorageMediumKind.Floppy ||
            portable && medium is not (StorageMediumKind.Optical or StorageMediumKind.Virtual) ?
                CatalogStoragePreference.OnMedia : CatalogStoragePreference.LocalFallback;
}

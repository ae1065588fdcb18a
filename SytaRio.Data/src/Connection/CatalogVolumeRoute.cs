using SytaRio.Core.Models;

namespace SytaRio.Data.Connection;

/// <summary>
/// Where a path's volume keeps its catalogues: the volume root, its mounted id (null when unknown),
/// whether the volume travels between computers, and the placement chosen for it.
/// </summary>
public sealed record CatalogVolumeRoute(
    string VolumeRoot,
    string? VolumeId,
    bool IsPortable,
    CatalogStoragePreference Preference);

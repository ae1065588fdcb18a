/*
 * Describes a storage volume with its current preference and automatic placement.
 */
namespace SytaRio.Core.Models;

public sealed record CatalogStorageVolume(
    string Path,
    string Label,
    string VolumeId,
    CatalogStoragePreference Preference,
    CatalogStoragePreference AutomaticPlacement)
{
    /// <summary>
    /// A preference can be saved only for a volume with a non-empty VolumeId.
    /// </summary>
    public bool CanSavePreference => !string.IsNullOrEmpty(VolumeId);
}

namespace SytaRio.Core.Models;

/// <summary>
/// Device-level state for removable volumes. StableId corresponds to
/// Windows VolumeDeviceId and can be used to track a physical/functional
/// volume across drive-letter remounts. On non-Windows platforms some
/// volume identity fields may remain null.
/// </summary>
public sealed record StorageVolumeInfo
{
    /// <summary>
    /// Required because DeviceKey falls back to it when StableId is missing.
    /// </summary>
    public required string VolumeRoot { get; init; }

    /// <summary>
    /// Only Fixed makes IsDetachable false. Every other value counts as detachable, including
    /// virtual-disk-backed volumes.
    /// </summary>
    public required RemovableMediaKind Kind { get; init; }

    /// <summary>
    /// Windows VolumeDeviceId when available. This identifies the
    /// functional volume itself, not the drive letter.
    /// </summary>
    public string? StableId { get; init; }

    /// <summary>
    /// STORAGE_DEVICE_DESCRIPTOR volume medium kind where available.
    /// VHD/VHDX means the volume is backed by a virtual disk and must
    /// not be labeled as a physical USB disk.
    /// </summary>
    public StorageMediumKind MediumKind { get; init; }

    /// <summary>
    /// STORAGE_VOLUME_GUID_PATH/MountedVolumeId. A mounted removable VHD
    /// appears as its own storage volume with its own volume GUID.
    /// </summary>
    public string? MountedVolumeId { get; init; }

    /// <summary>
    /// IOCTL_STORAGE_QUERY_PROPERTY StorageDeviceProperty.DeviceId.
    /// This is the disk-layer device instance identity for a physical
    /// USB disk and must not be reused as a volume identity.
    /// </summary>
    public string? PhysicalDeviceId { get; init; }

    /// <summary>
    /// USB bus or USB identity a non-Windows volume provider deliberately
    /// reports. Removable-media safety still ultimately depends on the user
    /// accepting the confirmation dialog.
    /// </summary>
    public bool IsUsb { get; init; }

    /// <summary>
    /// True if this volume is known to be a local fixed/system volume.
    /// </summary>
    public bool IsKnownInternal { get; init; }

    /// <summary>
    /// Removable volumes plus USB-like detachable volumes. This is not a
    /// guarantee that the volume is physical hardware: VHD/VHDX-backed
    /// removable volumes are intentionally included because they can pass the
    /// same storage tests as real removable media. Actual safety still rests
    /// on the confirmation dialog and explicit user consent.
    /// </summary>
    public bool IsDetachable => Kind != RemovableMediaKind.Fixed;

    /// <summary>
    /// Falls back to VolumeRoot when StableId is null, as on non-Windows. That key follows the
    /// mount point, so the same volume remounted from E:\ to F:\ gets a different key.
    /// </summary>
    public string DeviceKey => StableId ?? VolumeRoot;
}

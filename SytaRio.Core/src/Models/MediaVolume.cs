using SytaRio.Core.Enums;

namespace SytaRio.Core.Models;

/// <summary>
/// Only Path and Label are required. The identity fields may stay null, and an unset Kind holds the
/// enum's default value.
/// </summary>
public sealed class MediaVolume
{
    /// <summary>Root directory path of the volume.</summary>
    public required string Path
    {
        get; init;
    }

    /// <summary>Human-readable label (e.g. volume name).</summary>
    public required string Label
    {
        get; init;
    }

    /// <summary>Hint about the kind of removable media.</summary>
    public RemovableMediaKind Kind
    {
        get; init;
    }

    /// <summary>Stable volume identifier, when available.</summary>
    public string? StableId
    {
        get; init;
    }

    /// <summary>Storage medium class of the volume.</summary>
    public StorageMediumKind MediumKind
    {
        get; init;
    }

    /// <summary>Volume identity for the mounted filesystem. Separate from device identity.</summary>
    public string? MountedVolumeId
    {
        get; init;
    }

    /// <summary>Physical device identity of the volume.</summary>
    public string? PhysicalDeviceId
    {
        get; init;
    }

    /// <summary>Whether this volume is attached over a USB bus.</summary>
    public bool IsUsb
    {
        get; init;
    }

    /// <summary>Whether this volume belongs to a known internal physical disk.</summary>
    public bool IsKnownInternal
    {
        get; init;
    }

    /// <summary>Whether this volume is removable or optical media.</summary>
    public bool IsRemovableLike
    {
        // Depends only on Kind. IsUsb and MediumKind play no part, so a USB volume of another Kind
        // is not removable-like.
        get
        {
            return Kind is RemovableMediaKind.Removable or RemovableMediaKind.Optical;
        }
    }
}

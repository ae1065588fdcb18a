/*
 * Classifies storage from product-name text and resolves any path to a description of the volume
 * it sits on. Resolve turns the path into a full path and takes one of three routes. Network paths
 * are keyed by their UNC share root. Paths the concrete enumerator can describe are built fresh
 * from that description. All other paths are keyed by a computed volume root and described once,
 * by enumeration or else a platform probe. Entries from the first and third routes are cached and
 * cleared whenever a supplied removable-media monitor reports a volume change.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;

namespace SytaRio.Services;

internal static class StorageMediumEvidence
{
    /// <summary>
    /// The checks run in order and the first match wins: card-reader names, then flash-drive names
    /// only when isUsb is true, then SSD or NVMe, then HDD. So "USB SD Card Reader" yields
    /// AccessCard even for a USB device, and "Flash Drive" on a non-USB device falls through to the
    /// later checks.
    /// </summary>
    public static StorageMediumKind FromProductName(string? product, bool isUsb)
    {
        if (string.IsNullOrWhiteSpace(product))
        {
            return StorageMediumKind.Unknown;
        }

        if (product.Contains("SD Card", StringComparison.OrdinalIgnoreCase)
            || product.Contains("SD Reader", StringComparison.OrdinalIgnoreCase)
            || product.Contains("Card Reader", StringComparison.OrdinalIgnoreCase)
            || product.Contains("CompactFlash", StringComparison.OrdinalIgnoreCase))
        {
            return StorageMediumKind.AccessCard;
        }

        if (isUsb && (product.Contains("Flash Drive", StringComparison.OrdinalIgnoreCase)
                      || product.Contains("Flash Disk", StringComparison.OrdinalIgnoreCase)
                      || product.Contains("Thumb Drive", StringComparison.OrdinalIgnoreCase)))
        {
            return StorageMediumKind.UsbFlashDrive;
        }

        // The token matters: "SSD" inside a longer product word is not an SSD.
        var tokens = product.Split(new[] { ' ', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // For example, "Portable-SSD 500" splits into Portable, SSD and 500 and matches, while
        // "MSSD500" stays a single token and does not.
        if (tokens.Contains("SSD", StringComparer.OrdinalIgnoreCase)
            || tokens.Contains("NVMe", StringComparer.OrdinalIgnoreCase)
            || product.Contains("Solid State Drive", StringComparison.OrdinalIgnoreCase))
        {
            return StorageMediumKind.Ssd;
        }

        if (tokens.Contains("HDD", StringComparer.OrdinalIgnoreCase)
            || product.Contains("Hard Disk Drive", StringComparison.OrdinalIgnoreCase))
        {
            return StorageMediumKind.Hdd;
        }

        return StorageMediumKind.Unknown;
    }
}

/// <summary>
/// Resolves the storage volume a path lives on and caches what is known about
/// it per volume root until the mounted volumes change.
/// </summary>
public sealed class StorageVolumeResolver : IStorageVolumeResolver
{
    private readonly IMediaVolumeEnumerator _volumeEnumerator;
    /// <summary>
    /// Keys are normalized volume roots or UNC share roots, compared case-insensitively only on
    /// Windows.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, StorageVolumeInfo> _byVolumeRoot =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public StorageVolumeResolver(
        IMediaVolumeEnumerator volumeEnumerator,
        IRemovableMediaMonitor? removableMediaMonitor = null)
    {
        _volumeEnumerator = volumeEnumerator;

        if (removableMediaMonitor is not null)
        {
            // Clearing drops every cached volume, so the next Resolve for each root describes it
            // again from current state.
            removableMediaMonitor.VolumesChanged += (_, _) => _byVolumeRoot.Clear();
        }
    }

    public StorageVolumeInfo Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Unknown(path ?? string.Empty);
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception)
        {
            // GetFullPath can throw on malformed input; the original text then becomes the root of
            // an uncached Unknown result.
            return Unknown(path);
        }

        if (StorageAvailabilityHelper.IsNetworkPath(fullPath))
        {
            var uncRoot = GetUncShareRoot(fullPath);
            return _byVolumeRoot.GetOrAdd(uncRoot, root => new StorageVolumeInfo
            {
                VolumeRoot = root,
                Kind = RemovableMediaKind.Network,
            });
        }

        // Only the concrete enumerator offers DescribePath, and its result is never cached, so
        // such paths are described again on every call.
        if (_volumeEnumerator is MediaVolumeEnumerator)
        {
            var described = MediaVolumeEnumerator.DescribePath(fullPath);
            if (described is not null)
            {
                var mediaRoot = NormalizeRoot(described.Path);
                return FromVolume(described, mediaRoot);
            }
        }

        var volumeRoot = GetVolumeRoot(fullPath);
        if (string.IsNullOrWhiteSpace(volumeRoot))
        {
            return Unknown(fullPath);
        }

        // ConcurrentDictionary may run Describe more than once when threads first ask for the same
        // root at the same time; only one result is stored.
        return _byVolumeRoot.GetOrAdd(volumeRoot, Describe);
    }

    private StorageVolumeInfo Describe(string volumeRoot)
    {
        try
        {
            foreach (var volume in _volumeEnumerator.EnumerateVolumes())
            {
                var comparison = OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                if (string.Equals(NormalizeRoot(volume.Path), volumeRoot, comparison))
                {
                    return FromVolume(volume, volumeRoot);
                }
            }
        }
        catch (Exception)
        {
        }

        // Reached when enumeration throws or no volume root matches; the probe fills in only Kind,
        // leaving IDs and medium details unset.
        var kind = ProbeKind(volumeRoot);
        return new StorageVolumeInfo
        {
            VolumeRoot = volumeRoot,
            Kind = kind,
        };
    }

    private static StorageVolumeInfo FromVolume(MediaVolume volume, string root)
    {
        return new StorageVolumeInfo
        {
            VolumeRoot = root,
            Kind = volume.Kind,
            StableId = volume.StableId,
            MountedVolumeId = volume.MountedVolumeId,
            PhysicalDeviceId = volume.PhysicalDeviceId,
            MediumKind = volume.MediumKind,
            IsUsb = volume.IsUsb,
            IsKnownInternal = volume.IsKnownInternal,
        };
    }

    private static RemovableMediaKind ProbeKind(string volumeRoot)
    {
        if (!OperatingSystem.IsWindows())
        {
            // On non-Windows systems the Unix helper decides the kind and its outcome is returned
            // directly, outside the try block.
            return MediaVolumeEnumerator.GetUnixKind(volumeRoot);
        }

#pragma warning disable CA1416 // Probe is the Windows provider.
        try
        {
            return WindowsStorageVolumeProbe.GetKind(volumeRoot);
        }
        catch (Exception)
        {
            return RemovableMediaKind.Unknown;
        }
#pragma warning restore CA1416
    }

    /// <summary>
    /// On Unix the root is a mount parent plus its first child segment. With mount parent "/mnt",
    /// "/mnt/usb1/photos/a.jpg" gives remainder "usb1/photos/a.jpg" and root "/mnt/usb1". A path
    /// under no mount parent yields "/".
    /// </summary>
    private static string GetVolumeRoot(string fullPath)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                return NormalizeRoot(Path.GetPathRoot(fullPath) ?? string.Empty);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        foreach (var (mountRoot, _) in MediaVolumeEnumerator.GetUnixMountParents())
        {
            if (!fullPath.StartsWith(mountRoot + "/", StringComparison.Ordinal))
            {
                continue;
            }

            var remainder = fullPath[(mountRoot.Length + 1)..];
            var slashIndex = remainder.IndexOf('/');
            var volumeSegment = slashIndex < 0 ? remainder : remainder[..slashIndex];
            if (!string.IsNullOrEmpty(volumeSegment))
            {
                return mountRoot + "/" + volumeSegment;
            }
        }

        return "/";
    }

    /// <summary>
    /// "\\server\share\dir\f.txt" splits into server, share, dir and f.txt and becomes
    /// "\\server\share". With fewer than two segments the path is returned unchanged.
    /// </summary>
    private static string GetUncShareRoot(string fullPath)
    {
        var segments = fullPath
            .TrimStart('\\', '/')
            .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length < 2)
        {
            return fullPath;
        }

        return $"\\\\{segments[0]}\\{segments[1]}";
    }

    /// <summary>
    /// Replaces any trailing slashes with one platform separator: "C:" and "C:\\" both become "C:\"
    /// on Windows, and on Unix "/" stays "/".
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        if (string.IsNullOrEmpty(root))
        {
            return root;
        }

        return root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
    }

    private static StorageVolumeInfo Unknown(string path)
    {
        return new StorageVolumeInfo
        {
            VolumeRoot = path,
            Kind = RemovableMediaKind.Unknown,
        };
    }
}

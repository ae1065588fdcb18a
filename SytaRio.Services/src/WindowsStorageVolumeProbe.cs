using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Describes Windows volumes: the mount root of a path, the drive kind and the volume GUID path
/// that stays the same while a drive letter changes.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsStorageVolumeProbe
{
    private const int BufferLength = 1024;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePathName, int bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string volumeMountPoint, StringBuilder volumeName, int bufferLength);

    /// <summary>
    /// The mount root (for example <c>C:\</c> or a mounted folder) holding the path; null when
    /// Windows cannot say.
    /// </summary>
    internal static string? TryGetVolumeRoot(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return null;
        }

        var buffer = new StringBuilder(BufferLength);
        return GetVolumePathNameW(WindowsPaths.ExtendedIfItHasTo(fullPath), buffer, buffer.Capacity)
            ? buffer.ToString()
            : null;
    }

    internal static RemovableMediaKind GetKind(string root)
    {
        try
        {
            return new DriveInfo(root).DriveType switch
            {
                DriveType.Removable => RemovableMediaKind.Removable,
                DriveType.CDRom => RemovableMediaKind.Optical,
                DriveType.Network => RemovableMediaKind.NetworkDrive,
                DriveType.Fixed => RemovableMediaKind.Fixed,
                _ => RemovableMediaKind.Unknown,
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return RemovableMediaKind.Unknown;
        }
    }

    /// <summary>
    /// A volume as the enumerator reports it. The volume GUID path serves as the stable id
    /// unless the caller supplies one.
    /// </summary>
    internal static MediaVolume Describe(string root, string label, RemovableMediaKind kind, string? stableId)
    {
        string? volumeId = TryGetVolumeGuidPath(root);
        string displayLabel = label;
        try
        {
            var drive = new DriveInfo(root);
            if (drive.IsReady && !string.IsNullOrWhiteSpace(drive.VolumeLabel))
            {
                displayLabel = $"{drive.VolumeLabel} ({Path.TrimEndingDirectorySeparator(root)})";
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        return new MediaVolume
        {
            Path = root,
            Label = displayLabel,
            Kind = kind,
            StableId = stableId ?? volumeId,
            MountedVolumeId = volumeId,
            MediumKind = kind == RemovableMediaKind.Optical ? StorageMediumKind.Optical : StorageMediumKind.Unknown,
            IsUsb = false,
            IsKnownInternal = kind == RemovableMediaKind.Fixed,
        };
    }

    private static string? TryGetVolumeGuidPath(string root)
    {
        string mountPoint = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var buffer = new StringBuilder(BufferLength);
        return GetVolumeNameForVolumeMountPointW(mountPoint, buffer, buffer.Capacity) ? buffer.ToString() : null;
    }
}

/*
 * Lists storage volumes for the current OS and maps any path to the volume that holds it.
 * TryEnumerateVolumes picks a route by platform: Windows goes to TryEnumerateWindows, Linux
 * filters the mount table, and macOS walks DriveInfo. If none of these succeeds, it lists the
 * child folders of well-known mount parent directories and returns false. GetUnixKind classifies a
 * mount root by the first of those parent directories that contains it, and the localOnly flag set
 * at construction narrows what counts as a volume.
 */
using System.Runtime.Versioning;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed partial class MediaVolumeEnumerator : IMediaVolumeEnumerator
{
    /// <summary>
    /// When true, Linux keeps only "/" and mounts whose source lies under /dev/, and macOS drops
    /// network shares.
    /// </summary>
    private readonly bool localOnly;
    public MediaVolumeEnumerator(bool localOnly = false) => this.localOnly = localOnly;

    public IReadOnlyList<MediaVolume> EnumerateVolumes()
    {
        // The success flag is dropped, so callers get the fallback folder list when enumeration
        // fails.
        TryEnumerateVolumes(out IReadOnlyList<MediaVolume> volumes);
        return volumes;
    }

    public bool TryEnumerateVolumes(out IReadOnlyList<MediaVolume> volumes)
    {
        if (OperatingSystem.IsWindows()) return TryEnumerateWindows(localOnly, out volumes);
        if (OperatingSystem.IsLinux() && LinuxStorageVolumeProbe.TryReadMounts(out var mounts))
        {
            // A mount is kept if it is "/" or its source is under /dev/; without localOnly, mounts
            // under a removable-media parent or /mnt/ are kept too. Grouping by root and taking
            // Last keeps the latest-listed entry for a mount point that appears more than once.
            volumes = mounts
                .Where(mount => mount.Root == "/" || mount.Source.StartsWith("/dev/", StringComparison.Ordinal)
                    || (!localOnly && (GetUnixKind(mount.Root) == RemovableMediaKind.RemovableMassStorage || mount.Root.StartsWith("/mnt/", StringComparison.Ordinal))))
                .GroupBy(mount => mount.Root, StringComparer.Ordinal)
                .Select(group => group.Last())
                .Select(mount => LinuxStorageVolumeProbe.Describe(mount, GetUnixKind(mount.Root)))
                .ToArray();
            return true;
        }
        if (OperatingSystem.IsMacOS()) return TryEnumerateMac(localOnly, out volumes);
        volumes = EnumerateUnixMountParents();
        return false;
    }

    [SupportedOSPlatform("macos")]
    private static bool TryEnumerateMac(bool localOnly, out IReadOnlyList<MediaVolume> volumes)
    {
        List<MediaVolume> result = [];
        volumes = result;
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = Path.TrimEndingDirectorySeparator(drive.Name);
                // Skips /dev and the /System/Volumes/ system mounts.
                if (root == "/dev" || root.StartsWith("/System/Volumes/", StringComparison.Ordinal)) continue;

                RemovableMediaKind kind = drive.DriveType == DriveType.Network
                    ? RemovableMediaKind.NetworkShare
                    : GetUnixKind(root);
                if (localOnly && kind == RemovableMediaKind.NetworkShare) continue;
                MediaVolume volume = MacStorageVolumeProbe.Describe(root, kind);
                // Apart from "/", a volume is listed only if it has a mounted volume id, is USB,
                // or sits under /Volumes/.
                if (root != "/" && volume.MountedVolumeId is null && !volume.IsUsb
                    && !root.StartsWith("/Volumes/", StringComparison.Ordinal)) continue;
                result.Add(volume);
            }
            return true;
        }
        catch (Exception)
        {
            // Any failure discards the partially built list and uses the folder fallback instead.
            volumes = EnumerateUnixMountParents();
            return false;
        }
    }

    internal static MediaVolume? DescribePath(string fullPath)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Uses the probe's volume root if it finds one, otherwise the plain path root such
                // as "C:\".
                string? root = WindowsStorageVolumeProbe.TryGetVolumeRoot(fullPath) ?? Path.GetPathRoot(fullPath);
                if (string.IsNullOrEmpty(root)) return null;
                return WindowsStorageVolumeProbe.Describe(root, root, WindowsStorageVolumeProbe.GetKind(root), null);
            }

            if (OperatingSystem.IsLinux() && LinuxStorageVolumeProbe.TryReadMounts(out var mounts))
            {
                // The longest containing root wins: for /media/u/stick/a with mounts "/" and
                // "/media/u/stick", the latter is chosen. Reverse makes the latest-listed entry
                // win ties, because MaxBy keeps the first maximum.
                var match = mounts.Reverse().Where(entry => ContainsPath(entry.Root, fullPath)).MaxBy(entry => entry.Root.Length);
                return match is null ? null : LinuxStorageVolumeProbe.Describe(match, GetUnixKind(match.Root));
            }

            if (OperatingSystem.IsMacOS())
            {
                var match = DriveInfo.GetDrives()
                    .Where(entry => ContainsPath(Path.TrimEndingDirectorySeparator(entry.Name), fullPath))
                    .MaxBy(entry => entry.Name.Length);
                if (match is not null)
                {
                    string root = Path.TrimEndingDirectorySeparator(match.Name);
                    var kind = match.DriveType == DriveType.Network ? RemovableMediaKind.NetworkShare : GetUnixKind(root);
                    return MacStorageVolumeProbe.Describe(root, kind);
                }
            }
        }
        catch (Exception) { }
        // Reached on other platforms, when nothing matches, or after a swallowed exception.
        return null;
    }

    /// <summary>
    /// Matches whole path segments with ordinal comparison, so "/mnt/a" contains "/mnt/a/b" but not
    /// "/mnt/ab", and "/" contains every path.
    /// </summary>
    private static bool ContainsPath(string root, string path) => root == "/"
        || string.Equals(root, path, StringComparison.Ordinal)
        || path.StartsWith(root + "/", StringComparison.Ordinal);

    /// <summary>
    /// The first matching parent in yield order decides the kind. For example, "/mnt/usb" gives
    /// Unknown, while "/" outside every parent gives FixedInternal.
    /// </summary>
    internal static RemovableMediaKind GetUnixKind(string root)
    {
        foreach (var (parent, kind) in GetUnixMountParents())
            if (ContainsPath(parent, root)) return kind;
        return root == "/" ? RemovableMediaKind.FixedInternal : RemovableMediaKind.Unknown;
    }

    private static IReadOnlyList<MediaVolume> EnumerateUnixMountParents()
    {
        var volumes = new List<MediaVolume>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each immediate subfolder becomes a volume labelled with its folder name; the seen set
        // skips paths already added, and unreadable parents are skipped.
        foreach (var (parent, kind) in GetUnixMountParents())
        {
            try
            {
                if (!Directory.Exists(parent)) continue;
                foreach (string path in Directory.EnumerateDirectories(parent))
                {
                    if (!seen.Add(path)) continue;
                    volumes.Add(new MediaVolume { Path = path, Label = Path.GetFileName(path), Kind = kind });
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
        }
        return volumes;
    }

    internal static IEnumerable<(string Path, RemovableMediaKind Kind)> GetUnixMountParents()
    {
        if (OperatingSystem.IsMacOS())
        {
            yield return ("/Volumes", RemovableMediaKind.RemovableMassStorage);
            yield break;
        }
        // The user-specific parents come before "/media" so that GetUnixKind matches them first.
        // When the user name is blank, they are omitted.
        string user = Environment.UserName;
        if (!string.IsNullOrWhiteSpace(user))
        {
            yield return ("/media/" + user, RemovableMediaKind.RemovableMassStorage);
            yield return ("/run/media/" + user, RemovableMediaKind.RemovableMassStorage);
        }
        yield return ("/media", RemovableMediaKind.RemovableMassStorage);
        yield return ("/mnt", RemovableMediaKind.Unknown);
    }
}

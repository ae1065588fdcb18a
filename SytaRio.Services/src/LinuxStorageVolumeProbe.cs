/*
 * Reads the Linux mount table from /proc/self/mountinfo into Mount records, then describes a
 * chosen mount as a MediaVolume. The description draws on the udev property file under
 * /run/udev/data and the block-device link under /sys/dev/block, both keyed by the mount's
 * major:minor number. IO and permission failures are absorbed by returning empty, null or false,
 * so Describe can still build a volume with fewer facts known.
 */
using System.Text;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal static class LinuxStorageVolumeProbe
{
    internal static bool TryReadMounts(
        out IReadOnlyList<Mount> mounts)
    {
        try
        {
            // Lines that fail to parse become null and are dropped by OfType, so one odd line does
            // not discard the table.
            mounts = File.ReadLines("/proc/self/mountinfo")
                .Select(ParseMount)
                .OfType<Mount>()
                .ToArray();
            // An empty table is reported as failure, even though mounts then holds an empty array.
            return mounts.Count > 0;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException)
        {
            mounts = Array.Empty<Mount>();
            return false;
        }
    }

    internal static Mount? ParseMount(string line)
    {
        var fields = line.Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);
        // Six fixed fields come before any optional fields, which end at the first "-". At least
        // three fields must follow it: filesystem type, source and super options.
        var separator = Array.IndexOf(fields, "-", 0);
        if (separator < 6 || fields.Length < separator + 4)
        {
            return null;
        }

        // Only digits and colons are allowed, as in "8:1", because this value is later appended to
        // file paths under /run and /sys.
        var majorMinor = fields[2];
        if (!majorMinor.Contains(':') ||
            majorMinor.Any(c =>
                c != ':' && !char.IsAsciiDigit(c)))
        {
            return null;
        }

        return new Mount(
            DecodePath(fields[4]),
            majorMinor,
            fields[separator + 1],
            DecodePath(fields[separator + 2]));
    }

    /// <summary>
    /// Mountinfo writes characters such as space as a backslash plus three octal digits. For
    /// example, "\040" gives 0*64+4*8+0 = 32, a space.
    /// </summary>
    private static string DecodePath(string value)
    {
        if (!value.Contains('\\'))
        {
            return value;
        }

        var builder = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            // A backslash not followed by three octal digits is copied literally.
            if (value[index] is not '\\' ||
                index + 3 >= value.Length ||
                value[index + 1] is < '0' or > '7' ||
                value[index + 2] is < '0' or > '7' ||
                value[index + 3] is < '0' or > '7')
            {
                builder.Append(value[index]);
                continue;
            }

            builder.Append((char)((value[index + 1] - '0') * 64 +
                (value[index + 2] - '0') * 8 +
                value[index + 3] - '0'));
            index += 3;
        }

        return builder.ToString();
    }

    internal static MediaVolume Describe(
        Mount mount,
        RemovableMediaKind kind)
    {
        var properties = ReadDeviceProperties(mount.MajorMinor);
        var syncDevice = ResolveSysDevice(mount.MajorMinor);
        var syncName = syncDevice is null
            ? null
            : Path.GetFileName(syncDevice);
        // A node with a "partition" file is a partition. Moving to its parent, for example from
        // .../sda/sda1 to .../sda, lets the name checks below see the whole disk.
        if (syncDevice is not null &&
            File.Exists(Path.Combine(syncDevice, "partition")))
        {
            syncDevice = Path.GetDirectoryName(syncDevice);
            syncName = syncDevice is null
                ? null
                : Path.GetFileName(syncDevice);
        }

        // The volume counts as USB if udev says so, or if the sysfs path passes through a segment
        // like "usb1", meaning "usb" followed only by digits.
        var isUsb = properties.GetValueOrDefault("ID_BUS") == "usb" ||
            syncDevice?.Split('/').Any(segment =>
                segment.StartsWith("usb", StringComparison.Ordinal) &&
                segment.Length > 3 &&
                segment[3..].All(char.IsAsciiDigit)) == true;
        var model = properties.GetValueOrDefault("ID_MODEL");
        var nvme = syncName?.StartsWith(
            "nvme", StringComparison.Ordinal) == true;
        var mmc = syncName?.StartsWith(
            "mmcblk", StringComparison.Ordinal) == true;
        var diskAta = properties.GetValueOrDefault("ID_ATA") == "1";
        // "mmcblk" wins outright, then the product name. Only if both leave Unknown are NVMe taken
        // as solid and ATA disks judged by rotation rate, where 0 means solid. A missing or
        // non-numeric rate stays Unknown.
        var mediumKind = mmc
            ? StorageMediumKind.FlashCard
            : StorageMediumEvidence.FromProductName(model, isUsb);
        if (mediumKind == StorageMediumKind.Unknown)
        {
            if (nvme)
            {
                mediumKind = StorageMediumKind.Solid;
            }
            else if (diskAta &&
                     uint.TryParse(properties.GetValueOrDefault(
                         "ID_ATA_ROTATION_RATE_RPM"),
                         out var rotationRate))
            {
                mediumKind = rotationRate == 0
                    ? StorageMediumKind.Solid
                    : StorageMediumKind.Rotational;
            }
        }

        var fileSystemUuid = properties.GetValueOrDefault("ID_FS_UUID");
        var serial = properties.GetValueOrDefault("ID_SERIAL");
        // The root mount keeps "/" as its label, since Path.GetFileName("/") is empty.
        // IsKnownInternal needs all of these: non-USB, ATA or NVMe, sysfs removable equal to "0",
        // and the mount point being "/".
        return new MediaVolume
        {
            Path = mount.Root,
            Label = mount.Root == "/"
                ? mount.Root
                : Path.GetFileName(mount.Root),
            Kind = kind,
            MountedVolumeId = string.IsNullOrWhiteSpace(fileSystemUuid)
                ? null
                : "linux:" + mount.FileSystem + ":" + fileSystemUuid,
            PhysicalDeviceId = string.IsNullOrWhiteSpace(serial)
                ? null
                : "linux:" + serial,
            MediumKind = mediumKind,
            IsUsb = isUsb,
            IsKnownInternal = !isUsb &&
                (diskAta || nvme) &&
                syncDevice is not null &&
                ReadAttribute(Path.Combine(syncDevice, "removable")) == "0" &&
                mount.Root == "/"
        };
    }

    /// <summary>
    /// Only udev "E:KEY=VALUE" lines are kept, and split &gt; 2 rejects an empty key. A later
    /// duplicate key overwrites an earlier one. After an error, whatever was read so far is
    /// returned.
    /// </summary>
    private static Dictionary<string, string> ReadDeviceProperties(
        string majorMinor)
    {
        var values = new Dictionary<string, string>(
            StringComparer.Ordinal);
        try
        {
            foreach (var line in File.ReadLines(
                "/run/udev/data/b" + majorMinor))
            {
                var split = line.IndexOf('=');
                if (line.StartsWith("E:", StringComparison.Ordinal) &&
                    split > 2)
                {
                    values[line[2..split]] = line[(split + 1)..];
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException)
        {
        }

        return values;
    }

    /// <summary>
    /// Follows the whole link chain to its final target. Returns null on IO or permission errors,
    /// or when no target is returned.
    /// </summary>
    private static string? ResolveSysDevice(string majorMinor)
    {
        try
        {
            return Directory.ResolveLinkTarget(
                "/sys/dev/block/" + majorMinor, true)?.FullName;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? ReadAttribute(string path)
    {
        try
        {
            // Trimmed so that a trailing newline does not spoil the comparison with "0".
            return File.ReadAllText(path).Trim();
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Root holds the decoded mount point (field 4), not mountinfo's own root field.
    /// </summary>
    internal sealed record Mount(
        string Root,
        string MajorMinor,
        string FileSystem,
        string Source);
}

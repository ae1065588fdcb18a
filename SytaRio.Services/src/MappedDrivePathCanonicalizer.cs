using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// Returns a network drive's UNC spelling (<c>Z:\a.jpg</c> → <c>\\server\share\a.jpg</c>).
/// Contract: <see cref="IStoragePathCanonicalizer"/>.
/// </summary>
public sealed class MappedDrivePathCanonicalizer : IStoragePathCanonicalizer
{
    /// <summary>WNetGetConnection success code.</summary>
    private const int NoError = 0;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetGetConnectionW")]
    private static extern int WNetGetConnection(
        string lpLocalName,
        StringBuilder lpRemoteName,
        ref int lpnLength);

    /// <inheritdoc />
    public string? TryCanonicalize(string path)
    {
        // Returns null, not the input, when no rewrite applies, so callers can tell whether the
        // path was mapped.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var full = Path.GetFullPath(path);
            // Paths that are already UNC are left alone, as are local paths below, since their
            // root has no network mapping.
            if (full.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return null;
            }

            // No root? Nothing to rewrite.
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            var unc = TryGetUncPathForDriveRoot(root);
            if (string.IsNullOrWhiteSpace(unc))
            {
                return null;
            }

            // Example: root "Z:\" mapped to "\\server\share" turns "Z:\a\b.jpg" into
            // "\\server\share\a\b.jpg".
            var relative = full[root.Length..]
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Recombine: \\Server\Share + \MICRO SD
            return relative.Length == 0
                ? unc
                : $"{unc.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}{relative}";
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves a drive root via WNetGetConnection, process-cached.
    /// </summary>
    public static string? TryGetUncPathForDriveRoot(string driveRoot)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(driveRoot))
        {
            return null;
        }

        // Drive mapping is change-rare; ordinal key skips per-call culture normalization.
        return UncByDriveRoot.GetOrAdd(driveRoot, static root =>
        {
            // Local disks (C:\, D:\) are NOT network drives; WNetGetConnectionW returns C: =
            // \\tsclient\C, which would rewrite every local path into an RDP share.
            try
            {
                if (new DriveInfo(root).DriveType != DriveType.Network)
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }

            try
            {
                // WNetGetConnectionW wants the drive posed without a trailing separator.
                var localName = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // 512 characters is the buffer capacity; if the remote name is longer, the call
                // fails and null is returned rather than retrying with a larger buffer.
                var length = 512;
                var remote = new StringBuilder(length);
                var result = WNetGetConnection(localName, remote, ref length);
                return result == NoError ? remote.ToString() : null;
            }
            catch (Exception)
            {
                return null;
            }
        });
    }

    /// <summary>
    /// Process-wide cache from drive root to its UNC path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> UncByDriveRoot =
        new(StringComparer.OrdinalIgnoreCase);
}

using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SytaRio.Services;

/// <summary>
/// Moves files to the platform recycle facility (the Windows Recycle Bin via
/// <c>SHFileOperation</c>) instead of deleting them outright.
/// </summary>
internal static class ShellFileOperations
{
    /// <summary>
    /// Paths at or above this length are refused rather than passed to SHFileOperation, which uses
    /// classic MAX_PATH-limited buffers.
    /// </summary>
    private const int MaxShellPathLength = 260;

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;           // don't show a progress UI
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;        // FOF_ALLOWUNDO == recycle, not destroy
    private const ushort FOF_NOERRORUI = 0x0400;

    /// <summary>
    /// Field order and the Unicode charset must mirror the native SHFILEOPSTRUCTW layout;
    /// reordering the fields corrupts the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// The native field is a 4-byte BOOL, so it is marshalled as Bool and not as a 1-byte
        /// value.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Whether <paramref name="path"/> sits on a drive the recycle facility can
    /// actually reach. Windows sends USB sticks, network shares, FTP mounts and
    /// optical drives to a permanent-delete dialog rather than the Recycle
    /// Bin, which is exactly the sort of catastrophic surprise this guards
    /// against. On a failed or unknown lookup this returns <c>false</c>,
    /// because the caller's only other option is deletion it was asked not to
    /// make.
    /// </summary>
    public static bool CanRecycle(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var full = Path.GetFullPath(path);
            // Checked after GetFullPath, because a short relative path can expand past the limit.
            if (full.Length >= MaxShellPathLength)
            {
                return false;
            }

            var root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            if (root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // Network paths: Windows cannot recycle these reliably and falls
                // back to a permanent delete. Treated as not moveable here.
                return false;
            }

            // Only fixed drives qualify; removable, network, CD-ROM and unknown drive types all
            // return false.
            return new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Moves <paramref name="path"/> to the recycle facility, or permanently
    /// deletes it when <paramref name="permanent"/> is set. Throws rather than
    /// silently leaving the file in place, so a caller that asked to recycle
    /// always knows whether it succeeded.
    /// </summary>
    public static void Delete(string path, bool permanent)
    {
        // A missing file or blank path counts as already gone and returns without error.
        // Directories also return here, because File.Exists is false for them.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        if (permanent)
        {
            File.Delete(path);
            return;
        }

        // The Windows check is repeated even though CanRecycle already does it, so the analyzer
        // accepts the call to the windows-only method below.
        if (!OperatingSystem.IsWindows() || !CanRecycle(path))
        {
            throw new IOException(
                $"'{path}' cannot be moved to a recycle bin from this location. " +
                "Deleting it here would be permanent, which is not what was asked for.");
        }

        RecycleOnWindows(path);
    }

    [SupportedOSPlatform("windows")]
    private static void RecycleOnWindows(string path)
    {
        // pFrom is a list of paths that must end with a double null terminator.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = Path.GetFullPath(path) + '\0' + '\0',
            fFlags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI,
        };

        // A nonzero result is an error code and not a Win32 last-error value, so it is reported in
        // hex as returned.
        var result = SHFileOperation(ref op);
        if (result != 0)
        {
            throw new IOException(
                $"Windows could not move '{path}' to the Recycle Bin (SHFileOperation returned 0x{result:X}). " +
                "The file was left where it is.");
        }

        // A zero result can still mean nothing was moved, so the abort flag must be checked as
        // well.
        if (op.fAnyOperationsAborted)
        {
            throw new IOException($"Moving '{path}' to the Recycle Bin was aborted. The file was left where it is.");
        }
    }
}

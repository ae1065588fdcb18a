using System.Runtime.InteropServices;

namespace SytaRio.Services;

/// <summary>
///     Renames a file or folder without ever replacing what is already at the new path.
///     It uses the kernel's own atomic rename with a no-replace flag: renameat2 with
///     RENAME_NOREPLACE on Linux and renamex_np with RENAME_EXCL on macOS. The call is not
///     available on other platforms.
///     Native call surface:
///     - errno EEXIST (17) / EISDIR (21) / ENOTEMPTY (39 Linux, 66 macOS) = taken.
///     - errno ENOSYS (38 Linux, 78 macOS) / EOPNOTSUPP (95 Linux) / ENOTSUP (45 macOS) /
///       EINVAL (22) = not available.
///     - errno EXDEV (18) = the two paths are on different devices.
///     - any other errno, such as EPERM (1), ENOENT (2) or EACCES (13) = failed, with the
///       errno reported to the caller.
///     - windows (replacing rename only): MoveFileExW with MOVEFILE_REPLACE_EXISTING -
///       ERROR_NOT_SAME_DEVICE (17) = different volumes.
/// </summary>
internal static class NoReplaceRename
{
    /// <summary>
    /// AT_FDCWD (-100 on Linux) makes renameat2 resolve paths against the current directory. Both
    /// paths are made absolute first, so it has no effect on the result.
    /// </summary>
    private const int AtFdCwd = -100;
    private const uint RenameNoReplace = 1;
    private const uint RenameExcl = 4;

    internal const int Eperm = 1;
    internal const int Enoent = 2;
    internal const int Eacces = 13;
    private const int Eexist = 17;
    private const int Exdev = 18;
    private const int Eisdir = 21;
    private const int Einval = 22;
    private const int LinuxEnotempty = 39;
    private const int LinuxEnosys = 38;
    private const int LinuxEopnotsupp = 95;
    private const int MacEnotempty = 66;
    private const int MacEnosys = 78;
    private const int MacEnotsup = 45;

    // Test seam: when set, TryRename/TryRenameReplacing report the returned errno as though
    // the underlying native call had failed with that errno, so error paths the test
    // environment never produces on its own can be exercised.
    // Null in normal operation.
    internal static int? PretendTheCallFailedWithForTests;

    private const uint MoveFileReplaceExisting = 1;
    private const int ErrorNotSameDevice = 17;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileExW(
        string existingFileName,
        string? newFileName,
        uint flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int rename(byte[] oldPath, byte[] newPath);

    [DllImport("libc", SetLastError = true)]
    private static extern int renameat2(int oldDirectoryFd, byte[] oldPath, int newDirectoryFd, byte[] newPath, uint flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int renamex_np(byte[] fromPath, byte[] toPath, uint flags);

    internal static int NoSuchCallHere =>
        OperatingSystem.IsLinux() ? LinuxEnosys : MacEnosys;

    internal static bool ExistsOnThisPlatform =>
        OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    internal enum Outcome
    {
        Renamed,
        TheNameIsTaken,
        NotAvailableHere,
        DifferentDevices,
        Failed
    }

    internal static Outcome TryRename(string sourcePath, string targetPath, out int errorNumber)
    {
        errorNumber = 0;

        if (!ExistsOnThisPlatform)
        {
            return Outcome.NotAvailableHere;
        }

        // libc takes C strings, so each full path becomes UTF-8 with a trailing zero byte.
        var fromPath = NullTerminatedUtf8(Path.GetFullPath(sourcePath));
        var toPath = NullTerminatedUtf8(Path.GetFullPath(targetPath));

        int result;
        int callError;
        try
        {
            // A pretended errno goes through the same classification below as a real one.
            if (PretendTheCallFailedWithForTests is { } pretendError)
            {
                (result, callError) = (-1, pretendError);
            }
            else
            {
                result = OperatingSystem.IsLinux()
                    ? renameat2(AtFdCwd, fromPath, AtFdCwd, toPath, RenameNoReplace)
                    : renamex_np(fromPath, toPath, RenameExcl);
                // errno is read only on failure, because a successful call can leave an unrelated
                // earlier value behind.
                callError = result == 0 ? 0 : Marshal.GetLastPInvokeError();
            }
        }
        catch (Exception exception) when (
            exception is EntryPointNotFoundException or DllNotFoundException)
        {
            return Outcome.NotAvailableHere;
        }

        if (result == 0)
        {
            return Outcome.Renamed;
        }

        // EISDIR and ENOTEMPTY arise when the target is an existing directory, so they also mean
        // the name is taken. ENOTEMPTY differs by platform (39 on Linux, 66 on macOS).
        if (callError is Eexist or Eisdir
            || callError == (OperatingSystem.IsLinux() ? LinuxEnotempty : MacEnotempty))
        {
            return Outcome.TheNameIsTaken;
        }

        if (callError == Exdev)
        {
            return Outcome.DifferentDevices;
        }

        // EINVAL is also reported as not available, whatever its cause.
        if (callError == (OperatingSystem.IsLinux() ? LinuxEnosys : MacEnosys)
            || callError == Einval
            || callError == (OperatingSystem.IsLinux() ? LinuxEopnotsupp : MacEnotsup))
        {
            return Outcome.NotAvailableHere;
        }

        // Only Failed carries an errno; every other outcome leaves errorNumber at 0.
        errorNumber = callError;
        return Outcome.Failed;
    }

    // Renames and silently replaces whatever is already at the new path, rather than refusing.
    internal static Outcome TryRenameReplacing(string sourcePath, string targetPath, out int errorNumber)
    {
        errorNumber = 0;

        var fromPath = Path.GetFullPath(sourcePath);
        var toPath = Path.GetFullPath(targetPath);

        // Windows is handled only here; TryRename always returns NotAvailableHere there.
        if (OperatingSystem.IsWindows())
        {
            if (MoveFileExW(WindowsPaths.ExtendedIfItHasTo(fromPath),
                    WindowsPaths.ExtendedIfItHasTo(toPath), MoveFileReplaceExisting))
            {
                return Outcome.Renamed;
            }

            // ERROR_NOT_SAME_DEVICE is also 17, like EEXIST. Returning here keeps Win32 codes away
            // from the errno checks below.
            errorNumber = Marshal.GetLastWin32Error();
            return errorNumber == ErrorNotSameDevice ? Outcome.DifferentDevices : Outcome.Failed;
        }

        if (!ExistsOnThisPlatform)
        {
            return Outcome.NotAvailableHere;
        }

        int callError;
        // The seam is consulted only after the Windows branch, so it has no effect on Windows.
        if (PretendTheCallFailedWithForTests is { } pretendError)
        {
            callError = pretendError;
        }
        else
        {
            var result = rename(NullTerminatedUtf8(fromPath), NullTerminatedUtf8(toPath));
            if (result == 0)
            {
                return Outcome.Renamed;
            }
            callError = Marshal.GetLastPInvokeError();
        }

        if (callError == Exdev)
        {
            return Outcome.DifferentDevices;
        }

        errorNumber = callError;
        return Outcome.Failed;
    }

    /// <summary>
    /// For example, "/a" becomes the bytes 2F 61 00, one byte longer than its UTF-8 form.
    /// </summary>
    private static byte[] NullTerminatedUtf8(string path)
    {
        var pathBytes = System.Text.Encoding.UTF8.GetBytes(path);
        var result = new byte[pathBytes.Length + 1];
        pathBytes.CopyTo(result, 0);
        // The trailing byte is already zero-initialised.
        return result;
    }
}

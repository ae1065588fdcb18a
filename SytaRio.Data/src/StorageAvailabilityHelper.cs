using SytaRio.Core.Models;

namespace SytaRio.Data;

/// <summary>
/// Shared helpers for classifying filesystem access failures in terms of whether the
/// underlying device is reachable, so callers can share the same logic
/// without duplicating the Win32 error code table.
/// </summary>
public static class StorageAvailabilityHelper
{
    /// <summary>
    /// Returns whether the directory exists, treating any access failure as "does not exist".
    /// </summary>
    public static bool DirectoryExistsSafe(string path)
    {
        // Exceptions are swallowed here so that a probe on a vanished share or drive answers false
        // instead of ending the scan.
        try
        {
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns whether the file exists, treating any access failure as "does not exist".
    /// </summary>
    public static bool FileExistsSafe(string path)
    {
        try
        {
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when <paramref name="path"/> begins with a UNC / network
    /// prefix (<c>\\</c>), meaning the target may be a remote share that can go
    /// away independently of the local process.
    /// </summary>
    public static bool IsNetworkPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Classifies an exception thrown during directory enumeration into
    /// <see cref="FileScanStopReason.NetworkResourceUnavailable"/> or
    /// <see cref="FileScanStopReason.StorageDeviceUnavailable"/>.
    /// The <paramref name="path"/> is used only to decide whether UNC-path heuristics
    /// should apply.
    /// </summary>
    public static bool TryClassifyUnavailable(
        string path,
        Exception? ex,
        out FileScanStopReason stopReason,
        out string phase,
        out string message)
    {
        // Without an exception, the path itself decides whether a share or a local device went away.
        if (ex is null)
        {
            // A null, empty or whitespace path is not a network path, so it is reported as a
            // storage device failure.
            if (IsNetworkPath(path))
            {
                stopReason = FileScanStopReason.NetworkResourceUnavailable;
                phase = "Network resource unavailable";
                message = "Network resource became unavailable: " + path;
                return true;
            }

            // A local path that just vanished mid-run.
            stopReason = FileScanStopReason.StorageDeviceUnavailable;
            phase = "Storage device unavailable";
            message = "Storage device became unavailable: " + path;
            return true;
        }

        // The network check runs first because a missing directory or drive on a UNC path means
        // the share went away, while the same exceptions on a local path fall through to the
        // storage branch.
        if (HasNetworkUnavailableError(ex) ||
            (IsNetworkPath(path) && ex is DirectoryNotFoundException or DriveNotFoundException))
        {
            stopReason = FileScanStopReason.NetworkResourceUnavailable;
            phase = "Network resource unavailable";
            message = "Network resource became unavailable: " + path;
            return true;
        }

        if (HasStorageUnavailableError(ex))
        {
            stopReason = FileScanStopReason.StorageDeviceUnavailable;
            phase = "Storage device unavailable";
            message = "Storage device became unavailable: " + path;
            return true;
        }

        // Any other exception is left to the caller, with empty phase and message so the out
        // values are still set.
        stopReason = FileScanStopReason.None;
        phase = string.Empty;
        message = string.Empty;
        return false;
    }

    // Win32 error codes that indicate an SMB / network path is not reachable.
    private static readonly HashSet<int> NetworkUnavailableWin32Codes = new()
    {
        53,   // ERROR_BAD_NETPATH
        64,   // ERROR_NETNAME_DELETED
        67,   // ERROR_BAD_NET_NAME
        1203, // ERROR_NO_NET_OR_BAD_PATH
        1231, // ERROR_NETWORK_UNREACHABLE
    };

    // Win32 error codes that indicate a local volume is gone or un-mounted.
    private static readonly HashSet<int> StorageUnavailableWin32Codes = new()
    {
        3,  // ERROR_PATH_NOT_FOUND
        15, // ERROR_INVALID_DRIVE
        21, // ERROR_NOT_READY
        55, // ERROR_DEV_NOT_EXIST
    };

    /// <summary>
    /// Walks the exception chain looking for a Win32 error code that indicates the
    /// remote / network resource the scan is reading from is no longer reachable.
    /// </summary>
    private static bool HasNetworkUnavailableError(Exception ex)
    {
        // Recursion only passes non-null inner exceptions, so this guard matters only when a
        // caller passes null despite the non-nullable parameter.
        if (ex is null)
            return false;

        if (ex is IOException ioEx)
        {
            // The low 16 bits of the HResult carry the Win32 code: HRESULT 0x80070035 masks to
            // 0x35, which is 53 and counts as a network failure.
            var win32Code = ioEx.HResult & 0xFFFF;
            if (NetworkUnavailableWin32Codes.Contains(win32Code))
                return true;
        }

        // The check recurses into inner exceptions, so an IOException wrapped in another exception
        // type is still classified; the chain ends when InnerException is null.
        return ex.InnerException is not null && HasNetworkUnavailableError(ex.InnerException);
    }

    /// <summary>
    /// Walks the exception chain looking for a Win32 error code that indicates
    /// the local volume the scan is reading from is no longer reachable.
    /// </summary>
    private static bool HasStorageUnavailableError(Exception ex)
    {
        if (ex is null)
            return false;

        // These exception types count as storage loss whatever their error code, so on a non-UNC
        // path a missing directory always stops the scan as a device failure.
        if (ex is DriveNotFoundException or DirectoryNotFoundException)
            return true;

        if (ex is IOException ioEx)
        {
            var win32Code = ioEx.HResult & 0xFFFF;
            if (StorageUnavailableWin32Codes.Contains(win32Code))
                return true;
        }

        return ex.InnerException is not null && HasStorageUnavailableError(ex.InnerException);
    }
}

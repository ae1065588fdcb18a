/*
 * Keeps at most one folder protected from deletion by holding a Win32 handle on a hidden marker
 * file inside it, opened with delete-on-close so the marker vanishes once the handle closes. Lock,
 * Release and IsLocking all serialize on one gate object and share the current handle and folder
 * path. Lock replaces any earlier lock, while Release and Dispose close it. IsLocking reports
 * whether a path is the locked folder or one of its ancestors. On non-Windows platforms Lock
 * returns at once, so nothing is ever locked there.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace SytaRio.Services;

/// <summary>
/// Windows implementation of <see cref="IOpenFolderLockService"/>: holds a read-share handle
/// open on a hidden marker file inside the open browsing folder, so the OS reports
/// <c>ERROR_SHARING_VIOLATION</c> to a deletion attempt (Recycle Bin / Delete / Move).
/// </summary>
public sealed class OpenFolderLockService : IOpenFolderLockService, IDisposable
{
    private const string MarkerFileName = ".sytario-open";

    // ReSharper disable InconsistentNaming
    private const uint Delete = 0x00010000;
    private const uint FileReadData = 0x00000001;
    private const uint FileShareRead = 0x00000001;
    private const uint OpenAlways = 4;
    private const uint FileAttributeHidden = 0x00000002;
    /// <summary>
    /// Delete-on-close only works on a handle opened with Delete access, which is why Lock requests
    /// Delete alongside read access.
    /// </summary>
    private const uint FileFlagDeleteOnClose = 0x04000000;
    private const int ErrorSharingViolation = 32;
    // ReSharper restore InconsistentNaming

    private readonly ILogger<OpenFolderLockService> _logger;
    private readonly object _gate = new();

    private SafeFileHandle? _handle;
    private string? _lockedFolder;

    public OpenFolderLockService(ILogger<OpenFolderLockService> logger)
    {
        _logger = logger;
    }

    public void Lock(string folderPath)
    {
        if (!OperatingSystem.IsWindows())
            return;

        lock (_gate)
        {
            var normalized = Normalize(folderPath);
            var alreadyLocked = string.Equals(_lockedFolder, normalized, StringComparison.OrdinalIgnoreCase);
            if (!alreadyLocked)
                ReleaseCore();

            // A blank, unnormalizable or missing folder clears any existing lock, so Lock with
            // such a path acts like Release.
            if (string.IsNullOrWhiteSpace(normalized) || !Directory.Exists(normalized))
            {
                ReleaseCore();
                return;
            }

            try
            {
                var markerPath = Path.Combine(normalized, MarkerFileName);
                // OpenAlways creates the marker if it is absent or opens it if present; sharing
                // only reads makes other writers or deleters fail with a sharing violation.
                var handle = CreateFileW(
                    markerPath,
                    Delete | FileReadData,
                    FileShareRead,
                    IntPtr.Zero,
                    OpenAlways,
                    FileAttributeHidden | FileFlagDeleteOnClose,
                    IntPtr.Zero);

                if (handle.IsInvalid)
                {
                    // Read immediately, before any other call, because SetLastError on the import
                    // keeps this code only until the next interop call overwrites it.
                    var win32 = Marshal.GetLastWin32Error();
                    handle.Dispose();

                    // Re-locking the same folder finds the marker still held open by our own
                    // handle — keep it if that handle is still open.
                    if (alreadyLocked && win32 == ErrorSharingViolation)
                    {
                        var currentHandle = _handle;
                        if (currentHandle is not null && !currentHandle.IsClosed)
                            return;
                    }

                    ReleaseCore();
                    _logger.LogDebug("[FOLDER-LOCK] Could not lock {Folder} (win32={Error}).", normalized, win32);
                    return;
                }

                if (alreadyLocked)
                {
                    // The marker could be opened again, so the previous handle no longer held
                    // it — release it and keep the new one.
                    _logger.LogDebug(
                        "[FOLDER-LOCK] Re-locked {Folder}; the previous handle no longer held it.",
                        normalized);
                }

                // For a re-lock, the old handle is closed only after the new one opened, so the
                // folder never goes unguarded; otherwise this is a no-op after the earlier
                // release.
                ReleaseCore();
                _lockedFolder = normalized;
                _handle = handle;
                _logger.LogDebug("[FOLDER-LOCK] Locked {Folder}.", normalized);
            }
            catch (Exception ex)
            {
                ReleaseCore();
                _logger.LogDebug(ex, "[FOLDER-LOCK] Failed to lock {Folder}.", normalized);
            }
        }
    }

    public void Release()
    {
        lock (_gate)
            ReleaseCore();
    }

    /// <summary>
    /// Example: with "C:\A\B" locked, "C:\A" becomes prefix "C:\A\" and matches, while "C:\AB"
    /// becomes "C:\AB\" and does not; the added separator stops sibling-name matches.
    /// </summary>
    public bool IsLocking(string path)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(_lockedFolder))
                return false;

            var normalized = Normalize(path);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            if (string.Equals(_lockedFolder, normalized, StringComparison.OrdinalIgnoreCase))
                return true;

            var prefix = normalized.EndsWith(Path.DirectorySeparatorChar)
                ? normalized
                : normalized + Path.DirectorySeparatorChar;

            return _lockedFolder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Callers must already hold _gate. Disposal errors are swallowed so the state is always
    /// cleared.
    /// </summary>
    private void ReleaseCore()
    {
        if (_handle is not null)
        {
            try { _handle.Dispose(); }
            catch { /* best-effort */ }
            _handle = null;
        }

        _lockedFolder = null;
    }

    /// <summary>
    /// Any exception from FolderPaths.Normalize becomes null, which Lock treats as a release and
    /// IsLocking as false.
    /// </summary>
    private static string? Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            return FolderPaths.Normalize(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Goes through Release, so it takes the gate and can be called repeatedly.
    /// </summary>
    public void Dispose() => Release();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);
}

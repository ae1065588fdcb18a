using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace SytaRio.Services
{
    public sealed class UnapprovedWriteException : InvalidOperationException
    {
        public UnapprovedWriteException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// What the kernel says about a path or an open file, read through whichever libc entry
    /// point and struct layout the platform has. Every method here answers <c>null</c> rather
    /// than throwing, so the callers still do the right thing where none of this works.
    /// </summary>
    internal static partial class UnixFileFacts
    {
        /// <summary>
        /// These cache which libc entry point worked. Null means it has not been tried yet.
        /// </summary>
        private static bool? _statIsTheOne;
        private static bool? _statNeedsTheInode64Suffix;
        private static bool? _fstatIsTheOne;
        private static bool? _fstatNeedsTheInode64Suffix;
        private static int? _versionThatAnswers;

        /// <summary>
        /// The kernel's own record of a file's identity and ctime, which is what changes when a
        /// path is re-pointed at a different file.
        /// </summary>
        internal readonly record struct Identity(
            ulong Device, ulong Inode, long ChangedAtSeconds, long ChangedAtNanoseconds)
        {
            /// <summary>
            /// Identity compares only device and inode. The change time is left out, so a file
            /// edited in place still counts as the same file.
            /// </summary>
            internal bool IsTheSameFileAs(Identity other) => Device == other.Device && Inode == other.Inode;
        }

        [DllImport("libc", EntryPoint = "fstat", SetLastError = true)]
        private static extern int fstat(int descriptor, byte[] buffer);

        [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
        private static extern int fstat_INODE64(int descriptor, byte[] buffer);

        [DllImport("libc", EntryPoint = "__fxstat", SetLastError = true)]
        private static extern int __fxstat(int version, int descriptor, byte[] buffer);

        [DllImport("libc", EntryPoint = "stat", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int stat(string path, byte[] buffer);

        [DllImport("libc", EntryPoint = "stat$INODE64", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int stat_INODE64(string path, byte[] buffer);

        [DllImport("libc", EntryPoint = "__xstat", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int __xstat(int version, string path, byte[] buffer);

        /// <summary>
        /// The identity of what is behind <paramref name="handle"/>, asked of the kernel at the
        /// moment of the call. Nothing in the .NET BCL hands this over; that is the whole reason
        /// this reaches into libc at all. <c>null</c> where it cannot be read (Windows, or an
        /// unfamiliar kernel).
        /// </summary>
        internal static Identity? Of(SafeFileHandle handle)
        {
            if (OperatingSystem.IsWindows())
            {
                return null;
            }
            var referenced = false;
            try
            {
                // Taking a reference keeps the descriptor from being closed and reused by another
                // file while fstat reads it. Without it, the answer could describe an unrelated
                // file.
                handle.DangerousAddRef(ref referenced);
                if (!referenced)
                {
                    return null;
                }
                // The wrapper gets the pointer, not the size, so the buffer must be large
                // enough for any stat layout it may write.
                var buffer = new byte[256];
                // On Unix the handle value is the file descriptor number, so the cast to int
                // passes it straight to fstat.
                return TheKernelAnsweredAboutTheDescriptor((int)handle.DangerousGetHandle(), buffer)
                    ? Read(buffer)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Release only if AddRef succeeded. Releasing an unreferenced handle would
                // unbalance its count and could close it early.
                if (referenced)
                {
                    handle.DangerousRelease();
                }
            }
        }

        /// <summary>
        /// The identity of the file at <paramref name="path"/>, asked of the kernel at that
        /// moment — which is why comparing this against an <see cref="Of(SafeFileHandle)"/>
        /// taken earlier tells whether the path has been re-pointed.
        /// </summary>
        internal static Identity? Of(string path)
        {
            // An empty path returns null without calling into libc at all.
            if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                var buffer = new byte[256];
                return TheKernelAnsweredAboutThePath(path, buffer) ? Read(buffer) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Identity? Read(byte[] buffer)
        {
            // Offset 8 is where st_ino sits in every layout this reads. A zero inode is taken as a
            // failed or unfilled read, so the caller gets null rather than an identity that would
            // match any other zeroed result.
            var inode = BitConverter.ToUInt64(buffer, 8);
            if (inode == 0)
            {
                return null;
            }
            // macOS's st_dev is 32 bits, elsewhere it is read as 64 bits.
            var device = OperatingSystem.IsMacOS()
                ? BitConverter.ToUInt32(buffer, 0)
                : BitConverter.ToUInt64(buffer, 0);
            // The ctime seconds and nanoseconds sit side by side. They start at byte 64 in the
            // macOS layout and at byte 104 otherwise, so the nanoseconds are read from 72 or 112.
            var changedAt = OperatingSystem.IsMacOS() ? 64 : 104;
            return new Identity(device, inode, BitConverter.ToInt64(buffer, changedAt), BitConverter.ToInt64(buffer, changedAt + 8));
        }

        /// <summary>
        /// Whether an old glibc versioned stat wrapper answered, trying the version that
        /// answered before or else versions 1 and 0, and remembering the one that succeeded.
        /// </summary>
        private static bool TheOldGlibcAnswered(Func<int, int> call)
        {
            // Once some version has succeeded, only that one is tried again. Before that, 1 is
            // tried and then 0.
            int[] versions = _versionThatAnswers is { } recorded ? [recorded] : [1, 0];
            foreach (var version in versions)
            {
                try
                {
                    // A nonzero return means that version was refused, and the next one is tried.
                    // A thrown exception, such as a missing entry point, ends the search at once
                    // with false and records nothing.
                    if (call(version) == 0)
                    {
                        // This is stored in a static without locking. Two threads racing here can
                        // only write a version that worked for them.
                        _versionThatAnswers = version;
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Platform file-association (image handler registration)
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>No-op implementation for non-Windows platforms.</summary>
    public sealed class UnsupportedFileAssociationService : SytaRio.Core.Interfaces.IFileAssociationService
    {
        /// <summary>
        /// Every query reports false or null and every action completes immediately, so callers can
        /// use this service without checking the platform first.
        /// </summary>
        public bool IsSupported => false;
        public bool IsAssociatedWithApplication(string extension) => false;
        public string? GetCurrentHandler(string extension) => null;
        public bool IsHandlerValid(string? handler) => false;
        public Task RegisterAsync(string extension, string applicationPath, CancellationToken ct = default) => Task.CompletedTask;
        public Task UnregisterAsync(string extension, string previousHandler, CancellationToken ct = default) => Task.CompletedTask;
        public void RefreshShell() { }
    }


    internal sealed class UserSelectionFlow
    {
        public string ResolvePackId(
            SytaRio.Core.Models.LocalLlmSettings settings,
            IReadOnlyList<SytaRio.Core.Models.InstalledModelPack> installedPacks,
            string recommendedPackId)
        {
            // The order of preference is the active pack, then the user's selection, then the
            // recommended pack. Each is used only if a pack with that id is installed, matching
            // the id without regard to case. The value returned is the id as the settings or
            // caller spelled it.
            if (installedPacks.Any(pack =>
                    pack.Installed &&
                    string.Equals(pack.PackId, settings.ManagedActivePackId, StringComparison.OrdinalIgnoreCase)))
            {
                return settings.ManagedActivePackId;
            }

            if (installedPacks.Any(pack =>
                    pack.Installed &&
                    string.Equals(pack.PackId, settings.ManagedUserSelectedPackId, StringComparison.OrdinalIgnoreCase)))
            {
                return settings.ManagedUserSelectedPackId;
            }

            if (installedPacks.Any(pack =>
                    pack.Installed &&
                    string.Equals(pack.PackId, recommendedPackId, StringComparison.OrdinalIgnoreCase)))
            {
                return recommendedPackId;
            }

            // With nothing matched, the first installed pack in list order is used. If none is
            // installed, the recommended id is returned anyway, even though it is not installed.
            return installedPacks.FirstOrDefault(pack => pack.Installed)?.PackId ?? recommendedPackId;
        }
    }
}

using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace SytaRio.Services;

/// <summary>
/// Holds the source of a move open from the moment it is checked until it has been copied and removed, so that the file deleted at the end is the file that was copied.
/// </summary>
internal sealed class HeldSource : IDisposable
{
    /// <summary>
    /// <c>DELETE</c> access right.
    /// </summary>
    private const uint Delete = 0x0001_0000u;

    /// <summary>
    /// <c>GENERIC_READ</c>.
    /// </summary>
    private const uint GenericRead = 0x8000_0000u;

    /// <summary>
    /// <c>FILE_SHARE_READ</c>: others may read the file, but may neither write to it nor delete it while it is held.
    /// </summary>
    private const uint ShareRead = 0x0000_0001u;

    /// <summary>
    /// <c>OPEN_EXISTING</c>.
    /// </summary>
    private const uint OpenExisting = 3u;

    /// <summary>
    /// <c>FILE_INFO_BY_HANDLE_CLASS.FileDispositionInfo</c>.
    /// </summary>
    private const int FileDispositionInformationClass = 4;

    /// <summary>
    /// <c>COPYFILE_ALL</c>: data and metadata.
    /// </summary>
    private const uint CopyFileAll = 0x0000_000Fu;

    /// <summary>
    /// <c>FILE_INFO_BY_HANDLE_CLASS.FileBasicInfo</c>.
    /// </summary>
    private const int FileBasicInfoClass = 0;

    /// <summary>
    /// <c>FILE_NAME_NORMALIZED | VOLUME_NAME_DOS</c>.
    /// </summary>
    private const uint NameNormalizedDosVolume = 0x0000_0000u;

    /// <summary>
    /// <c>FILE_NAME_NORMALIZED | VOLUME_NAME_GUID</c>.
    /// </summary>
    private const uint NameNormalizedGuidVolume = 0x0000_0001u;

    /// <summary>
    /// <c>FILE_NAME_OPENED | VOLUME_NAME_DOS</c>.
    /// </summary>
    private const uint NameOpenedDosVolume = 0x0000_0008u;

    /// <summary>
    /// <c>ERROR_MORE_DATA</c>.
    /// </summary>
    private const int ErrorMoreData = 234;

    /// <summary>
    /// <c>ERROR_HANDLE_EOF</c>.
    /// </summary>
    private const int ErrorHandleEof = 38;

    /// <summary>
    /// <c>FILE_NAMED_STREAMS</c>: the volume supports named streams.
    /// </summary>
    private const uint FileNamedStreams = 0x0004_0000u;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, ref FileDispositionInfo information, uint size);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] path, uint size, uint flags);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass, IntPtr information, uint size);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformationByHandleW(
        SafeFileHandle file, IntPtr volumeName, uint volumeNameSize,
        out uint serialNumber, out uint maximumComponentLength, out uint flags,
        IntPtr fileSystemName, uint fileSystemNameSize);

    [DllImport("libc", SetLastError = true)]
    private static extern int fcopyfile(int from, int to, IntPtr state, uint flags);

    private readonly SafeFileHandle _handle;
    private readonly UnixFileFacts.Identity? _identityWhenHeld;
    private string _streamsWhenHeld;
    private ValueTuple<long, uint>? _windowsMetadataWhenHeld;
    internal static bool PretendTheMetadataCannotBeReadForTests;
    private const string NoStreamsHere = "<this filesystem keeps no streams>";

    /// <summary>
    /// <c>FILE_BASIC_INFO</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileBasicInfo
    {
        public long CreationTime;

        public long LastAccessTime;

        public long LastWriteTime;

        public long ChangeTime;

        public uint FileAttributes;
    }
    private bool _disposed;

    /// <summary>
    /// <c>FILE_DISPOSITION_INFO</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileDispositionInfo
    {
        /// <summary>
        /// Nonzero to delete the file when its last handle is closed.
        /// </summary>
        public byte DeleteFile;
    }

    /// <summary>What became of the source when it was to be removed.</summary>
    internal enum RemovalOutcome
    {
        /// <summary>The source was removed.</summary>
        Removed,
        /// <summary>The source is no longer the file that was copied; nothing was removed.</summary>
        NotWhatWasCopied,
        /// <summary>Removing the source failed.</summary>
        Failed
    }

    /// <summary>
    /// <c>FILE_INFO_BY_HANDLE_CLASS.FileStreamInfo</c>.
    /// </summary>
    private const int FileStreamInfo = 7;

    private HeldSource(string path, SafeFileHandle handle, long length, DateTime lastWriteUtc, UnixFileFacts.Identity? identity)
    {
        Path = path;
        _handle = handle;
        LengthWhenHeld = length;
        LastWriteWhenHeld = lastWriteUtc;
        _identityWhenHeld = identity;
    }

    /// <summary>Whether holding the source keeps others from changing or deleting it.</summary>
    public static bool HoldingPinsTheFile => OperatingSystem.IsWindows();

    /// <summary>The path the source was held at.</summary>
    public string Path { get; }

    /// <summary>The source's length when it was held.</summary>
    public long LengthWhenHeld { get; }

    /// <summary>The source's last write time (UTC) when it was held.</summary>
    public DateTime LastWriteWhenHeld { get; }

    /// <summary>Opens and holds the file at <paramref name="path"/>.</summary>
    public static HeldSource Take(string path)
    {
        // Only Windows share modes keep others out while the file is held. Elsewhere the device,
        // inode and change time are recorded so that a changed or replaced file can be detected
        // instead.
        if (OperatingSystem.IsWindows())
        {
            return TakeOnWindows(path);
        }

        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new HeldSource(path, handle, RandomAccess.GetLength(handle), File.GetLastWriteTimeUtc(handle), UnixFileFacts.Of(handle));
    }

    [SupportedOSPlatform("windows")]
    private static HeldSource TakeOnWindows(string path)
    {
        // Opened with delete access and shared for reading only, so nobody else can write to or delete the file while it is held.
        var handle = CreateFileW(
            WindowsPaths.ExtendedIfItHasTo(path),
            GenericRead | Delete,
            ShareRead,
            IntPtr.Zero,
            OpenExisting,
            0,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            // OR-ing 0x80070000 turns the Win32 error into an HRESULT in the Win32 facility, so
            // the exception type matches the error.
            throw Marshal.GetExceptionForHR(unchecked((int)0x80070000u) | error)
                ?? new IOException($"'{path}' could not be held for the move: error {error}.");
        }

        var held = new HeldSource(path, handle, RandomAccess.GetLength(handle), File.GetLastWriteTimeUtc(handle), null);
        // A null here makes the later comparison fail, so the source is then never deleted.
        held._windowsMetadataWhenHeld = held.WindowsChangeTimeAndAttributes();
        // Null when the streams could not be listed. The later stream check then always reports a
        // change.
        held._streamsWhenHeld = held.StreamsOfTheHeldFile(out var fingerprint) switch
        {
            StreamAnswer.Listed => fingerprint,
            StreamAnswer.NoSuchThingHere => NoStreamsHere,
            _ => null
        };

        return held;
    }

    /// <summary>Copies the held file to <paramref name="destinationPath"/>.</summary>
    public void CopyTo(string destinationPath)
    {
        if (OperatingSystem.IsWindows())
        {
            CopyOnWindows(destinationPath);
        }
        else if (OperatingSystem.IsMacOS())
        {
            CopyThroughFcopyfile(destinationPath);
        }
        else
        {
            CopyTheBytesAndWhatLinuxCarriesWithThem(destinationPath);
        }
    }

    /// <summary>
    /// Copies from the path the held handle currently resolves to.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void CopyOnWindows(string destinationPath)
    {
        // The copy reads from the path the handle resolves to now, not from Path, so a rename
        // after holding still copies the held file.
        var resolved = FinalPathOfTheHandle()
            ?? throw new IOException($"'{Path}' could not be resolved to the file this move is holding, so the copy was not started. Nothing was moved and the destination was left untouched.");

        // Reading is allowed by the ShareRead hold, so this second open does not conflict with it.
        File.Copy(resolved, destinationPath, overwrite: true);
    }

    /// <summary>Copies data and metadata from the held descriptor with <c>fcopyfile</c>.</summary>
    [SupportedOSPlatform("macos")]
    private void CopyThroughFcopyfile(string destinationPath)
    {
        using var destination = CreateTheCopyNoWiderThanTheOriginal(destinationPath);

        var retained = false;
        try
        {
            // The reference keeps the descriptor from being closed and its number reused while the
            // raw value is passed to fcopyfile.
            _handle.DangerousAddRef(ref retained);
            if (!retained)
            {
                throw new IOException($"'{Path}' could not be read for the copy: the hold on it could not be entered.");
            }

            if (fcopyfile((int)_handle.DangerousGetHandle(), (int)destination.SafeFileHandle.DangerousGetHandle(), IntPtr.Zero, CopyFileAll) != 0)
            {
                var error = Marshal.GetLastWin32Error();
                throw new IOException($"'{Path}' could not be copied to '{destinationPath}': errno {error}.");
            }
        }
        finally
        {
            if (retained)
            {
                _handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Copies the bytes through the held handle, then carries over the file mode, the last write time recorded when the file was held and the last access time.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    private void CopyTheBytesAndWhatLinuxCarriesWithThem(string destinationPath)
    {
        using var destination = CreateTheCopyNoWiderThanTheOriginal(destinationPath);

        // The 1 MiB buffer is read at explicit positions, so the handle's own offset is never
        // moved. The first zero-byte read marks the end of the file.
        var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            long position = 0;
            while (true)
            {
                var read = RandomAccess.Read(_handle, buffer, position);
                if (read == 0)
                {
                    break;
                }

                RandomAccess.Write(destination.SafeFileHandle, buffer.AsSpan(0, read), position);
                position += read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        File.SetUnixFileMode(destination.SafeFileHandle, File.GetUnixFileMode(_handle));

        // The write time recorded at hold is applied after writing, because writing updates it.
        // The copy therefore carries the value the source is later compared against.
        File.SetLastWriteTimeUtc(destinationPath, LastWriteWhenHeld);
        File.SetLastAccessTimeUtc(destinationPath, File.GetLastAccessTimeUtc(_handle));
    }

    /// <summary>Creates the destination with no wider permissions than the held file.</summary>
    [UnsupportedOSPlatform("windows")]
    private FileStream CreateTheCopyNoWiderThanTheOriginal(string destinationPath)
        => new(
            destinationPath,
            new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = File.GetUnixFileMode(_handle)
            });

    /// <summary>
    /// Removes the source only if it is still the file the move read from.
    /// </summary>
    public RemovalOutcome DeleteTheFileThatWasHeld(out Exception failure)
    {
        failure = null;
        try
        {
            // A closed hold can no longer prove which file it is, so nothing is deleted by name.
            if (_handle.IsClosed || _handle.IsInvalid)
            {
                return RemovalOutcome.NotWhatWasCopied;
            }

            if (!TheHeldFileStillMeasuresAsItDid())
            {
                return RemovalOutcome.NotWhatWasCopied;
            }

            // On Windows the deletion goes through the held handle, so it can only reach the file
            // that was copied, and no name check is needed.
            if (OperatingSystem.IsWindows())
            {
                return DeleteThroughTheHandle(out failure);
            }

            // Elsewhere the file is deleted by name, so the name must still lead to the held file.
            if (!TheNameStillLeadsToTheHeldFile())
            {
                return RemovalOutcome.NotWhatWasCopied;
            }

            File.Delete(Path);
            return RemovalOutcome.Removed;
        }
        catch (Exception error)
        {
            // Failures are returned, not thrown, so the caller always gets an outcome together
            // with its cause.
            failure = error;
            return RemovalOutcome.Failed;
        }
    }

    internal object WhatTheKernelCallsTheHeldFileForTests => UnixFileFacts.Of(_handle);

    internal string WhichFileTheHoldIsOnForTests
    {
        get
        {
            var facts = UnixFileFacts.Of(_handle);
            return facts is { } identity ? $"{identity.Device}:{identity.Inode}" : null;
        }
    }

    /// <summary>Lists the held file's streams as a fingerprint of names and sizes.</summary>
    [SupportedOSPlatform("windows")]
    private StreamAnswer StreamsOfTheHeldFile(out string fingerprint)
    {
        fingerprint = string.Empty;

        // The buffer starts at 8 KiB and grows fourfold on ERROR_MORE_DATA while it is under 1
        // MiB: 8K, 32K, 128K, 512K, then a final 2 MiB attempt.
        var size = 1 << 13;
        while (true)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!GetFileInformationByHandleEx(_handle, FileStreamInfo, buffer, (uint)size))
                {
                    var error = Marshal.GetLastWin32Error();

                    if (error == ErrorMoreData && size < 1 << 20)
                    {
                        size *= 4;
                        continue;
                    }

                    // ERROR_HANDLE_EOF means there are no streams. Any other error counts as "no
                    // streams" only on a volume without named-stream support; otherwise the answer
                    // is unknown and deletion is blocked.
                    return error == ErrorHandleEof ? StreamAnswer.NoSuchThingHere
                        : ThisVolumeKeepsNamedStreams() ? StreamAnswer.Unknown : StreamAnswer.NoSuchThingHere;
                }

                var listing = new StringBuilder();
                var entry = buffer;

                while (true)
                {
                    // FILE_STREAM_INFO layout: the offset to the next entry is at 0, the name
                    // length in bytes at 4, the stream size at 8, and the name at 24. The length
                    // is in bytes, so it is halved to get UTF-16 characters.
                    var next = Marshal.ReadInt32(entry);
                    var nameBytes = Marshal.ReadInt32(entry, 4);
                    var streamSize = Marshal.ReadInt64(entry, 8);

                    var name = Marshal.PtrToStringUni(entry + 24, nameBytes / 2);
                    // Each entry adds "name=size " to the fingerprint, for example "::$DATA=1234
                    // ".
                    listing.Append(name).Append('=').Append(streamSize).Append(' ');

                    // A next offset of 0 marks the last entry.
                    if (next == 0)
                    {
                        break;
                    }

                    entry += next;
                }

                fingerprint = listing.ToString();
                return StreamAnswer.Listed;
            }
            catch (Exception)
            {
                return StreamAnswer.Unknown;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>The held file's change time and attributes, or null if they cannot be read.</summary>
    [SupportedOSPlatform("windows")]
    private ValueTuple<long, uint>? WindowsChangeTimeAndAttributes()
    {
        // Returning null here makes TheHeldFileStillMeasuresAsItDid report a change, which blocks
        // deletion.
        if (PretendTheMetadataCannotBeReadForTests)
        {
            return null;
        }

        var size = Marshal.SizeOf<FileBasicInfo>();
        var buffer = Marshal.AllocHGlobal(size);

        try
        {
            if (!GetFileInformationByHandleEx(_handle, FileBasicInfoClass, buffer, (uint)size))
            {
                return null;
            }

            var info = Marshal.PtrToStructure<FileBasicInfo>(buffer);
            return (info.ChangeTime, info.FileAttributes);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Whether the held file's volume supports named streams; true when that cannot be determined.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool ThisVolumeKeepsNamedStreams()
    {
        try
        {
            if (!GetVolumeInformationByHandleW(_handle, IntPtr.Zero, 0, out _, out _, out var flags,
                    IntPtr.Zero, 0))
            {
                // When the volume cannot be asked, it is assumed to keep streams, so a failed
                // listing stays Unknown and blocks deletion.
                return true;
            }

            return (flags & FileNamedStreams) != 0;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Compares the held file's length, last write time, change time and streams with what was recorded when it was held.
    /// </summary>
    private bool TheHeldFileStillMeasuresAsItDid()
    {
        try
        {
            if (RandomAccess.GetLength(_handle) != LengthWhenHeld
                || File.GetLastWriteTimeUtc(_handle) != LastWriteWhenHeld)
                return false;

            if (OperatingSystem.IsWindows())
            {
                var metadataNow = WindowsChangeTimeAndAttributes();
                // Metadata that cannot be read, either now or at hold time, counts as a change.
                if (metadataNow is null || _windowsMetadataWhenHeld is null || metadataNow != _windowsMetadataWhenHeld)
                    return false;
            }
            else if (_identityWhenHeld is { } identityWhenHeld)
            {
                // The change time also catches edits that leave the length and write time as they
                // were. When no identity was recorded at hold, this check is skipped.
                if (UnixFileFacts.Of(_handle) is not { } identityNow
                    || identityNow.ChangedAtSeconds != identityWhenHeld.ChangedAtSeconds
                    || identityNow.ChangedAtNanoseconds != identityWhenHeld.ChangedAtNanoseconds)
                    return false;
            }

            if (!OperatingSystem.IsWindows())
                return true;

            // Null means the streams were unknown when the file was held, so deletion never
            // proceeds in that case.
            if (_streamsWhenHeld is null)
                return false;

            return StreamsOfTheHeldFile(out var fingerprint) switch
            {
                StreamAnswer.Listed => string.Equals(fingerprint, _streamsWhenHeld, StringComparison.Ordinal),
                StreamAnswer.NoSuchThingHere => string.Equals(NoStreamsHere, _streamsWhenHeld, StringComparison.Ordinal),
                _ => false
            };
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the source path still names the same file this class holds.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    private bool TheNameStillLeadsToTheHeldFile()
    {
        // The held descriptor is checked first, then a fresh open of the path. The fresh open
        // shares everything so that other holders cannot make it fail.
        if (UnixFileFacts.Of(_handle) is not { } heldNow
            || _identityWhenHeld is not { } identityWhenHeld
            || !heldNow.IsTheSameFileAs(identityWhenHeld))
        {
            return false;
        }

        SafeFileHandle underPath = null;
        try
        {
            underPath = File.OpenHandle(Path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return UnixFileFacts.Of(underPath) is { } found
                   && found.IsTheSameFileAs(heldNow);
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            underPath?.Dispose();
        }
    }

    /// <summary>Deletes the file through the handle that holds it.</summary>
    [SupportedOSPlatform("windows")]
    private RemovalOutcome DeleteThroughTheHandle(out Exception failure)
    {
        failure = null;

        var information = new FileDispositionInfo { DeleteFile = 1 };
        // The disposition only marks the file for deletion. It disappears when its last handle
        // closes, at the earliest on Dispose.
        if (SetFileInformationByHandle(_handle, FileDispositionInformationClass,
                ref information, (uint)Marshal.SizeOf<FileDispositionInfo>()))
        {
            return RemovalOutcome.Removed;
        }

        var error = Marshal.GetLastWin32Error();
        failure = Marshal.GetExceptionForHR(unchecked((int)0x80070000u) | error)
            ?? new IOException($"'{Path}' could not be deleted through the handle holding it: error {error}.");
        return RemovalOutcome.Failed;
    }

    /// <summary>The path the held handle currently resolves to, or null if it cannot be resolved.</summary>
    [SupportedOSPlatform("windows")]
    private string FinalPathOfTheHandle()
    {
        var retained = false;
        try
        {
            _handle.DangerousAddRef(ref retained);
            if (!retained)
            {
                return null;
            }

            // Tries the normalized drive-letter path, then the volume GUID path for volumes
            // without a letter, then the name as it was opened.
            foreach (var flags in new uint[] { NameNormalizedDosVolume, NameNormalizedGuidVolume, NameOpenedDosVolume })
            {
                var path = new char[1024];
                var length = GetFinalPathNameByHandleW(_handle, path, (uint)path.Length, flags);

                // When the buffer is too small, the return value is the required size including
                // the terminator.
                if (length >= path.Length)
                {
                    path = new char[length + 1];
                    length = GetFinalPathNameByHandleW(_handle, path, (uint)path.Length, flags);
                }

                // On success the length excludes the terminator. Zero means failure, and the next
                // flag set is tried.
                if (length > 0 && length < path.Length)
                {
                    return new string(path, 0, (int)length);
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (retained)
            {
                _handle.DangerousRelease();
            }
        }
    }

    public void Dispose()
    {
        // Dispose may be called more than once; only the first call closes the handle.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _handle.Dispose();
        }
        catch (Exception error)
        {
            // Close failures are logged, not thrown, so Dispose never replaces an exception
            // already in flight.
            Log.Warning(error, "The handle held on '{Path}' for a move could not be closed.", Path);
        }
    }

    /// <summary>The result of listing the held file's streams.</summary>
    private enum StreamAnswer
    {
        Listed,
        NoSuchThingHere,
        Unknown
    }
}

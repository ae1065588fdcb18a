using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace SytaRio.Services;

/// <summary>
/// Files that stand in for a target while it is rewritten (stages, backups, kept copies): they are
/// written with the protections captured from the file they replace, so publishing one does not
/// widen or narrow who may read or change the target.
/// </summary>
internal static class StandInFiles
{
    /// <summary>
    /// What is carried from a file to the files standing in for it: the Unix permission bits, or
    /// the read-only attribute on Windows. <see cref="None"/> carries nothing.
    /// </summary>
    public readonly record struct FileProtections(UnixFileMode? Mode, bool ReadOnly)
    {
        public static FileProtections None => default;

        public bool IsNone => Mode is null && !ReadOnly;

        /// <summary>Reads the protections through an open handle, so they describe the file that handle reads.</summary>
        public static FileProtections Of(SafeFileHandle handle, string path)
        {
            if (OperatingSystem.IsWindows())
            {
                return new FileProtections(null, File.GetAttributes(handle).HasFlag(FileAttributes.ReadOnly));
            }

            return new FileProtections(File.GetUnixFileMode(handle), false);
        }
    }

    public static FileProtections ProtectionsOf(string path)
    {
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return FileProtections.Of(handle, path);
    }

    /// <summary>Reads the whole file and its protections through one handle.</summary>
    public static async Task<(byte[] Bytes, FileProtections Protections)> ReadCaptureAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var protections = FileProtections.Of(stream.SafeFileHandle, path);
        var bytes = new byte[stream.Length];
        await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        return (bytes, protections);
    }

    /// <summary>
    /// Creates (or replaces) <paramref name="path"/> for writing, already carrying the Unix
    /// permission bits. The read-only attribute is not set here, since it would refuse the writes.
    /// </summary>
    public static FileStream CreateCarrying(string path, FileProtections protections)
    {
        var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        try
        {
            if (!OperatingSystem.IsWindows() && protections.Mode is { } mode)
            {
                // Set through the handle, so the process umask does not narrow the carried bits.
                File.SetUnixFileMode(stream.SafeFileHandle, mode);
            }
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        return stream;
    }

    /// <summary>Writes <paramref name="bytes"/> to <paramref name="path"/> durably, carrying <paramref name="protections"/>.</summary>
    public static async Task WriteCaptureAsync(string path, byte[] bytes, FileProtections protections, CancellationToken ct)
    {
        await using (var stream = CreateCarrying(path, protections))
        {
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }

        CarryProtectionsAgainOrThrow(path, protections);
    }

    /// <summary>
    /// Copies <paramref name="sourcePath"/> to <paramref name="destinationPath"/>, hashing the bytes
    /// as they pass. Returns the length, the lowercase SHA-256 and the source's protections, all
    /// read through the one handle the bytes came from.
    /// </summary>
    public static async Task<(long Length, string Sha256, FileProtections Protections)> CopyCapturingHashAsync(
        string sourcePath, string destinationPath, CancellationToken ct)
    {
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var protections = FileProtections.Of(source.SafeFileHandle, sourcePath);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        await using (var destination = CreateCarrying(destinationPath, protections))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                length += read;
            }

            destination.Flush(flushToDisk: true);
        }

        return (length, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), protections);
    }

    /// <summary>Puts the captured protections on <paramref name="path"/>; a failure throws.</summary>
    public static void CarryProtectionsAgainOrThrow(string path, FileProtections protections)
    {
        if (protections.IsNone)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            if (protections.ReadOnly)
            {
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            }

            return;
        }

        if (protections.Mode is { } mode)
        {
            File.SetUnixFileMode(path, mode);
        }
    }

    /// <summary>
    /// Removes a scratch file, unless a move that may have run left <paramref name="targetPath"/>
    /// missing: then the scratch may be the last copy of the file and is kept where it is.
    /// </summary>
    public static void TryDeleteScratchUnlessItMayBeTheLastCopy(
        string scratchPath, bool moveMayHaveRun, string targetPath, FileProtections? protections)
    {
        if (moveMayHaveRun && File.Exists(scratchPath) && !File.Exists(targetPath))
        {
            Log.Warning(
                "'{TargetPath}' is missing after a move that may have run, so '{ScratchPath}' is kept as what may be its last copy.",
                targetPath, scratchPath);
            return;
        }

        TryDeleteScratch(scratchPath, protections);
    }

    /// <summary>Removes a scratch file if it exists, clearing a carried read-only attribute first; failures are logged.</summary>
    public static void TryDeleteScratch(string path, FileProtections? protections = null)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            if (OperatingSystem.IsWindows() && (protections?.ReadOnly ?? true))
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
            }

            File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The scratch file '{Path}' could not be removed.", path);
        }
    }
}

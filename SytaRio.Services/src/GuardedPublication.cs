using System.Security.Cryptography;
using SytaRio.Core.Exceptions;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Publishes a finished stage over its target, and only over the file it was computed from.
/// </summary>
internal static class GuardedPublication
{
    /// <summary>Called with the target after it has been found to exist and before it is hashed.</summary>
    internal static Action<string>? AfterTargetLookForTests;

    /// <summary>Called with the stage and the target before anything is hashed.</summary>
    internal static Action<string, string>? BeforePublishingForTests;

    /// <summary>Called once, after the target has been verified and before anything is written to it.</summary>
    internal static Action<string>? BeforeMoveForTests;

    /// <summary>
    /// Publishes <paramref name="stagedPath"/> as <paramref name="targetPath"/>, held to
    /// <paramref name="expectedTargetSha256"/>.
    /// </summary>
    /// <remarks>
    /// Null publishes into a target that does not exist; if the name is taken in the meantime,
    /// the publication fails with <see cref="PublicationConflictException"/>.
    /// </remarks>
    public static async Task<PublicationReceipt> PublishAsync(
        string stagedPath, string targetPath, string? expectedTargetSha256,
        string? stagedSha256 = null, bool carryTheReplacedFilesIdentity = true,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagedPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);

        BeforePublishingForTests?.Invoke(stagedPath, targetPath);
        // The stage's hash, size and write time are read before anything moves, because after
        // publication the stage path no longer holds the file.
        stagedSha256 ??= await HashFileAsync(stagedPath, ct).ConfigureAwait(false);
        var stagedFile = new FileInfo(stagedPath);
        var stagedSize = stagedFile.Length;
        var stagedModifiedAtUtc = stagedFile.LastWriteTimeUtc;

        string? observed = null;
        if (File.Exists(targetPath))
        {
            AfterTargetLookForTests?.Invoke(targetPath);
            try { observed = await HashFileAsync(targetPath, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // The target vanished between the existence check and the read; it is treated as
                // absent, which only a null expectation accepts.
                observed = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // It exists but could not be read: it is not what was claimed.
                throw new PublicationConflictException(targetPath, expectedTargetSha256, ex);
            }
        }

        // Null matches only a target that was absent or vanished before it could be read, so an
        // existing file never passes for a free name; the hex case is ignored, since
        // Convert.ToHexString gives uppercase.
        if (!string.Equals(observed, expectedTargetSha256, StringComparison.OrdinalIgnoreCase))
            throw new PublicationConflictException(targetPath, expectedTargetSha256, observed);

        BeforeMoveForTests?.Invoke(targetPath);

        // A null expectation means the name must still be free; the exclusive publish refuses a
        // name taken after the check above.
        if (expectedTargetSha256 is null)
        {
            try
            {
                ExclusivePublication.Publish(stagedPath, targetPath);
            }
            // Taken between trusting it was free and asking for it. Only the first writer wins.
            catch (NameAlreadyTakenException ex)
            {
                throw new PublicationConflictException(targetPath, expectedTargetSha256, ex);
            }
            // Whether anything was published after any other failure is not established.
            catch (Exception ex) { throw new PublicationMoveException(targetPath, ex); }
        }
        else try
        {
            // The stage takes on the replaced file's permissions, and on one volume replaces
            // it in place.
            if (carryTheReplacedFilesIdentity)
            {
                CarryTheTargetsPermissionsToTheStage(stagedPath, targetPath);
                if (SafeWriteScratch.IsSameVolume(stagedPath, targetPath))
                {
                    // A null backup name keeps no copy of the replaced file, and metadata that
                    // cannot be merged does not fail the replacement.
                    File.Replace(stagedPath, targetPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
                    return Receipt();
                }
            }

            // Reached on another volume, or when permissions are not carried, where File.Replace
            // is not used.
            var outcome = NoReplaceRename.TryRenameReplacing(stagedPath, targetPath, out var error);
            if (outcome != NoReplaceRename.Outcome.Renamed)
            {
                // A rename across devices is reported as such; any other failure leaves
                // whether the target was replaced unknown.
                if (outcome == NoReplaceRename.Outcome.DifferentDevices)
                    throw new PublicationCannotRenameAcrossDevicesException(stagedPath, targetPath);
                throw new IOException($"'{targetPath}' could not be published by rename: error {error}. " +
                                      "Whether it was replaced is not established.");
            }
        }
        // Passed on as it is, not wrapped as a failed move.
        catch (PublicationCannotRenameAcrossDevicesException) { throw; }
        // File.Replace's outcome is never established when it throws either.
        catch (Exception ex) { throw new PublicationMoveException(targetPath, ex); }

        return Receipt();

        // The receipt describes the stage as measured before the move, not the target re-read
        // afterwards.
        PublicationReceipt Receipt() => new()
        {
            PublishedPath = targetPath,
            PublishedSha256 = stagedSha256,
            PublishedSize = stagedSize,
            PublishedModifiedAtUtc = stagedModifiedAtUtc,
            ObservedTargetSha256 = observed
        };
    }

    /// <summary>
    /// Only the mode bits are carried; the call returns at once on Windows, where
    /// File.GetUnixFileMode is unsupported.
    /// </summary>
    private static void CarryTheTargetsPermissionsToTheStage(string stagedPath, string targetPath)
    {
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(stagedPath, File.GetUnixFileMode(targetPath)); }
        // Best effort, and only that: the target is still replaced when its modes cannot be carried.
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "The permissions of '{TargetPath}' could not be carried to the file replacing it.", targetPath);
        }
    }


    /// <summary>
    /// Computes a file's SHA-256 as lowercase hex.
    /// </summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        // FileShare.Read lets other readers keep the file open while it is hashed but refuses
        // concurrent writers.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, useAsync: true);
        var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // Lowercase keeps the receipt's hashes in one form; a digest of 32 bytes gives 64
        // characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}

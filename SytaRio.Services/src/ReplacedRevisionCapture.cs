using System.Security.Cryptography;
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// The revision of the target a write is about to destroy, copied and measured before
/// the write begins.
/// </summary>
internal static class ReplacedRevisionCapture
{
    /// <summary>Set only by tests: runs after the copy is down, before it is measured.</summary>
    internal static Action<string>? BeforeMeasuringForTests;

    /// <summary>Set only by tests: runs after the basic measurement but before protections
    /// are read.</summary>
    internal static Action<string>? BeforeReadingProtectionsForTests;

    /// <summary>Set only by tests: runs immediately before the staged copy is moved into
    /// guarded custody.</summary>
    internal static Action<string>? BeforeMovingIntoCustodyForTests;

    /// <summary>Set only by tests: runs after the copy has been measured and hidden, before
    /// the capture is returned.</summary>
    internal static Action<string>? AfterCapturedForTests;

    /// <summary>
    /// Keeps a copy of the file at <paramref name="targetPath"/> and measures it.
    /// Returning means the copy is down and measured.
    /// </summary>
    public static async Task<ReplacedRevision> CaptureAsync(string targetPath, ILogger? logger, CancellationToken ct)
    {
        var copyPath = SafeWriteScratch.CreateBackupPath(targetPath);
        var copied = false;
        try
        {
            // A leftover file at the backup path is replaced, not treated as an error.
            File.Copy(targetPath, copyPath, overwrite: true);
            copied = true;
            BeforeMeasuringForTests?.Invoke(copyPath);

            var copyHash = await GuardedPublication.HashFileAsync(copyPath, ct).ConfigureAwait(false);
            var copyLength = new FileInfo(copyPath).Length;
            // Read before TryHide below, so WasHidden records the copy's own state and not the
            // hiding done here.
            var copyAttributes = TryReadAttributes(copyPath);
            // Unreadable attributes count as hidden, so a custody copy is never un-hidden on a
            // guess.
            var copyWasHidden = copyAttributes is null || copyAttributes.Value.HasFlag(FileAttributes.Hidden);

            BeforeReadingProtectionsForTests?.Invoke(copyPath);
            var protections = StandInFiles.ProtectionsOf(copyPath);

            // Hiding happens only after hashing and reading protections, so a failure to hide
            // cannot lose the measurement.
            SafeWriteScratch.TryHide(copyPath);
            AfterCapturedForTests?.Invoke(targetPath);
            return new ReplacedRevision(
                targetPath,
                copyPath,
                copyLength,
                copyHash,
                copyWasHidden,
                protections);
        }
        catch (Exception)
        {
            // Before the copy exists, only the scratch path is cleaned up. Once copied, the copy
            // is never deleted here: it is kept and its location is logged.
            if (!copied)
            {
                StandInFiles.TryDeleteScratch(copyPath);
                throw;
            }

            logger?.LogWarning(
                "The copy of '{TargetPath}' taken before replacing it could not be measured, so whether it duplicates what is there cannot be told - it is kept at '{CopyPath}'.",
                targetPath, copyPath);
            throw;
        }
    }

    /// <summary>
    /// Hands the captured revision to guarded custody. Null means there is no custody, or
    /// it gave no path for the revision. Otherwise the returned path now holds the copy.
    /// </summary>
    public static async Task<string?> HandOverToCustodyAsync(IFileWriteCustody? custody, ReplacedRevision capture, CancellationToken ct)
    {
        if (custody is null)
        {
            return null;
        }

        var custodyPath = await custody.RequestGuardedCustodyPathAsync(
            capture.TargetPath, capture.Size, capture.Sha256, ct).ConfigureAwait(false);
        // With no custody path, the copy remains hidden at CopyPath for the caller to keep or
        // report.
        if (custodyPath is null)
        {
            return null;
        }

        try
        {
            BeforeMovingIntoCustodyForTests?.Invoke(capture.TargetPath);
            // Anything already at the custody path is replaced.
            File.Move(capture.CopyPath, custodyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            try
            {
                // CancellationToken.None lets the refusal be reported even when ct is already
                // cancelled.
                await custody.RefusePublicationAsync(capture.TargetPath, ex.Message, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Reporting the refusal must not hide the exception that brought us here.
            }

            // The copy stays at CopyPath when the move fails.
            throw;
        }

        // The copy was hidden on capture; it keeps the original's visibility in custody.
        if (!capture.WasHidden) StopHiding(custodyPath);
        return custodyPath;
    }

    /// <summary>
    /// How an attempt to remove the captured target turned out.
    /// </summary>
    public enum RemovalOutcome
    {
        Removed,
        NotThatRevision,
        CouldNotCheck,
        Unknown,
    }

    /// <summary>
    /// Removes the target after confirming the captured revision is still present, so that
    /// what is removed is what was read.
    /// </summary>
    public static async Task<RemovalOutcome> DeleteIfStillTheCapturedRevisionAsync(ReplacedRevision capture, ILogger? logger, CancellationToken ct)
    {
        try
        {
            // FileShare.Delete keeps other writers out while the bytes are hashed and the file is
            // removed, so the hash describes the revision that is deleted.
            await using var exclusive = new FileStream(
                capture.TargetPath, FileMode.Open, FileAccess.Read, FileShare.Delete,
                bufferSize: 64 * 1024, useAsync: true);
            var hash = await SHA256.HashDataAsync(exclusive, ct).ConfigureAwait(false);
            // The comparison ignores case, so capture.Sha256 may be stored in either case.
            if (!string.Equals(Convert.ToHexString(hash).ToLowerInvariant(), capture.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Someone else's file now; leave it.
                return RemovalOutcome.NotThatRevision;
            }

            try
            {
                File.Delete(capture.TargetPath);
                return RemovalOutcome.Removed;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger?.LogWarning(ex,
                    "Removing '{Path}' failed, and whether it is still there is not known.",
                    capture.TargetPath);
                return RemovalOutcome.Unknown;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cannot confirm, so the file is left alone.
            logger?.LogInformation(ex,
                "'{Path}' could not be checked before removing it, so it was left alone.",
                capture.TargetPath);
            // CouldNotCheck means no removal was attempted, and the file is untouched. Unknown
            // means the delete itself failed.
            return RemovalOutcome.CouldNotCheck;
        }
    }

    /// <summary>
    /// Says where a copy that will not be handed on is kept. Nothing is said when
    /// nothing is at the copy path.
    /// </summary>
    public static void KeepAndSayWhereItIs(string targetPath, string copyPath, ILogger? logger)
    {
        // A missing copy leaves nothing to report, so nothing is logged.
        if (!File.Exists(copyPath))
        {
            return;
        }

        logger?.LogWarning(
            "The copy taken of '{TargetPath}' before replacing it is kept at '{CopyPath}'. Whether it duplicates what is at that path now is not something this can tell, and nothing else knows the copy is there.",
            targetPath, copyPath);
    }

    /// <summary>
    /// Clears the hidden attribute of the file at <paramref name="path"/>.
    /// Best-effort: leaving the file hidden does not damage it.
    /// </summary>
    public static void StopHiding(string path)
    {
        try
        {
            // Only the Hidden flag is cleared. Other attributes are written back unchanged.
            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.Hidden))
            {
                File.SetAttributes(path, attributes & ~FileAttributes.Hidden);
            }
        }
        catch (Exception)
        {
            // Left hidden.
        }
    }

    private static FileAttributes? TryReadAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (Exception)
        {
            return null;
        }
    }
}

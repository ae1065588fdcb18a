using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Engine;
using SytaRio.Core.Exceptions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Services.MetadataBlocks;

namespace SytaRio.Services;

/// <summary>
/// Implements <see cref="IMetadataBlockService"/> over the JPEG/PNG block readers and XMP sidecars,
/// publishing rewritten files through a guarded replace that the journal can take custody of.
/// </summary>
public sealed class MetadataBlockService(ILogger<MetadataBlockService>? logger = null) : IMetadataBlockService
{
    /// <summary>
    /// The kind strings are stored inside the baseline payload and read back on restore to pick the
    /// sidecar naming, so changing either value stops older baselines from restoring to the name
    /// they were taken from.
    /// </summary>
    private const string CanonicalSidecarKind = "xmp";
    private const string AppendedSidecarKind = "xmp.appended";

    // Test hook, fired just before the copy of the file as it was read is written.
    internal static Action<string>? BeforeKeepingTheCopyForTests;

    // Test hook, fired just before the rebuilt file is published.
    internal static Action<string>? BeforePublishingTheRebuildForTests;

    /// <summary>
    /// Only the extension decides the format; nothing in the file is read. A null, empty or
    /// whitespace path, or an extension not listed, gives None, which callers treat as having no
    /// baseline.
    /// </summary>
    public MetadataBlockFormat ResolveFormat(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return MetadataBlockFormat.None;

        var extension = Path.GetExtension(filePath);
        if (string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase))
            return MetadataBlockFormat.Jpeg;
        if (string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase))
            return MetadataBlockFormat.Png;
        // RAW and video masters are never rewritten here; their metadata lives in an XMP sidecar
        // beside them.
        if (MediaFileSupport.IsRawPath(filePath) || MediaFileSupport.IsVideoPath(filePath))
            return MetadataBlockFormat.Xmp;

        return MetadataBlockFormat.None;
    }

    public async Task<MetadataBlockExtraction?> ExtractAsync(string filePath, CancellationToken ct = default)
    {
        var format = ResolveFormat(filePath);
        if (format == MetadataBlockFormat.None) return null;

        try
        {
            // For XMP the blocks come from the sidecar, not the master, and a master with no
            // sidecar gives an empty list, so the baseline still exists with a block count of
            // zero.
            var blocks = format == MetadataBlockFormat.Xmp
                ? await ExtractSidecarAsync(filePath, ct).ConfigureAwait(false)
                : await ExtractFromFileAsync(filePath, format, ct).ConfigureAwait(false);

            return new MetadataBlockExtraction
            {
                Format = format,
                Payload = MetadataBlockContainer.Write(format, blocks),
                BlockCount = blocks.Count
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on rather than turned into a null baseline, so a cancelled
            // scan is not mistaken for an unreadable file.
            throw;
        }
        catch (Exception)
        {
            // A file that cannot be read has no baseline; that is reported by the caller, not raised.
            return null;
        }
    }

    public async Task<MetadataBlockRestoreResult> RestoreAsync(
        string filePath,
        ReadOnlyMemory<byte> payload,
        IFileWriteCustody? custody = null,
        bool safeWrites = false,
        string? approvedSha256 = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The catalog's access to the file is held for the whole restore, covering the read, the
        // rebuild and the publication, and is released only when this method returns.
        await using var access = await CatalogWorkAccess.AcquireFilesAsync([filePath], ct).ConfigureAwait(false);

        // The payload is read again here rather than trusted from the caller: a damaged copy must
        // not be able to write garbage into the file.
        if (!MetadataBlockContainer.TryRead(payload.Span, out var format, out var blocks, out var version))
            throw new InvalidOperationException("The stored metadata baseline could not be read.");
        // A baseline taken as PNG cannot be rebuilt into a JPEG or put into a sidecar, so a file
        // whose extension now resolves to another format is refused before anything is read.
        if (format != ResolveFormat(filePath))
            throw new InvalidOperationException("The stored metadata baseline was taken from a different format.");

        if (format == MetadataBlockFormat.Xmp)
            return await RestoreSidecarAsync(filePath, payload, blocks, custody, approvedSha256, ct).ConfigureAwait(false);

        // What is there now. The rebuild works from what the file is, every block left alone,
        // which is what lets this be the inverse of an edit that only ever changed one of them.
        var (currentBytes, protections) = await StandInFiles.ReadCaptureAsync(filePath, ct).ConfigureAwait(false);
        // This hash is both the approval check below and the revision the guarded publication must
        // still find at the path, so the check and the write are made against the same bytes.
        var capturedSha256 = Sha256Of(currentBytes);

        // The file can have changed since the work being undone was selected. Refusing now is a
        // refusal to undo work that is no longer there, made here rather than left to the
        // publication check further down.
        if (approvedSha256 is not null
            && !string.Equals(approvedSha256, capturedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return NotThatRevisionAnyMore(filePath);
        }

        // Already exactly that, so there is no file to write.
        if (await AlreadyCarriesTheBaselineAsync(currentBytes, format, payload, ct).ConfigureAwait(false))
            return new MetadataBlockRestoreResult(MetadataBlockRestoreOutcome.Unchanged);

        // The blocks of the baseline are put back into the file as it is now; the rest of the
        // file stands.
        var rebuilt = format == MetadataBlockFormat.Jpeg
            ? JpegMetadataBlocks.Rebuild(currentBytes, blocks, everyMetadataSegment: version == 1)
            : PngMetadataBlocks.Rebuild(currentBytes, blocks);

        return await ReplaceInPlaceAsync(
            filePath, currentBytes, capturedSha256, protections, rebuilt, custody, safeWrites, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the serialized form of the current blocks with the payload byte for byte, so any
    /// difference in order or content counts as not carrying the baseline.
    /// </summary>
    private static async Task<bool> AlreadyCarriesTheBaselineAsync(
        byte[] currentBytes,
        MetadataBlockFormat format,
        ReadOnlyMemory<byte> payload,
        CancellationToken ct)
    {
        try
        {
            using var stream = new MemoryStream(currentBytes, writable: false);
            var blocks = format == MetadataBlockFormat.Jpeg
                ? await JpegMetadataBlocks.ExtractAsync(stream, ct).ConfigureAwait(false)
                : await PngMetadataBlocks.ExtractAsync(stream, ct).ConfigureAwait(false);

            return MetadataBlockContainer.Write(format, blocks).AsSpan().SequenceEqual(payload.Span);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // A file whose blocks cannot be parsed is treated as different, which sends it on to
            // the rebuild rather than reporting it as unchanged.
            return false;
        }
    }

    /// <summary>
    /// Refusal for the case where the file is no longer the revision the restore was approved
    /// against, so nothing was written.
    /// </summary>
    private static MetadataBlockRestoreResult NotThatRevisionAnyMore(string path)
    {
        return new MetadataBlockRestoreResult(
            MetadataBlockRestoreOutcome.Superseded,
            $"'{Path.GetFileName(path)}' is not the revision this restore was about any more, so nothing was written.");
    }

    private static async Task<List<MetadataBlockContainer.Block>> ExtractFromFileAsync(
        string filePath, MetadataBlockFormat format, CancellationToken ct)
    {
        // Read, Write and Delete sharing lets the baseline be taken while another process has the
        // file open, at the cost that the bytes may be mid-write.
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 32768,
            useAsync: true);

        return format == MetadataBlockFormat.Jpeg
            ? await JpegMetadataBlocks.ExtractAsync(stream, ct).ConfigureAwait(false)
            : await PngMetadataBlocks.ExtractAsync(stream, ct).ConfigureAwait(false);
    }

    private static async Task<List<MetadataBlockContainer.Block>> ExtractSidecarAsync(string masterPath, CancellationToken ct)
    {
        var (sidecarPath, kind) = ResolveExistingSidecar(masterPath);
        // Zero blocks is what a master with no sidecar yields; on restore that means the sidecar
        // is to be removed, not written.
        if (sidecarPath is null) return [];

        return
        [
            new MetadataBlockContainer.Block(kind, await File.ReadAllBytesAsync(sidecarPath, ct).ConfigureAwait(false))
        ];
    }

    /// <summary>
    /// Puts the sidecar of the baseline back beside the master.
    /// </summary>
    /// <remarks>
    /// Every sidecar beside the master is captured and handed to the journal before anything
    /// changes. Sidecars other than the one the baseline names are then removed, provided they
    /// are still the revision captured, and the baseline's sidecar is published last. Every
    /// capture the journal took no custody of is kept aside on the way out.
    /// </remarks>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "The stream is handed to CreateCarrying, whose failure path closes it; in the success path it is closed once the write through it completes.")]
    private async Task<MetadataBlockRestoreResult> RestoreSidecarAsync(
        string masterPath,
        ReadOnlyMemory<byte> payload,
        IReadOnlyList<MetadataBlockContainer.Block> blocks,
        IFileWriteCustody? custody,
        string? approvedSha256,
        CancellationToken ct)
    {
        // The master is checked before anything here is captured or written. Refusing now is a
        // refusal to undo work that is no longer there.
        if (approvedSha256 is not null
            && !string.Equals(
                await TryHashAsync(masterPath, ct).ConfigureAwait(false),
                approvedSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            return NotThatRevisionAnyMore(masterPath);
        }

        // Already exactly that, so there is nothing to write.
        var currentBlocks = await ExtractSidecarAsync(masterPath, ct).ConfigureAwait(false);
        // The comparison serializes the current sidecar the same way ExtractAsync did, so a
        // sidecar identical in both content and naming kind compares equal.
        if (MetadataBlockContainer.Write(MetadataBlockFormat.Xmp, currentBlocks).AsSpan().SequenceEqual(payload.Span))
            return new MetadataBlockRestoreResult(MetadataBlockRestoreOutcome.Unchanged);

        // The sidecar the baseline is written to, named after the kind it was taken from.
        var targetPath = blocks.Count is 0
            ? null
            : SidecarPaths.PathFor(
                masterPath,
                blocks[0].Kind == AppendedSidecarKind ? SidecarNaming.Appended : SidecarNaming.Canonical);

        // Every sidecar that would be touched, gathered and put in the journal's keeping before
        // any of them changes. A restore is itself a write over an existing file, so it has to be
        // undoable, and the copy this takes is what undo puts back.
        var existingPath = blocks.Count is 0 ? ResolveExistingSidecar(masterPath).path : null;
        // With an empty baseline only the primary sidecar is captured and removed. With a sidecar
        // to write, every sidecar found beside the master is captured, so a sidecar under the
        // other naming is removed too and only the target is left.
        var paths = blocks.Count is 0
            ? existingPath is null ? new List<string>() : new List<string> { existingPath }
            : SidecarLocator.FindAll(masterPath).Select(found => found.Path).ToList();

        var work = new List<SidecarWork>();
        var somethingChanged = false;
        var createdTheFile = false;

        try
        {
            foreach (var path in paths)
            {
                // Each capture is added to the work list before it is handed to custody, so the
                // finally block below still sees it, and keeps its copy aside, if the hand-over
                // throws.
                var capture = await ReplacedRevisionCapture.CaptureAsync(path, logger, ct).ConfigureAwait(false);
                var entry = new SidecarWork(capture);
                work.Add(entry);

                entry.CustodyPath = await ReplacedRevisionCapture.HandOverToCustodyAsync(custody, capture, ct)
                    .ConfigureAwait(false);
            }

            // Every sidecar other than the target is removed, as long as it is still the revision
            // captured above; the target itself is overwritten further down.
            foreach (var entry in work.Where(entry =>
                         !string.Equals(entry.Capture.TargetPath, targetPath, StringComparison.OrdinalIgnoreCase)))
            {
                // A sidecar that no longer matches its captured hash is left alone; this restore
                // was only approved for the revision it captured.
                var removal = await ReplacedRevisionCapture.DeleteIfStillTheCapturedRevisionAsync(
                    entry.Capture, logger, ct).ConfigureAwait(false);

                if (removal is not ReplacedRevisionCapture.RemovalOutcome.Removed)
                {
                    // Either another process is writing into this sidecar right now, or the
                    // removal failed part way through and whether it is still there is not
                    // known. The copy already taken stands either way.
                    if (removal is ReplacedRevisionCapture.RemovalOutcome.Unknown)
                    {
                        entry.OutcomeUnknown = true;
                        // Confirmed is set so the finally block does not withdraw the hand-over:
                        // the sidecar may already be gone, and the journal's copy may be the only
                        // one left.
                        entry.Confirmed = true;

                        return new MetadataBlockRestoreResult(
                            MetadataBlockRestoreOutcome.Failure,
                            $"Removing '{Path.GetFileName(entry.Capture.TargetPath)}' failed part way, and whether it is still there is not known. {WhereTheCopyIs(entry)}");
                    }

                    // With nothing changed yet this reports Superseded; after an earlier removal
                    // it reports SomeStanding.
                    return PartlyDone(somethingChanged, entry.Capture.TargetPath, null, work, createdTheFile);
                }

                // Journalled as soon as the removal happened: an undo that has to bring it back
                // needs to know the sidecar existed.
                somethingChanged = true;

                entry.Changed = true;
                entry.Confirmed = true;

                if (entry.CustodyPath is not null)
                {
                    // A custody path is only set when custody accepted the hand-over, so custody
                    // is not null here.
                    var outcome = await custody!.ConfirmCustodyAsync(
                        entry.Capture.TargetPath,
                        ReceiptForRemoval(entry.Capture),
                        entry.Capture.Sha256,
                        CancellationToken.None).ConfigureAwait(false);

                    entry.Recorded = outcome.Verdict is CustodyVerdict.TheCopyIsKept;
                    // Custody may move the copy on confirming; the path it returns replaces the
                    // one from the hand-over, which ThereIsStillACopy and the messages rely on.
                    entry.CustodyPath = outcome.CopyPath ?? entry.CustodyPath;
                }
            }

            // An empty baseline ends here once every other sidecar is gone; nothing is published.
            if (targetPath is null)
            {
                return new MetadataBlockRestoreResult(MetadataBlockRestoreOutcome.Restored);
            }

            // The captured entry for the target, if there was one, supplies its protections and
            // the revision the publication must still find there.
            var targetEntry = work.FirstOrDefault(entry =>
                string.Equals(entry.Capture.TargetPath, targetPath, StringComparison.OrdinalIgnoreCase));
            var capturedProtections = targetEntry?.Capture.Protections ?? StandInFiles.FileProtections.None;

            var temporaryPath = SafeWriteScratch.CreateWritePath(targetPath);
            var publishMayHaveRun = false;

            try
            {
                // The temporary file carries the captured file's protections, or none when the
                // target is being created.
                await using (var stream = StandInFiles.CreateCarrying(temporaryPath, capturedProtections))
                {
                    await stream.WriteAsync(blocks[0].Payload, ct).ConfigureAwait(false);
                }

                // No sidecar was captured at the target, so this publication creates the file and
                // whatever turns up there meanwhile must not be taken for an approved one.
                if (targetEntry is null)
                {
                    // Called before publishing, so a file that appears at the target between now
                    // and the move is not treated as one approved for replacement.
                    custody?.RefuseCreatingSomethingApprovedAsExisting(targetPath);
                }

                var receipt = await GuardedPublication.PublishAsync(
                    temporaryPath,
                    targetPath,
                    expectedTargetSha256: targetEntry?.Capture.Sha256,
                    stagedSha256: null,
                    true,
                    ct).ConfigureAwait(false);

                somethingChanged = true;

                if (targetEntry is not null)
                {
                    targetEntry.Changed = true;
                }
                else
                {
                    createdTheFile = true;
                }

                if (targetEntry?.CustodyPath is not null)
                {
                    // Confirmed is set before the call so a throwing ConfirmCustodyAsync does not
                    // lead the finally block to tell custody that nothing was published over a
                    // sidecar that was in fact replaced.
                    targetEntry.Confirmed = true;

                    var custodyOutcome = await custody!.ConfirmCustodyAsync(
                        targetPath,
                        receipt,
                        targetEntry.Capture.Sha256,
                        CancellationToken.None).ConfigureAwait(false);

                    targetEntry.Recorded = custodyOutcome.Verdict is CustodyVerdict.TheCopyIsKept;
                    targetEntry.CustodyPath = custodyOutcome.CopyPath ?? targetEntry.CustodyPath;
                }
                else if (targetEntry is null && custody is not null)
                {
                    // Created rather than changed: there was nothing here to capture, so the
                    // journal is told that a file came into being.
                    await custody.RecordCreatedAsync(targetPath, receipt, CancellationToken.None)
                        .ConfigureAwait(false);
                }

                return new MetadataBlockRestoreResult(MetadataBlockRestoreOutcome.Restored);
            }
            catch (PublicationConflictException ex)
            {
                // The sidecar there is not the one this restore was about. A restore that had
                // already done real work reports what that left behind instead.
                logger?.LogInformation("The sidecar at '{Path}' was not the one this restore was about: {Reason}", targetPath, ex.Message);

                return PartlyDone(somethingChanged, targetPath, null, work, createdTheFile);
            }
            catch (PublicationMoveException)
            {
                // Whether the destination was replaced is not known, so the entry is marked as
                // such rather than recorded.
                publishMayHaveRun = true;

                if (targetEntry is not null)
                {
                    targetEntry.OutcomeUnknown = true;
                    targetEntry.Confirmed = true;
                }

                return new MetadataBlockRestoreResult(
                    MetadataBlockRestoreOutcome.Failure,
                    $"Writing '{Path.GetFileName(targetPath)}' failed while it was being put in place, and what is at that path now is not known.");
            }
            finally
            {
                StandInFiles.TryDeleteScratchUnlessItMayBeTheLastCopy(
                    temporaryPath, publishMayHaveRun, targetPath, protections: capturedProtections);
            }
        }
        catch (Exception ex) when (somethingChanged && ex is not PartialRestoreException)
        {
            // The removals before this point are already real, and letting the exception simply
            // carry past the caller would read as nothing having been done at all. Typed, so the
            // caller reports it in those terms.
            throw new PartialRestoreException(new MetadataBlockRestoreResult(
                MetadataBlockRestoreOutcome.SomeStanding,
                $"Part of this was put back and then it stopped: {ex.Message}. " +
                $"What was already changed stands, {WhatCanBeDoneAboutIt(work, createdTheFile)}"), ex);
        }
        finally
        {
            // On every path out of this method, each sidecar whose copy the journal took no
            // custody of is kept aside, and each hand-over that was never confirmed is withdrawn.
            foreach (var entry in work)
            {
                try
                {
                    // A capture with no custody path was never handed to the journal, so its copy
                    // is only in the recovery location and its path is logged for someone to find.
                    if (entry.CustodyPath is null)
                    {
                        // The capture put the copy of these aside, which is where it is kept when
                        // the journal took no custody of it.
                        ReplacedRevisionCapture.KeepAndSayWhereItIs(
                            entry.Capture.TargetPath, entry.Capture.CopyPath, logger);
                        continue;
                    }

                    // A hand-over that was neither confirmed nor marked unknown is withdrawn, so
                    // custody does not keep a pending copy for a file that was never touched.
                    if (!entry.Confirmed)
                    {
                        await SayNothingWasPublishedAsync(custody, entry.Capture, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Could not finish the journal's record for '{Path}'.",
                        entry.Capture.TargetPath);
                }
            }
        }
    }

    /// <summary>
    /// Undo is offered only if at least one sidecar changed, every changed one was recorded, and no
    /// file was created, since undo cannot take a creation back.
    /// </summary>
    private static bool UndoCanBeOffered(List<SidecarWork> work, bool created)
        => !created
           && work.Any(entry => entry.Changed)
           && work.Where(entry => entry.Changed).All(entry => entry.Recorded);

    /// <summary>Work one sidecar has had done, in the order it is owed to the journal.</summary>
    private sealed class SidecarWork(ReplacedRevision capture)
    {
        public ReplacedRevision Capture { get; } = capture;

        public string? CustodyPath { get; set; }

        /// <summary>Whether the journal has been told what became of this sidecar.</summary>
        public bool Confirmed { get; set; }

        public bool Changed { get; set; }

        public bool Recorded { get; set; }

        /// <summary>Whether what is at this sidecar's path after a failed step is not known.</summary>
        public bool OutcomeUnknown { get; set; }
    }

    /// <summary>
    /// Reports a restore that stopped having done something, with what it did and what can be
    /// done about it - or, when nothing was changed yet, that nothing was written.
    /// </summary>
    private static MetadataBlockRestoreResult PartlyDone(
        bool somethingChanged, string path, string? because,
        List<SidecarWork> work, bool created)
    {
        var reason = because ?? $"'{Path.GetFileName(path)}' is not the revision this restore was about any more";
        return somethingChanged
            ? new MetadataBlockRestoreResult(
                MetadataBlockRestoreOutcome.SomeStanding,
                $"Part of this was put back and part was not: {reason}. What was already changed stands, " +
                $"{WhatCanBeDoneAboutIt(work, created)}")
            : new MetadataBlockRestoreResult(MetadataBlockRestoreOutcome.Superseded, $"{reason}, so nothing was written.");
    }

    private static string WhereTheCopyIs(SidecarWork entry)
    {
        return entry.CustodyPath is not null
            ? "The copy of it is in the journal either way."
            : $"The copy of it is kept at '{entry.Capture.CopyPath}' either way - the journal took no custody of it, so nothing else knows it is there.";
    }

    /// <summary>
    /// Says what can still be done about a restore that stopped part way.
    /// </summary>
    private static string WhatCanBeDoneAboutIt(List<SidecarWork> work, bool created)
    {
        // Only when nothing was created and every change is on the journal's record.
        if (UndoCanBeOffered(work, created)) return "and the journal can undo it.";

        // Some changed sidecar still has its copy, in the journal's keeping or in the recovery folder.
        if (work.Where(entry => entry.Changed).Any(ThereIsStillACopy))
        {
            return "and the journal's record of it is not complete, so it cannot be undone from there - the copies it took are kept.";
        }

        // Copies were taken, but none of what changed still has one.
        if (work.Count is not 0)
            return "and no copy of what it changed is left to put back.";

        // Created a file: there was nothing to take a copy of.
        return "and there is nothing to undo it from: this created a file where there was none, and undo does not take a creation back.";
    }

    private static bool ThereIsStillACopy(SidecarWork entry)
    {
        try
        {
            return File.Exists(entry.CustodyPath ?? entry.Capture.CopyPath);
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The removal is recorded as a publication of an empty file: its hash is that of zero bytes,
    /// its size 0, and RemovedTheFile tells the journal the path is now absent.
    /// </summary>
    private static PublicationReceipt ReceiptForRemoval(ReplacedRevision capture) => new()
    {
        PublishedPath = capture.TargetPath,
        PublishedSha256 = Sha256Of(ReadOnlySpan<byte>.Empty),
        PublishedSize = 0,
        PublishedModifiedAtUtc = DateTime.UtcNow,
        ObservedTargetSha256 = capture.Sha256,
        RemovedTheFile = true
    };

    /// <summary>
    /// Tells the custody that nothing was published over a captured sidecar. A no-op when there
    /// is no custody.
    /// </summary>
    private static async Task SayNothingWasPublishedAsync(
        IFileWriteCustody? custody, ReplacedRevision capture, CancellationToken ct)
    {
        // With no custody there is no pending hand-over to withdraw.
        if (custody is null) return;

        await custody.RefusePublicationAsync(
            capture.TargetPath,
            $"'{Path.GetFileName(capture.TargetPath)}' is not the revision this restore was about any more.",
            keepCopy: true,
            CancellationToken.None).ConfigureAwait(false);
    }

    private static async Task<string?> TryHashAsync(string path, CancellationToken ct)
    {
        try
        {
            // A null hash never equals an approved hash, so a master that is missing or unreadable
            // is refused as superseded.
            return await GuardedPublication.HashFileAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing there (or nothing there that could be read): the same condition as the
            // guarded write's own check, which runs later on the same approval.
            return null;
        }
    }

    private async Task<MetadataBlockRestoreResult> ReplaceInPlaceAsync(
        string filePath,
        byte[] capturedBytes,
        string capturedSha256,
        StandInFiles.FileProtections protections,
        byte[] rebuilt,
        IFileWriteCustody? custody,
        bool safeWrites,
        CancellationToken ct)
    {
        var tempDirectoryPath = ResolveTempDirectory(filePath, safeWrites);
        // Safe writes keep the scratch file beside the target; otherwise it goes to the catalog's
        // sidecar directory, named by stem, a fresh GUID and the original extension, so parallel
        // restores of one file do not collide.
        var tempPath = safeWrites
            ? SafeWriteScratch.CreateWritePath(filePath)
            : Path.Combine(tempDirectoryPath, $"{Path.GetFileNameWithoutExtension(filePath)}.restore.{Guid.NewGuid():N}{Path.GetExtension(filePath)}");

        // Custody is asked for a location up front, so the copy of the file as read is written
        // straight into the journal's keeping and not moved there later.
        var custodyPath = custody is null
            ? null
            : await custody.RequestGuardedCustodyPathAsync(filePath, capturedBytes.LongLength, capturedSha256, ct).ConfigureAwait(false);

        var backupPath = custodyPath
            ?? (safeWrites
                ? SafeWriteScratch.CreateBackupPath(filePath)
                : Path.Combine(tempDirectoryPath, $"{Path.GetFileNameWithoutExtension(filePath)}.restore-backup.{Guid.NewGuid():N}{Path.GetExtension(filePath)}"));

        var published = false;
        var moveMayHaveRun = false;

        try
        {
            // The copy of what was read is written regardless of cancellation, so it is never
            // left half-written.
            BeforeKeepingTheCopyForTests?.Invoke(filePath);
            // Taken before the rebuild is written or published, so a failure anywhere after this
            // still leaves the pre-restore bytes on disk.
            await StandInFiles.WriteCaptureAsync(backupPath, capturedBytes, protections, CancellationToken.None).ConfigureAwait(false);
            if (custodyPath is null && safeWrites)
            {
                SafeWriteScratch.TryHide(backupPath);
            }

            await using (var stream = StandInFiles.CreateCarrying(tempPath, protections))
            {
                await stream.WriteAsync(rebuilt, ct).ConfigureAwait(false);
            }

            BeforePublishingTheRebuildForTests?.Invoke(filePath);
            PublicationReceipt receipt;
            try
            {
                receipt = await GuardedPublication.PublishAsync(
                    tempPath,
                    filePath,
                    expectedTargetSha256: capturedSha256,
                    stagedSha256: Sha256Of(rebuilt),
                    true,
                    ct).ConfigureAwait(false);
            }
            catch (PublicationMoveException ex)
            {
                // The backup is then kept and the scratch file is not deleted, because either may
                // be the only good copy.
                moveMayHaveRun = true;
                return new MetadataBlockRestoreResult(
                    MetadataBlockRestoreOutcome.Failure,
                    $"Writing '{Path.GetFileName(filePath)}' failed while it was being put in place, and what is at that path now is not known: {ex.Message}");
            }
            catch (PublicationConflictException ex)
            {
                // The file changed after this view of it was taken. Leaving the journal's
                // request where it is would hold its copy against a file no movement ever touched.
                if (custody is not null && custodyPath is not null)
                    await custody.RefusePublicationAsync(filePath, ex.Message, keepCopy: true, CancellationToken.None).ConfigureAwait(false);
                return NotThatRevisionAnyMore(filePath);
            }

            published = true;
            if (custody is not null && custodyPath is not null)
            {
                await custody.ConfirmCustodyAsync(filePath, receipt, capturedSha256, CancellationToken.None).ConfigureAwait(false);
            }

            return new MetadataBlockRestoreResult(MetadataBlockRestoreOutcome.Restored);
        }
        catch (Exception ex) when (published && ex is not PartialRestoreException)
        {
            // The file has been returned to its baseline already, and only recording that has
            // failed, so the record is left incomplete.
            throw new PartialRestoreException(new MetadataBlockRestoreResult(
                MetadataBlockRestoreOutcome.SomeStanding,
                $"'{Path.GetFileName(filePath)}' was put back and recording it failed: {ex.Message}. " +
                "The file is the baseline; the journal's record of it is not complete."), ex);
        }
        catch (Exception ex)
        {
            // After a move that may have run, the request is not withdrawn: the journal's copy may
            // be all that is left of the file.
            if (!published && !moveMayHaveRun && custody is not null && custodyPath is not null)
            {
                await custody.RefusePublicationAsync(filePath, ex.Message, keepCopy: true, CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
        finally
        {
            StandInFiles.TryDeleteScratchUnlessItMayBeTheLastCopy(tempPath, moveMayHaveRun, filePath, protections);

            // A backup in custody belongs to the journal and is never deleted here; a local backup
            // is removed only after a publication known to have completed.
            if (custodyPath is null && File.Exists(backupPath))
            {
                if (published && !moveMayHaveRun)
                {
                    SafeWriteScratch.TryDelete(backupPath);
                }
                else
                {
                    logger?.LogWarning(
                        "Nothing was published over '{Path}', or it is not known whether anything was, so the copy of what was read is kept at '{BackupPath}'.",
                        filePath,
                        backupPath);
                }
            }
        }
    }

    /// <summary>
    /// Lowercase hex; comparisons elsewhere ignore case, so approved hashes in either case match.
    /// </summary>
    private static string Sha256Of(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static string ResolveTempDirectory(string filePath, bool safeWrites)
    {
        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        // A bare file name has no directory, so scratch files go to the working directory; safe
        // writes always stay beside the file.
        if (string.IsNullOrWhiteSpace(directory) || safeWrites)
            return directory;

        try
        {
            return CatalogStoragePathResolver.ResolveSidecarDirectory(directory, true);
        }
        catch
        {
            // If the catalog's directory cannot be resolved, the scratch files fall back to the
            // file's own folder rather than failing the restore.
            return directory;
        }
    }

    private static (string? path, string kind) ResolveExistingSidecar(string masterPath)
    {
        var found = SidecarLocator.FindPrimary(masterPath);
        // With no sidecar the canonical kind is returned, though no block is built from it.
        if (found is null) return (null, CanonicalSidecarKind);

        return (found.Path, found.Naming is SidecarNaming.Appended ? AppendedSidecarKind : CanonicalSidecarKind);
    }
}

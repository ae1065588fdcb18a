/*
 * Renames, moves and copies image files, and moves RAW files into a subfolder, carrying each
 * file's sidecars along. Each public operation takes catalog work access on the paths it touches,
 * then opens an optional journal scope through TryBeginAsync and claims a lease per file,
 * recording the target, then applied, skipped or failed. After a file moves, FollowRelocationAsync
 * moves its versions, safe-write rules, attribution queue items and catalog rows to the new path.
 * CompleteAsync closes the scope in a finally block, and RescanCurrentCatalog then lets the open
 * catalog pick up the files that arrived in its folder.
 */
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Renames, moves and copies image files together with their sidecars. A name clash in the
/// target folder is put to the conflict resolution service; every batch is journaled through the
/// operation gate when one is available. A move never replaces a file it did not ask to replace:
/// the target name is claimed with a no-replace publication.
/// </summary>
public sealed class FileTransferService : IFileTransferService
{
    /// <summary>
    /// The subfolder SeparateRawsAsync moves the RAW files (and their sidecars) into.
    /// </summary>
    internal const string RawSubfolderName = "RAW";

    private readonly IThumbnailService _thumbnailService;
    private readonly ILibraryService _libraryService;
    private readonly ICatalogService _catalogService;
    private readonly IFileMetadataService _fileMetadataService;
    private readonly IFileTransferConflictResolutionService _conflictResolutionService;
    private readonly IAttributionQueueService _attributionQueueService;
    private readonly ISearchIndexService _searchIndexService;
    private readonly ILogger<FileTransferService> _logger;
    /// <summary>
    /// The last four dependencies are optional. Without a gate no journal is written. Without
    /// either the version service or the history decision service, DecideHistoryAsync always
    /// answers "carry history" and never asks.
    /// </summary>
    private readonly IOperationGate? _operationGate;
    private readonly ISafeWritePolicy? _safeWritePolicy;
    private readonly IFileVersionService? _fileVersionService;
    private readonly IFileTransferHistoryDecisionService? _historyDecisionService;

    public FileTransferService(
        IThumbnailService thumbnailService,
        ILibraryService libraryService,
        ICatalogService catalogService,
        IFileMetadataService fileMetadataService,
        IFileTransferConflictResolutionService conflictResolutionService,
        IAttributionQueueService attributionQueueService,
        ISearchIndexService searchIndexService,
        ILogger<FileTransferService> logger,
        IOperationGate? operationGate = null,
        ISafeWritePolicy? safeWritePolicy = null,
        IFileVersionService? fileVersionService = null,
        IFileTransferHistoryDecisionService? historyDecisionService = null)
    {
        _thumbnailService = thumbnailService;
        _libraryService = libraryService;
        _catalogService = catalogService;
        _fileMetadataService = fileMetadataService;
        _conflictResolutionService = conflictResolutionService;
        _attributionQueueService = attributionQueueService;
        _searchIndexService = searchIndexService;
        _logger = logger;
        _operationGate = operationGate;
        _safeWritePolicy = safeWritePolicy;
        _fileVersionService = fileVersionService;
        _historyDecisionService = historyDecisionService;
    }

    /// <summary>
    /// Renames in place. It checks the name, keeps or adds an extension, claims the target name
    /// without replacing, moves the sidecars under the new name and lets catalog state follow.
    /// Sidecar problems do not fail the rename; they come back in SidecarPathsNeedingAttention.
    /// </summary>
    public async Task<FileRenameResult> RenameAsync(string sourcePath, string newFileName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(newFileName);
        var fullSource = Path.GetFullPath(sourcePath);
        if (!File.Exists(fullSource))
            throw new FileNotFoundException($"Could not find file '{fullSource}'.", fullSource);

        // Only a bare file name is accepted: a rename never moves the file to another folder.
        var trimmedName = newFileName.Trim();
        // For example, "sub/x.jpg" is refused because Path.GetFileName gives "x.jpg", not the name
        // as typed.
        if (trimmedName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || trimmedName is "." or ".."
            || !string.Equals(Path.GetFileName(trimmedName), trimmedName, StringComparison.Ordinal))
            throw new ArgumentException($"'{newFileName}' is not a valid file name.", nameof(newFileName));

        // The extension stays: a name given without one keeps the file's own.
        if (!Path.HasExtension(trimmedName))
            trimmedName += Path.GetExtension(fullSource);

        var folder = Path.GetDirectoryName(fullSource)!;
        var targetPath = Path.Combine(folder, trimmedName);
        // An ordinal match means nothing changes. It returns before any access, journal scope or
        // lease is taken.
        if (string.Equals(targetPath, fullSource, StringComparison.Ordinal))
            return new FileRenameResult { RenamedPath = fullSource };

        // The access covers both the old and new path. It is disposed at the end of the method,
        // after CompleteAsync has run in the finally block.
        await using var access = await CatalogWorkAccess.AcquireFilesAsync([fullSource, targetPath], ct).ConfigureAwait(false);
        // The scope is null when there is no gate or it could not be opened. Every lease call
        // below is guarded for that case.
        var scope = await TryBeginAsync(folder, FileTransferOperationPlan.ForRename(fullSource, targetPath), ct).ConfigureAwait(false);
        try
        {
            var lease = scope is null ? null : await scope.ClaimForPathAsync(fullSource, ct).ConfigureAwait(false);
            // A rename that only changes letter case, such as "img.jpg" to "IMG.jpg", names the
            // source itself on a case-insensitive file system. For that reason it skips the clash
            // check and uses a plain File.Move instead of the no-replace publication.
            var caseOnly = string.Equals(targetPath, fullSource, StringComparison.OrdinalIgnoreCase);
            if (!caseOnly && (File.Exists(targetPath) || Directory.Exists(targetPath)))
            {
                var message = $"'{trimmedName}' already exists in this folder.";
                if (lease is not null)
                    await lease.FailedAsync(message, ct).ConfigureAwait(false);
                throw new IOException(message);
            }

            var sidecars = FindSidecars(fullSource);
            try
            {
                // The lease records the target before the file moves, so the journal names where
                // the file was going even if the move fails.
                if (lease is not null)
                    await lease.SetTargetPathAsync(targetPath, ct).ConfigureAwait(false);
                if (caseOnly)
                    File.Move(fullSource, targetPath);
                else
                    ExclusivePublication.Publish(fullSource, targetPath);
            }
            catch (Exception error)
            {
                if (lease is not null)
                    await lease.FailedAsync(error.Message, ct).ConfigureAwait(false);
                throw;
            }

            // Sidecars left behind are reported, not thrown. The lease is still marked applied
            // because the master file has moved.
            var needingAttention = MoveSidecars(sidecars, targetPath);
            if (lease is not null)
                await lease.AppliedAsync(ct).ConfigureAwait(false);

            await FollowRelocationAsync(fullSource, targetPath, ct).ConfigureAwait(false);
            RescanCurrentCatalog(folder, [targetPath]);
            return new FileRenameResult { RenamedPath = targetPath, SidecarPathsNeedingAttention = needingAttention };
        }
        finally
        {
            await CompleteAsync(scope).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies or moves each source into the target folder under the same file name. It asks the
    /// conflict service when that name or one of its sidecar names is taken. Files are handled in
    /// order, one at a time. A cancel, whether from the token, a conflict answer or the transfer
    /// itself, puts the current source and every later one in SkippedSourcePaths. A per-file
    /// failure only adds that file to FailedSourcePaths and the loop goes on.
    /// </summary>
    public async Task<FileTransferBatchResult> TransferAsync(
        IReadOnlyList<string> sourcePaths,
        string targetFolder,
        bool move,
        IProgress<FileTransferProgressUpdate>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
            throw new DirectoryNotFoundException($"The target folder '{targetFolder}' does not exist.");

        var target = Path.GetFullPath(targetFolder);
        // Blank entries are dropped and paths made absolute, then duplicates removed without
        // regard to case. "C:\a\X.jpg" and "c:\A\x.JPG" count once.
        var sources = sourcePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (sources.Count == 0)
            return new FileTransferBatchResult();

        // The history question comes before any lock or journal scope. A cancel here returns every
        // source as skipped and touches nothing.
        var carryHistory = await DecideHistoryAsync(sources, target, ct).ConfigureAwait(false);
        if (carryHistory is null)
            return new FileTransferBatchResult { WasCancelled = true, SkippedSourcePaths = sources };

        var transferredSources = new List<string>();
        var transferredTargets = new List<string>();
        var skipped = new List<string>();
        var failed = new List<string>();
        var sidecarFailed = new List<string>();
        var becameCopies = new List<MoveThatBecameACopy>();
        var wasCancelled = false;
        string? interrupted = null;
        // Set once the user answers with ApplyToAll. Every later conflict in this batch then takes
        // that answer without asking again.
        FileTransferConflictResolution? standingAnswer = null;

        // The target folder is locked along with all sources so the catalog work on both sides is
        // held for the whole batch.
        await using var access = await CatalogWorkAccess.AcquireFilesAsync(sources.Append(target).ToList(), ct).ConfigureAwait(false);
        var scope = await TryBeginAsync(target, FileTransferOperationPlan.ForTransfer(sources, target, move), ct).ConfigureAwait(false);
        try
        {
            for (var index = 0; index < sources.Count; index++)
            {
                var source = sources[index];
                // Cancellation is checked between files, so a file already being transferred
                // finishes or fails on its own.
                if (ct.IsCancellationRequested)
                {
                    wasCancelled = true;
                    interrupted = source;
                    skipped.AddRange(sources.Skip(index));
                    break;
                }

                // The index is zero-based and reported before the file is handled. The final
                // report after the loop carries an empty name and the count actually transferred.
                progress?.Report(new FileTransferProgressUpdate(Path.GetFileName(source), index));
                var lease = scope is null ? null : await scope.ClaimForPathAsync(source, ct).ConfigureAwait(false);
                if (!File.Exists(source))
                {
                    skipped.Add(source);
                    if (lease is not null)
                        await lease.SkippedAsync("The file was already gone.", ct).ConfigureAwait(false);
                    continue;
                }

                var destination = Path.Combine(target, Path.GetFileName(source));
                // Moving a file onto itself does nothing.
                if (move && string.Equals(destination, source, StringComparison.OrdinalIgnoreCase))
                {
                    skipped.Add(source);
                    if (lease is not null)
                        await lease.SkippedAsync("The file is already in the target folder.", ct).ConfigureAwait(false);
                    continue;
                }

                var overwrite = false;
                var sourceSidecars = FindSidecars(source);
                var destinationSidecars = FindSidecars(destination);
                // A conflict arises even when only a sidecar name is taken at the destination,
                // though the image name itself is free.
                if (File.Exists(destination) || destinationSidecars.Count > 0)
                {
                    // DestinationSidecarPathsBeingReplaced lists the destination sidecars, under
                    // the source sidecars' own namings, that already exist. The sidecar move or
                    // copy below overwrites these.
                    var answer = standingAnswer ?? await _conflictResolutionService.ResolveConflictAsync(new FileTransferConflictRequest
                    {
                        SourcePath = source,
                        DestinationPath = destination,
                        Move = move,
                        DestinationFileExists = File.Exists(destination),
                        SourceSidecarPaths = sourceSidecars.Select(sidecar => sidecar.Path).ToList(),
                        DestinationSidecarPaths = destinationSidecars.Select(sidecar => sidecar.Path).ToList(),
                        DestinationSidecarPathsBeingReplaced = sourceSidecars
                            .Select(sidecar => SidecarPaths.PathFor(destination, sidecar.Naming))
                            .Where(File.Exists)
                            .ToList(),
                    }, ct).ConfigureAwait(false);
                    if (answer.ApplyToAll)
                        standingAnswer = answer;

                    // Cancel breaks only the switch; the wasCancelled check after it leaves the
                    // loop. Skip continues to the next file. BatchOverwriteOriginals allows
                    // replacement. Any other action takes a numbered free name.
                    switch (answer.Action)
                    {
                        case FileTransferConflictAction.Cancel:
                            wasCancelled = true;
                            interrupted = source;
                            skipped.AddRange(sources.Skip(index));
                            if (lease is not null)
                                await lease.SkippedAsync("The transfer was cancelled at a name conflict.", ct).ConfigureAwait(false);
                            break;
                        case FileTransferConflictAction.Skip:
                            skipped.Add(source);
                            if (lease is not null)
                                await lease.SkippedAsync("The name is taken in the target folder.", ct).ConfigureAwait(false);
                            continue;
                        case FileTransferConflictAction.BatchOverwriteOriginals:
                            overwrite = true;
                            break;
                        default:
                            destination = FindFreeName(destination);
                            break;
                    }

                    if (wasCancelled)
                        break;
                }

                try
                {
                    if (lease is not null)
                        await lease.SetTargetPathAsync(destination, ct).ConfigureAwait(false);
                    // The file work runs on the thread pool. A non-null result is the reason a
                    // move left its source in place and so became a copy.
                    var copiedAcrossDevices = await Task.Run(() => TransferFile(source, destination, move, overwrite, ct), ct).ConfigureAwait(false);
                    if (copiedAcrossDevices is { } reason)
                        becameCopies.Add(new MoveThatBecameACopy { SourcePath = source, TargetPath = destination, Reason = reason });
                }
                catch (OperationCanceledException)
                {
                    wasCancelled = true;
                    interrupted = source;
                    skipped.AddRange(sources.Skip(index));
                    // CancellationToken.None is used because the batch token has already fired,
                    // and the skip must still reach the journal.
                    if (lease is not null)
                        await lease.SkippedAsync("The transfer was cancelled.", CancellationToken.None).ConfigureAwait(false);
                    break;
                }
                catch (Exception error)
                {
                    // Any other failure counts only this file as failed; the remaining files are
                    // still tried.
                    _logger.LogWarning(error, "Failed to {Verb} '{Source}' to '{Destination}'.", move ? "move" : "copy", source, destination);
                    failed.Add(source);
                    if (lease is not null)
                        await lease.FailedAsync(error.Message, CancellationToken.None).ConfigureAwait(false);
                    continue;
                }

                // Sidecars are moved only when the master really moved. For a copy, or a move that
                // became a copy, they are copied so the source keeps a complete set.
                var sidecarProblems = move && !becameCopies.Any(copy => copy.SourcePath == source)
                    ? MoveSidecars(sourceSidecars, destination)
                    : CopySidecars(sourceSidecars, destination);
                if (sidecarProblems.Count > 0)
                    sidecarFailed.Add(source);

                transferredSources.Add(source);
                transferredTargets.Add(destination);
                if (lease is not null)
                    await lease.AppliedAsync(ct).ConfigureAwait(false);

                // Only moves carry versions, rules and catalog rows. carryHistory is false when
                // the user chose to leave version history behind.
                if (move)
                    await FollowRelocationAsync(source, destination, ct, carryHistory.Value).ConfigureAwait(false);
                await TryRefreshThumbnailAsync(destination).ConfigureAwait(false);
            }

            progress?.Report(new FileTransferProgressUpdate(string.Empty, transferredSources.Count));
        }
        finally
        {
            await CompleteAsync(scope).ConfigureAwait(false);
        }

        // This runs after the scope has completed. It is not reached when the loop throws
        // something it does not catch.
        RescanCurrentCatalog(target, transferredTargets);
        return new FileTransferBatchResult
        {
            TransferredSourcePaths = transferredSources,
            TransferredTargetPaths = transferredTargets,
            SkippedSourcePaths = skipped,
            FailedSourcePaths = failed,
            SidecarFailedSourcePaths = sidecarFailed,
            MovesThatBecameCopies = becameCopies,
            WasCancelled = wasCancelled,
            InterruptedSourcePath = interrupted,
        };
    }

    /// <summary>
    /// Counts only the files directly in the folder, not its subfolders, splitting them into RAW
    /// files, sidecars matched by extension, and the rest. A blank or missing folder gives three
    /// zeros. Cancellation throws from inside the thread-pool task.
    /// </summary>
    public Task<SeparateRawsAnalysis> AnalyzeSeparateRawsAsync(string sourceFolder, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            int raws = 0, xmps = 0, others = 0;
            if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
                return new SeparateRawsAnalysis(0, 0, 0);

            foreach (var path in Directory.EnumerateFiles(sourceFolder))
            {
                ct.ThrowIfCancellationRequested();
                if (MediaFileSupport.IsRawPath(path))
                    raws++;
                else if (string.Equals(Path.GetExtension(path), SidecarPaths.Extension, StringComparison.OrdinalIgnoreCase))
                    xmps++;
                else
                    others++;
            }

            return new SeparateRawsAnalysis(raws, xmps, others);
        }, ct);
    }

    /// <summary>
    /// Moves every RAW file directly in the folder into its RAW subfolder. Sidecars go along, and
    /// catalog state follows each file. Cancellation stops between files and sets WasCancelled, but
    /// files not reached are not listed.
    /// </summary>
    public async Task<SeparateRawsResult> SeparateRawsAsync(string sourceFolder, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFolder);
        var folder = Path.GetFullPath(sourceFolder);
        // Sorted without regard to case so the moves and progress run in a stable order. Files
        // already inside the RAW subfolder are not listed because the enumeration is not
        // recursive.
        var raws = Directory.EnumerateFiles(folder).Where(MediaFileSupport.IsRawPath).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        // No RAW files means no RAW subfolder is created.
        if (raws.Count == 0)
            return new SeparateRawsResult();

        var rawFolder = Path.Combine(folder, RawSubfolderName);
        Directory.CreateDirectory(rawFolder);
        var moved = 0;
        var sidecarFailed = new List<string>();
        var cancelled = false;

        await using var access = await CatalogWorkAccess.AcquireFilesAsync(raws.Append(rawFolder).ToList(), ct).ConfigureAwait(false);
        var scope = await TryBeginAsync(folder, FileTransferOperationPlan.ForSeparateRaws(folder, raws), ct).ConfigureAwait(false);
        try
        {
            foreach (var raw in raws)
            {
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                var lease = scope is null ? null : await scope.ClaimForPathAsync(raw, ct).ConfigureAwait(false);
                var destination = Path.Combine(rawFolder, Path.GetFileName(raw));
                // Only the image name is checked here. A numbered name from FindFreeName also
                // avoids names whose sidecars exist.
                if (File.Exists(destination))
                    destination = FindFreeName(destination);
                var sidecars = FindSidecars(raw);
                try
                {
                    if (lease is not null)
                        await lease.SetTargetPathAsync(destination, ct).ConfigureAwait(false);
                    // The publication does not replace an existing file. If the name is taken
                    // between the check and the move, the raw is logged as failed and skipped.
                    ExclusivePublication.Publish(raw, destination);
                }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Failed to move '{Raw}' into '{Folder}'.", raw, rawFolder);
                    if (lease is not null)
                        await lease.FailedAsync(error.Message, CancellationToken.None).ConfigureAwait(false);
                    continue;
                }

                // Sidecars left behind mark the raw in SidecarFailedSourcePaths, but it still
                // counts as moved.
                if (MoveSidecars(sidecars, destination).Count > 0)
                    sidecarFailed.Add(raw);
                if (lease is not null)
                    await lease.AppliedAsync(ct).ConfigureAwait(false);
                await FollowRelocationAsync(raw, destination, ct).ConfigureAwait(false);
                moved++;
                // Progress is the running count of raws moved, not an index.
                progress?.Report(moved);
            }
        }
        finally
        {
            await CompleteAsync(scope).ConfigureAwait(false);
        }

        return new SeparateRawsResult { MovedCount = moved, SidecarFailedSourcePaths = sidecarFailed, WasCancelled = cancelled };
    }

    /// <summary>
    /// Moves or copies one file. Returns the reason when a move had to leave the source behind
    /// (it became a copy), else null.
    /// </summary>
    private static string? TransferFile(string source, string destination, bool move, bool overwrite, CancellationToken ct)
    {
        // Moves or copies one file for TransferAsync: an overwriting copy, a non-replacing copy,
        // an overwriting move, a same-device publication, or a copy followed by deleting the
        // source.
        ct.ThrowIfCancellationRequested();
        if (!move)
        {
            if (overwrite && File.Exists(destination))
            {
                // An overwriting copy first writes a hidden work file beside the destination, such
                // as ".IMG_1.jpg.<guid>.tmp", and only then replaces the destination with it. The
                // old file stays whole if the copy fails partway.
                var work = Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
                try
                {
                    File.Copy(source, work, overwrite: false);
                    File.Move(work, destination, overwrite: true);
                }
                finally
                {
                    // After a successful replace the work file no longer exists. After a failure
                    // it is removed here, and the error still propagates.
                    if (File.Exists(work))
                        File.Delete(work);
                }
            }
            else
            {
                CopyFile(source, destination, ct);
            }
            return null;
        }

        // With overwrite a move replaces the destination directly through File.Move.
        if (overwrite)
        {
            File.Move(source, destination, overwrite: true);
            return null;
        }

        // When this returns false, the move falls back to copying below.
        if (ExclusivePublication.TryPublishWithoutCrossingDevices(source, destination))
            return null;

        // Across devices the bytes are copied first; the source goes only once the copy stands.
        CopyFile(source, destination, ct);
        try
        {
            // The copy already stands at the destination. A failed delete is not thrown; its
            // message makes the move count as a copy in TransferAsync.
            File.Delete(source);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return error.Message;
        }

        // Delete can return without error and yet leave the file. That is caught here and reported
        // as a copy too.
        return File.Exists(source) ? "The original could not be removed after copying." : null;
    }

    /// <summary>
    /// The sidecars present beside <paramref name="masterPath"/>, canonical name first (the rule
    /// of SidecarLocator.FindAll).
    /// </summary>
    private static IReadOnlyList<SidecarPath> FindSidecars(string masterPath)
        => SidecarPaths.AllFor(masterPath)
            .Where(sidecar => !string.Equals(sidecar.Path, masterPath, StringComparison.OrdinalIgnoreCase) && File.Exists(sidecar.Path))
            .ToList();

    /// <summary>
    /// Copies into a new file at <paramref name="destination"/>; an existing file there is never
    /// replaced, and a failed copy leaves no partial file behind.
    /// </summary>
    private static void CopyFile(string source, string destination, CancellationToken ct)
    {
        // Used wherever a copy must not replace, both for TransferAsync and for a move that
        // crosses devices.
        ct.ThrowIfCancellationRequested();
        // The cleanup below removes the destination only if this copy created it. When a file was
        // already there, File.Copy fails on it and the existing file is left untouched.
        var takenBefore = File.Exists(destination);
        try
        {
            File.Copy(source, destination, overwrite: false);
        }
        catch when (!takenBefore)
        {
            TryDelete(destination);
            throw;
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed; any other exception still reaches the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Moves each sidecar beside the new master under the same naming; returns the sidecars that
    /// stayed behind.
    /// </summary>
    private List<string> MoveSidecars(IReadOnlyList<SidecarPath> sidecars, string newMasterPath)
    {
        // Each failure is logged and collected rather than thrown, so the remaining sidecars are
        // still tried.
        var problems = new List<string>();
        foreach (var sidecar in sidecars)
        {
            var target = SidecarPaths.PathFor(newMasterPath, sidecar.Naming);
            try
            {
                // A case-only rename of a sidecar is the same file on a case-insensitive system,
                // so it uses a plain move. Any other target is replaced if present, as the
                // conflict request announced.
                if (string.Equals(sidecar.Path, target, StringComparison.OrdinalIgnoreCase))
                    File.Move(sidecar.Path, target);
                else
                    File.Move(sidecar.Path, target, overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(error, "Sidecar '{Sidecar}' did not follow its file.", sidecar.Path);
                problems.Add(sidecar.Path);
            }
        }

        return problems;
    }

    /// <summary>
    /// Copies each sidecar under the new master's name, replacing any existing one. Failures are
    /// logged and returned, not thrown.
    /// </summary>
    private List<string> CopySidecars(IReadOnlyList<SidecarPath> sidecars, string newMasterPath)
    {
        var problems = new List<string>();
        foreach (var sidecar in sidecars)
        {
            try
            {
                File.Copy(sidecar.Path, SidecarPaths.PathFor(newMasterPath, sidecar.Naming), overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(error, "Sidecar '{Sidecar}' was not copied.", sidecar.Path);
                problems.Add(sidecar.Path);
            }
        }

        return problems;
    }

    /// <summary>
    /// "name (2).ext", "name (3).ext", ... : the first name that neither a file nor one of its
    /// sidecars holds.
    /// </summary>
    internal static string FindFreeName(string destination)
    {
        // For "D:\in\IMG_1.jpg" it tries "IMG_1 (2).jpg", then "IMG_1 (3).jpg", and so on.
        // Numbering starts at 2, and the loop has no upper bound.
        var folder = Path.GetDirectoryName(destination)!;
        var stem = Path.GetFileNameWithoutExtension(destination);
        var extension = Path.GetExtension(destination);
        for (var number = 2; ; number++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({number}){extension}");
            // A candidate is free only when no file, no folder and no sidecar under any naming
            // holds it. A new name therefore never lands on an orphaned sidecar.
            if (!File.Exists(candidate) && !Directory.Exists(candidate)
                && SidecarPaths.AllFor(candidate).All(sidecar => !File.Exists(sidecar.Path)))
                return candidate;
        }
    }

    /// <summary>
    /// Asks what to do with version history when any source has versions. Null cancels the
    /// transfer; false moves the files without their history.
    /// </summary>
    private async Task<bool?> DecideHistoryAsync(IReadOnlyList<string> sources, string target, CancellationToken ct)
    {
        // Without both services, history is always carried and no question is asked.
        if (_fileVersionService is null || _historyDecisionService is null)
            return true;

        int files = 0, versions = 0;
        long bytes = 0;
        // Each source is counted once if it has versions. For example, sources with 3 and 0
        // versions of 2 MB each give files 1, versions 3 and 6 MB. A missing BlobSize counts as 0.
        foreach (var source in sources)
        {
            var records = await _fileVersionService.GetVersionsAsync(source, ct).ConfigureAwait(false);
            if (records.Count == 0)
                continue;
            files++;
            versions += records.Count;
            bytes += records.Sum(record => record.BlobSize ?? 0);
        }

        // When no source has any versions, history is carried without asking.
        if (versions == 0)
            return true;

        var action = await _historyDecisionService.DecideAsync(new FileTransferHistoryRequest
        {
            DestinationKeepsHistory = await _fileVersionService.IsVersioningEnabledAsync(target, ct).ConfigureAwait(false),
            DestinationFolderPath = target,
            FileCount = files,
            VersionCount = versions,
            VersionBytes = bytes,
        }, ct).ConfigureAwait(false);
        // Cancel becomes null, which stops the batch, and Skip becomes false. Any other action
        // carries history.
        return action switch
        {
            FileTransferHistoryAction.Cancel => null,
            FileTransferHistoryAction.Skip => false,
            _ => true,
        };
    }

    /// <summary>
    /// What follows a file to its new path: its versions, safe-write rules and queued attribution
    /// items. Failures are logged; the file itself has already moved.
    /// </summary>
    private async Task FollowRelocationAsync(string source, string destination, CancellationToken ct, bool carryHistory = true)
    {
        // Runs after the file has moved. It relocates versions first, then safe-write rules, then
        // registers the target folder's catalog and remaps queued attribution items into it.
        // Cancellation still propagates; any other error is logged and the remaining steps are not
        // run.
        try
        {
            if (carryHistory && _fileVersionService is not null)
                await _fileVersionService.RelocateVersionsAsync(source, destination, ct).ConfigureAwait(false);
            if (_safeWritePolicy is not null)
                await _safeWritePolicy.MoveRulesAsync(source, destination, ct).ConfigureAwait(false);

            var targetFolder = Path.GetDirectoryName(destination)!;
            // The registered catalog supplies the database path the attribution items are remapped
            // into. Each item's relative path is the bare file name, since the catalog is the
            // file's own folder.
            var catalog = await _libraryService.RegisterCatalogAsync(targetFolder, ct).ConfigureAwait(false);
            await _attributionQueueService.RemapFilePathsAsync(
            [
                new AttributionItemRelocation
                {
                    SourceFilePath = source,
                    TargetFilePath = destination,
                    TargetCatalogFolderPath = targetFolder,
                    TargetCatalogDatabasePath = catalog.DbPath,
                    TargetRelativePath = Path.GetFileName(destination),
                },
            ], ct).ConfigureAwait(false);

            var current = _catalogService.Current;
            // A file that stays in its folder keeps its row: the rescan repoints it to the new name.
            if (current?.FolderPath is { } currentFolder
                && !string.Equals(targetFolder, Path.GetDirectoryName(source), StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFullPath(currentFolder), Path.GetDirectoryName(source), StringComparison.OrdinalIgnoreCase))
            {
                var ids = await _catalogService.ResolveFileIdsByRelativePathsAsync([Path.GetFileName(source)], ct).ConfigureAwait(false);
                await _catalogService.DeleteFilesByRelativePathsAsync([Path.GetFileName(source)], ct).ConfigureAwait(false);
                await _searchIndexService.DeleteFilesAsync(ids.Values.ToList(), ct).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Catalog state did not fully follow '{Source}' to '{Destination}'.", source, destination);
        }
    }

    /// <summary>
    /// Any failure, cancellation included, is only logged at debug level. A missing thumbnail never
    /// fails a transfer.
    /// </summary>
    private async Task TryRefreshThumbnailAsync(string path)
    {
        try
        {
            await _thumbnailService.RefreshThumbnailAsync(path).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogDebug(error, "No thumbnail for '{Path}' yet.", path);
        }
    }

    /// <summary>
    /// Only when the open catalog's folder is the target folder does it scan, and then only the
    /// names that arrived. An empty list scans nothing.
    /// </summary>
    private void RescanCurrentCatalog(string target, IReadOnlyList<string> arrived)
    {
        if (arrived.Count == 0)
            return;
        var current = _catalogService.Current;
        if (current?.FolderPath is { } folder
            && string.Equals(Path.GetFullPath(folder), target, StringComparison.OrdinalIgnoreCase))
            _catalogService.StartIncrementalScan(target, arrived.Select(Path.GetFileName).OfType<string>().ToList());
    }

    /// <summary>
    /// Cancellation propagates. Any other failure to open the scope is logged and returns null, and
    /// the caller carries on without a journal.
    /// </summary>
    private async Task<IOperationScope?> TryBeginAsync(string scopeRoot, OperationPlan plan, CancellationToken ct)
    {
        if (_operationGate is null)
            return null;

        try
        {
            return await _operationGate.BeginAsync(scopeRoot, plan, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Could not open an operation for this transfer; it proceeds unjournaled.");
            return null;
        }
    }

    /// <summary>
    /// Takes no token, so the journal is closed even after cancellation. A failed completion is
    /// logged, and the scope is disposed in every case.
    /// </summary>
    private async Task CompleteAsync(IOperationScope? scope)
    {
        if (scope is null)
            return;
        try
        {
            await scope.CompleteAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Could not complete the transfer operation in the journal.");
        }
        finally
        {
            await scope.DisposeAsync().ConfigureAwait(false);
        }
    }
}

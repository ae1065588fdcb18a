/*
 * Moves, copies, renames and deletes folder trees on disk while keeping the library catalog, the
 * safe-write rules and an operation journal in step. Each public operation first takes a
 * folder-tree lease from CatalogWorkAccess over every affected path and releases it in a finally
 * block. Moves and deletes open a journal entry per folder and mark it applied or failed around
 * the disk work, after which catalog rows are removed or renamed through the library service. Disk
 * steps that can hit locked files go through a retry loop, and deletes and cross-volume moves work
 * from a plan of files and deepest-first directories built before anything is removed. Tree walks
 * never descend into a child directory that is a link with a target, and file copies either stage
 * into a work file and publish it or claim the name with an exclusive create, removing their own
 * partial output on failure.
 */
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using Serilog;

namespace SytaRio.Services;

public sealed class FolderTransferService : IFolderTransferService
{
    /// <summary>
    /// Used both as the plan Kind and as the single item's ChangeKind, so a move journal entry and
    /// its item carry the same label.
    /// </summary>
    internal const string MoveOperationKind = "FolderMove";
    internal const string DeleteOperationKind = "FolderDelete";

    /// <summary>
    /// Only the library service is required. A null safe-write policy turns the rule move after a
    /// move or rename into a no-op and is logged once here; the gate, null or not, is handed to
    /// every journal entry opened.
    /// </summary>
    public FolderTransferService(
        ILibraryService libraryService,
        ISafeWritePolicy? safeWritePolicy = null,
        IOperationGate? operationGate = null)
    {
        _libraryService = libraryService;
        _safeWritePolicy = safeWritePolicy;
        _operationGate = operationGate;
        if (_safeWritePolicy == null)
        {
            Log.Information("[FOLDER-TRANSFER] Constructed without a safe-write policy.");
        }
    }
    /// <summary>
    /// Records one user-originated move as a single-item plan scoped to the source's parent, opens
    /// the journal entry through the gate and then sets its target path, so the caller gets an
    /// entry that already carries both ends. For C:\Lib\Photos moved to D:\Out\Photos, the scope
    /// and catalog root are C:\Lib and the relative path is Photos.
    /// </summary>
    private async Task<OperationJournalEntry> OpenFolderMoveEntryAsync(
        string sourceFolder, string destinationFolder, CancellationToken ct)
    {
        // Path.GetDirectoryName returns null for a volume root, in which case the folder itself
        // becomes the scope.
        var scopeRoot = Path.GetDirectoryName(sourceFolder) ?? sourceFolder;
        var plan = new OperationPlan
        {
            Kind = MoveOperationKind,
            Origin = OperationOrigin.User,
            ScopeRoot = scopeRoot,
            Items =
            [
                new OperationItemPlan
                {
                    ChangeKind = MoveOperationKind,
                    SourcePath = sourceFolder,
                    TargetPath = destinationFolder,
                    CatalogRoot = scopeRoot,
                    RelativePath = Path.GetFileName(sourceFolder),
                },
            ],
        };

        var entry = await OperationJournalEntry.OpenAsync(
            _operationGate, scopeRoot, plan, sourceFolder, ct).ConfigureAwait(false);
        await entry.SetTargetPathAsync(destinationFolder, ct).ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Builds a non-undoable journal entry for deleting one folder; FieldKey records which delete
    /// mode was used and OldValue holds the planned entry count as text, such as "5" for three
    /// files, the folder and one subfolder.
    /// </summary>
    private async Task<OperationJournalEntry> OpenFolderDeleteEntryAsync(
        string sourceFolder, int entryCount, bool permanentDelete, CancellationToken ct)
    {
        var scopeRoot = Path.GetDirectoryName(sourceFolder) ?? sourceFolder;
        var plan = new OperationPlan
        {
            Kind = DeleteOperationKind,
            Origin = OperationOrigin.User,
            ScopeRoot = scopeRoot,
            IsUndoable = false,
            Items =
            [
                new OperationItemPlan
                {
                    ChangeKind = DeleteOperationKind,
                    SourcePath = sourceFolder,
                    CatalogRoot = scopeRoot,
                    RelativePath = Path.GetFileName(sourceFolder),
                    FieldSection = "Folder",
                    FieldKey = permanentDelete ? "PermanentDelete" : "RecycleBin",
                    OldValue = entryCount.ToString(),
                },
            ],
        };

        return await OperationJournalEntry.OpenAsync(
            _operationGate, scopeRoot, plan, sourceFolder, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs after the folder has already moved on disk. A failure is logged and swallowed so it
    /// cannot turn the completed move or rename into a reported failure.
    /// </summary>
    private async Task MoveSafeWriteRulesAsync(string oldPath, string newPath, CancellationToken ct)
    {
        if (_safeWritePolicy == null) return;
        try
        {
            await _safeWritePolicy.MoveRulesAsync(oldPath, newPath, ct);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[FOLDER-TRANSFER] Could not move safe-write rules from '{OldPath}' to '{NewPath}'.", oldPath, newPath);
        }
    }

    /// <summary>
    /// Exceptions from the transfer reach the caller directly and no per-folder result is
    /// collected.
    /// </summary>
    public Task TransferAsync(IReadOnlyList<string> sourceFolders, string targetFolder, bool move, CancellationToken ct = default)
        => TransferCoreAsync(sourceFolders, targetFolder, move, null, ct);

    /// <summary>
    /// Runs the same transfer but turns its outcome into a result. The callback fills the lists
    /// folder by folder as each finishes, so after an exception they still hold every folder
    /// completed before it; TransferredTargetPaths gets every finished destination,
    /// MovedSourcePaths only the sources of moves.
    /// </summary>
    public async Task<FolderTransferBatchResult> TransferWithResultAsync(
        IReadOnlyList<string> sourceFolders, string targetFolder, bool move, CancellationToken ct = default)
    {
        var moved = new List<string>();
        var targets = new List<string>();
        // Catching here, rather than in the caller, is what stops the catalog
        // reload from silently rebinding a tree the operation never finished
        // moving: WasCancelled travels back with whatever did complete.
        string? error = null;
        var cancelled = false;
        try
        {
            await TransferCoreAsync(sourceFolders, targetFolder, move,
                (source, target) =>
                {
                    targets.Add(target);
                    if (move)
                        moved.Add(source);
                }, ct).ConfigureAwait(false);
            // The core loop stops between folders by breaking rather than throwing, so a
            // cancellation seen there is only visible by checking the token.
            cancelled = ct.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
            // A cancelled tree is neither moved nor rebound; the ones finished
            // before it still moved into place and must be rebound.
            cancelled = true;
        }
        catch (Exception ex)
        {
            // Only the message is kept, and cancelled stays false for a failure of any other kind.
            error = ex.Message;
        }
        return new FolderTransferBatchResult
        {
            MovedSourcePaths = moved,
            TransferredTargetPaths = targets,
            WasCancelled = cancelled,
            FirstError = error,
        };
    }

    /// <summary>
    /// Resolves each distinct source to a destination, moves or copies it, and calls published with
    /// source and destination once that folder is in place. The first exception ends the batch,
    /// after a move's journal entry is marked failed, so later folders are not attempted. A blank
    /// or missing target folder makes the whole call a silent no-op.
    /// </summary>
    private async Task TransferCoreAsync(IReadOnlyList<string> sourceFolders, string targetFolder,
        bool move, Action<string, string>? published, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
            return;

        // A tree being moved or copied hasn't finished work anywhere else:
        // holding the whole tree keeps go-to-navigation from activating a
        // folder for a catalog UPDATE the move is about to land on, and keeps a
        // bulk view of the tree off the catalog DB for the duration. The lease
        // is target-aware, so navigating INTO the folder being written into
        // waits too — moving a subfolder creates names under it.
        var transferAccess = await CatalogWorkAccess.AcquireFolderTreesAsync(
            sourceFolders.Where(path => !string.IsNullOrWhiteSpace(path)).Append(targetFolder), ct)
            .ConfigureAwait(false);
        try
        {
        // Blank entries are dropped, and paths are made absolute and compared case-insensitively,
        // so C:\A and c:\a are transferred once.
        foreach (var sourceFolder in sourceFolders
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Cancellation between folders ends the loop quietly; folders already done stay done.
            if (ct.IsCancellationRequested)
                break;

            if (!Directory.Exists(sourceFolder))
                continue;

            // Null means skip this folder: either a move into its own parent or no free name was
            // found.
            var destinationFolder = GetTransferTargetPath(sourceFolder, targetFolder, move);
            if (destinationFolder == null)
                continue;

            if (move)
            {
                // The journal entry is opened before the disk is touched and disposed at the end
                // of this iteration, whatever the outcome.
                await using var journalEntry = await OpenFolderMoveEntryAsync(
                    sourceFolder, destinationFolder, ct);
                try
                {
                    var acrossVolumes = false;
                    // The retry helper reruns the whole lambda, so the lambda only sets
                    // acrossVolumes; the copy then runs once, outside the retry loop.
                    await ExecuteDirectoryOperationWithRetryAsync(() =>
                    {
                        // Move the whole folder as one directory operation. A directory move
                        // cannot cross volumes: a different root, EXDEV (18) on Unix or
                        // ERROR_NOT_SAME_DEVICE (0x80070011) on Windows sends the tree to the
                        // copy below instead of being retried.
                        try { Directory.Move(sourceFolder, destinationFolder); }
                        catch (IOException ex) when (ex.HResult is 18 or unchecked((int)0x80070011)
                            || !string.Equals(Path.GetPathRoot(sourceFolder), Path.GetPathRoot(destinationFolder), StringComparison.OrdinalIgnoreCase))
                        {
                            // The filter matches a cross-volume error code, or any IOException
                            // when the two paths have different roots; every other IOException
                            // goes back to the retry loop and is retried.
                            acrossVolumes = true;
                            return Task.CompletedTask;
                        }
                        // Reached only after Directory.Move succeeded, so published never fires
                        // for a folder that is still at its source.
                        published?.Invoke(sourceFolder, destinationFolder);
                        return Task.CompletedTask;
                    }, ct);
                    if (acrossVolumes)
                    {
                        // The delete plan is taken before the copy, so only entries that existed
                        // before copying are deleted, and only once the whole tree has copied; a
                        // cancelled copy leaves the source whole.
                        await Task.Run(async () =>
                        {
                            var plan = BuildDeletePlan(sourceFolder, ct);
                            CopyDirectory(sourceFolder, destinationFolder, ct);
                            ct.ThrowIfCancellationRequested();
                            // Zero totals and a null reporter make the tree delete run without
                            // reporting progress.
                            await DeleteDirectoryTreeAsync(plan, 0, 0, null, ct);
                        }, ct).ConfigureAwait(false);
                        published?.Invoke(sourceFolder, destinationFolder);
                    }
                }
                catch (Exception ex)
                {
                    // Recording the failure and rethrowing ends the whole batch; this folder's
                    // catalog rows and safe-write rules are left untouched.
                    await journalEntry.FailedAsync(ex.Message, ct);
                    throw;
                }

                // Only after the disk work and the journal are settled are the source's catalog
                // rows removed and its safe-write rules carried to the new path.
                await journalEntry.AppliedAsync(ct);

                await _libraryService.RemoveCatalogTreeAsync(sourceFolder, ct);
                await MoveSafeWriteRulesAsync(sourceFolder, destinationFolder, ct);
            }
            else
            {
                // A copy writes no journal entry and does not touch the catalog; the callback
                // still reports the new destination.
                await Task.Run(() =>
                {
                    CopyDirectory(sourceFolder, destinationFolder, ct);
                }, ct).ConfigureAwait(false);
                published?.Invoke(sourceFolder, destinationFolder);
            }
        }
        }
        finally
        {
            // The lease was taken before the try, so it is released however the loop ends,
            // including by exception.
            if (transferAccess is not null)
                await transferAccess.DisposeAsync();
        }
    }

    /// <summary>
    /// Deletes each distinct existing folder either permanently, entry by entry, or through the
    /// recycle bin. Every plan is built before the first deletion, so a cancellation or enumeration
    /// failure while planning leaves all folders intact. Each folder then gets attribute
    /// normalization, a journal entry, the delete and a bounded catalog cleanup, with progress
    /// counted across all folders.
    /// </summary>
    public async Task DeleteAsync(IReadOnlyList<string> sourceFolders, bool permanentDelete, IProgress<FolderDeleteProgressInfo>? progress = null, CancellationToken ct = default)
    {
        var normalizedSources = sourceFolders
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .ToList();

        // With nothing valid to delete, the method returns before any lease or progress report.
        if (normalizedSources.Count == 0) return;

        // Deleting a tree removes its catalog rows in bulk; the lease keeps
        // that write batch off the shared catalog connection while items are
        // being navigated or cataloged, and makes navigation into the doomed
        // tree wait instead of activating paths being deleted underneath it.
        var deleteAccess = await CatalogWorkAccess
            .AcquireFolderTreesAsync(normalizedSources, ct)
            .ConfigureAwait(false);
        try
        {
        // The totals are zero because the entry count is only known once every plan has been
        // built.
        progress?.Report(new FolderDeleteProgressInfo
        {
            Phase = FolderDeleteProgressPhase.Preparing,
            CompletedEntries = 0,
            TotalEntries = 0,
        });

        var plans = await Task.Run(() =>
        {
            var plans = new List<DirectoryDeletePlan>(normalizedSources.Count);
            var currentProcessedEntries = 0;
            foreach (var sourceFolder in normalizedSources)
            {
                ct.ThrowIfCancellationRequested();
                var plan = BuildDeletePlan(sourceFolder, ct);
                plans.Add(plan);
                currentProcessedEntries += plan.TotalEntries + 1;
            }

            return (plans, currentProcessedEntries);
        }, ct).ConfigureAwait(false);

        // Each folder adds its files and directories plus one step for catalog cleanup: one folder
        // with three files and one subfolder plans 3 + 2 = 5 entries, so the total is 6; deleting
        // brings the count to 5 and the cleanup to 6.
        var totalEntries = plans.currentProcessedEntries;
        var processedEntries = 0;

        foreach (var plan in plans.plans)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new FolderDeleteProgressInfo
            {
                Phase = FolderDeleteProgressPhase.Delete,
                FolderName = Path.GetFileName(plan.RootPath),
                CompletedEntries = processedEntries,
                TotalEntries = totalEntries,
            });

            await Task.Run(() =>
            {
                // Clears read-only, hidden and system flags across the tree on a worker thread
                // before the journal entry opens, for the recycle-bin path as well as the
                // permanent one.
                PrepareDirectoryTreeForDelete(plan, ct);
            }, ct).ConfigureAwait(false);
            await using var journalEntry = await OpenFolderDeleteEntryAsync(
                plan.RootPath, plan.TotalEntries, permanentDelete, ct);
            try
            {
                // Both branches return the running count so that progress continues across
                // folders.
                if (permanentDelete)
                {
                    processedEntries = await DeleteDirectoryTreeAsync(
                        plan, processedEntries, totalEntries, progress, ct);
                }
                else
                {
                    processedEntries = await DeleteDirectoryWithShellSemanticsAsync(
                        plan, processedEntries, totalEntries, progress, ct);
                }
            }
            catch (Exception ex)
            {
                // As with moves, the first failing folder is journaled as failed and ends the
                // batch; folders before it stay deleted.
                await journalEntry.FailedAsync(ex.Message, ct);
                throw;
            }

            await journalEntry.AppliedAsync(ct);

            progress?.Report(new FolderDeleteProgressInfo
            {
                Phase = FolderDeleteProgressPhase.Cataloging,
                FolderName = Path.GetFileName(plan.RootPath),
                CompletedEntries = processedEntries,
                TotalEntries = totalEntries,
            });
            // Runs after the journal is marked applied. The cleanup catches every exception and
            // waits no longer than its bound, so a delete that reached the disk is never reported
            // as failed because of it.
            await RemoveCatalogTreeWithBoundedWaitAsync(plan.RootPath, ct);
            // The extra step counted per folder in the total, for the cleanup.
            processedEntries += 1;
            progress?.Report(new FolderDeleteProgressInfo
            {
                Phase = FolderDeleteProgressPhase.Completed,
                FolderName = Path.GetFileName(plan.RootPath),
                CompletedEntries = processedEntries,
                TotalEntries = totalEntries,
            });
        }
        }
        finally
        {
            if (deleteAccess is not null)
                await deleteAccess.DisposeAsync();
        }
    }

    /// <summary>
    /// Renames a folder in place under its parent and returns the new full path. It returns the
    /// unchanged source when the new name resolves to the same path, and null for blank input, a
    /// missing folder or a folder with no parent. A name that differs only in letter case compares
    /// equal, so it returns the source without renaming.
    /// </summary>
    public async Task<string?> RenameAsync(string sourceFolder, string newFolderName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sourceFolder) || string.IsNullOrWhiteSpace(newFolderName))
            return null;

        var normalizedSourceFolder = FolderPaths.Normalize(sourceFolder);
        if (!Directory.Exists(normalizedSourceFolder))
            return null;

        var parentFolder = Path.GetDirectoryName(normalizedSourceFolder);
        if (string.IsNullOrWhiteSpace(parentFolder))
            return null;

        var trimmedName = newFolderName.Trim();
        // Trailing separators are trimmed so the comparison below and the catalog rename get the
        // same path form as the source.
        var normalizedDestinationFolder = Path.GetFullPath(Path.Combine(parentFolder, trimmedName))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.Equals(normalizedSourceFolder, normalizedDestinationFolder, StringComparison.OrdinalIgnoreCase))
            return normalizedSourceFolder;

        // The rename moves the whole tree on disk, and the catalog move below
        // rewrites the shared connection: the lease makes plain navigation
        // into the tree — or the folder being renamed into — wait.
        var renameAccess = await CatalogWorkAccess.AcquireFolderTreesAsync(
            [normalizedSourceFolder, normalizedDestinationFolder], ct).ConfigureAwait(false);
        try
        {
        // An existing file or folder at the new name throws before anything moves; the check runs
        // only once the lease is held.
        if (Directory.Exists(normalizedDestinationFolder) || File.Exists(normalizedDestinationFolder))
            throw new IOException($"The destination folder already exists: {normalizedDestinationFolder}");

        await ExecuteDirectoryOperationWithRetryAsync(() =>
        {
            // Rename the tree as one operation.
            Directory.Move(normalizedSourceFolder, normalizedDestinationFolder);
            return Task.CompletedTask;
        }, ct);

        // Unlike a move, the catalog rows are renamed rather than removed, and the safe-write
        // rules then follow the folder.
        await _libraryService.RenameCatalogTreeAsync(normalizedSourceFolder, normalizedDestinationFolder, ct);
        await MoveSafeWriteRulesAsync(normalizedSourceFolder, normalizedDestinationFolder, ct);

        return normalizedDestinationFolder;
        }
        finally
        {
            if (renameAccess is not null)
                await renameAccess.DisposeAsync();
        }
    }

    /// <summary>
    /// Retries only IOException and UnauthorizedAccessException; any other exception type
    /// propagates from the first attempt. On the last attempt the filters no longer match, so that
    /// attempt's exception propagates unchanged.
    /// </summary>
    private static async Task ExecuteDirectoryOperationWithRetryAsync(Func<Task> operation, CancellationToken ct)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < DirectoryOperationMaxAttempts; attempt++)
        {
            // A cancellation seen before an attempt throws without running it. One seen during
            // the delay throws from Task.Delay.
            ct.ThrowIfCancellationRequested();

            try
            {
                // Before every retry, all SQLite connection pools are cleared, which closes idle
                // pooled connections and the file handles they hold in case one of them keeps a
                // database file in the tree open.
                if (attempt > 0)
                    SqliteConnection.ClearAllPools();
                await operation();
                return;
            }
            catch (IOException ex) when (attempt < DirectoryOperationMaxAttempts - 1)
            {
                lastException = ex;
                await Task.Delay(DirectoryOperationRetryDelay, ct);
            }
            catch (UnauthorizedAccessException ex) when (attempt < DirectoryOperationMaxAttempts - 1)
            {
                lastException = ex;
                await Task.Delay(DirectoryOperationRetryDelay, ct);
            }
        }

        if (lastException != null)
            throw lastException;
    }
    /// <summary>
    /// Deletes a planned tree without recursion: all files first, then the directories deepest
    /// first, each through the retry helper. It adds one to processedEntries per entry and returns
    /// the new count. Entries already gone count as done, so an entry removed by someone else does
    /// not fail the delete.
    /// </summary>
    private async Task<int> DeleteDirectoryTreeAsync(
        DirectoryDeletePlan plan,
        int processedEntries,
        int totalEntries,
        IProgress<FolderDeleteProgressInfo>? progress,
        CancellationToken ct)
    {
        var lastReportedProcessed = -1;
        var lastReportedAtUtc = DateTime.UtcNow;

        foreach (var filePath in plan.Files)
        {
            ct.ThrowIfCancellationRequested();
            await ExecuteDirectoryOperationWithRetryAsync(() =>
            {
                if (!File.Exists(filePath)) return Task.CompletedTask;
                // The cross-volume move skips PrepareDirectoryTreeForDelete, so this is its only
                // attribute reset; on Windows a read-only file makes File.Delete throw
                // UnauthorizedAccessException.
                TryNormalizeFileAttributes(filePath);
                File.Delete(filePath);
                return Task.CompletedTask;
            }, ct);

            processedEntries++;
            ReportDeleteProgressIfNeeded(progress, plan.RootPath, processedEntries, totalEntries, ref lastReportedProcessed, ref lastReportedAtUtc);
        }

        foreach (var directoryPath in plan.Directories)
        {
            ct.ThrowIfCancellationRequested();
            await ExecuteDirectoryOperationWithRetryAsync(() =>
            {
                // Directories are ordered deepest first, so each one is empty by the time it is removed.
                if (!Directory.Exists(directoryPath)) return Task.CompletedTask;
                TryNormalizeDirectoryAttributes(directoryPath);
                // Because the delete is not recursive, a directory that gained content after
                // planning fails and is retried rather than emptied.
                Directory.Delete(directoryPath, recursive: false);
                return Task.CompletedTask;
            }, ct);

            processedEntries++;
            ReportDeleteProgressIfNeeded(progress, plan.RootPath, processedEntries, totalEntries, ref lastReportedProcessed, ref lastReportedAtUtc);
        }

        return processedEntries;
    }

    /// <summary>
    /// Catalog cleanup runs after the folder is already gone. Bound how long a
    /// delete waits on it: <see cref="ILibraryService.RemoveCatalogTreeAsync"/>
    /// shares the folder-tree lease with plain navigation/scan, so an
    /// unbounded await lets queued navigation hold the delete (whose caller
    /// runs with app activity suspended) at the cataloging step indefinitely.
    /// </summary>
    private static readonly TimeSpan CatalogCleanupTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Clears the catalog rows for a just-deleted folder, waiting at most
    /// <see cref="CatalogCleanupTimeout"/> for a competing folder-tree lease.
    /// A timeout abandons the wait, not the cleanup: the wait — lease
    /// acquisition included — is handed to a background task so the rows
    /// still get cleaned up once whatever holds the tree releases it.
    /// </summary>
    private async Task RemoveCatalogTreeWithBoundedWaitAsync(string sourceFolder, CancellationToken ct)
    {
        try
        {
            // Linking only to CancellationToken.None leaves the caller's token out, so the
            // 15-second timer is the only thing that cancels this wait.
            using var cleanupCts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None);
            cleanupCts.CancelAfter(CatalogCleanupTimeout);
            await _libraryService.RemoveCatalogTreeAsync(sourceFolder, cleanupCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Log.Warning("[FOLDER-DELETE] Catalog cleanup timed out for {FolderPath}; scheduling background cleanup.", sourceFolder);
            ScheduleCatalogCleanup(sourceFolder);
        }
        catch (Exception ex)
        {
            // Losing the cleanup must never turn a successful prior delete
            // into a failed one.
            Log.Warning(ex, "[FOLDER-DELETE] Catalog cleanup failed for {FolderPath}; scheduling background cleanup.", sourceFolder);
            ScheduleCatalogCleanup(sourceFolder);
        }
    }

    /// <summary>
    /// Fire-and-forget: nothing awaits the task, it waits for the lease with no token or time
    /// limit, and every exception is logged inside it.
    /// </summary>
    private void ScheduleCatalogCleanup(string sourceFolder)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var access = await CatalogWorkAccess.AcquireFolderTreesAsync([sourceFolder])
                    .ConfigureAwait(false);
                try
                {
                    await _libraryService.RemoveCatalogTreeAsync(sourceFolder, CancellationToken.None);
                    Log.Information("[FOLDER-DELETE] Background catalog cleanup completed for {FolderPath}.", sourceFolder);
                }
                finally
                {
                    if (access is not null)
                        await access.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[FOLDER-DELETE] Background catalog cleanup failed for {FolderPath}.", sourceFolder);
            }
        });
    }

    /// <summary>
    /// True when the entry is a link that Windows will happily enter but whose
    /// contents belong elsewhere entirely -- typically a VM's shared virtual-disk
    /// folder, which can be many gigabytes. Only the link itself may be deleted,
    /// never what it leads to.
    /// </summary>
    private static bool IsLinkedElsewhere(FileSystemInfo info)
    {
        try
        {
            // Ordinary files and directories return false here without resolving any target.
            if ((info.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                return false;

            // Reparse points without a link target (cloud placeholders and
            // similar) are safe to descend.
            return info.LinkTarget != null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[FOLDER-TRANSFER] Could not classify {Path}; treating it as a link so the walk stays inside the selection.", info.FullName);
            return true;
        }
    }

    /// <summary>
    /// Lists everything a delete of sourceFolder must remove, so the deletion itself never
    /// enumerates. Linked child directories are listed so the link itself is removed, but their
    /// contents are not walked. The walk uses an explicit stack, so deep trees do not recurse.
    /// </summary>
    private static DirectoryDeletePlan BuildDeletePlan(string sourceFolder, CancellationToken ct)
    {
        var files = new List<string>();
        var directories = new List<string> { sourceFolder };
        var root = new DirectoryInfo(sourceFolder);

        if (IsLinkedElsewhere(root))
        {
            // Deleting the selected item itself is a user decision; deleting what
            // it points at is not. Remove the link alone and leave the target be.
            Log.Information("[FOLDER-DELETE] {FolderPath} is a link to {LinkTarget}; deleting the link and leaving its contents alone.",
                sourceFolder, root.LinkTarget);
            return new DirectoryDeletePlan(sourceFolder, files, directories);
        }

        var pending = new Stack<DirectoryInfo>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = pending.Pop();

            foreach (var childDirectory in current.EnumerateDirectories())
            {
                ct.ThrowIfCancellationRequested();
                directories.Add(childDirectory.FullName);

                // Only descend into directories that genuinely belong to the
                // selection. Walking through a link would delete whatever it
                // points at, far outside the selection.
                if (IsLinkedElsewhere(childDirectory))
                {
                    Log.Information("[FOLDER-DELETE] {FolderPath} is a link to {LinkTarget}; deleting the link and leaving its contents alone.",
                        childDirectory.FullName, childDirectory.LinkTarget);
                    continue;
                }

                pending.Push(childDirectory);
            }

            foreach (var file in current.EnumerateFiles())
            {
                ct.ThrowIfCancellationRequested();
                files.Add(file.FullName);
            }
        }

        // Deepest first puts children before parents: C:\A\B\C with three separators sorts before
        // C:\A\B with two and C:\A with one. Ties at equal depth fall back to reverse ordinal
        // order, so the order is deterministic.
        directories.Sort((left, right) =>
        {
            var depthComparison = CountPathDepth(right).CompareTo(CountPathDepth(left));
            return depthComparison != 0 ? depthComparison : string.CompareOrdinal(right, left);
        });

        return new DirectoryDeletePlan(sourceFolder, files, directories);
    }

    /// <summary>
    /// Per-entry failures are logged inside the helpers and skipped, so only cancellation stops
    /// this pass.
    /// </summary>
    private static void PrepareDirectoryTreeForDelete(DirectoryDeletePlan plan, CancellationToken ct)
    {
        foreach (var filePath in plan.Files)
        {
            ct.ThrowIfCancellationRequested();
            TryNormalizeFileAttributes(filePath);
        }

        foreach (var directoryPath in plan.Directories)
        {
            ct.ThrowIfCancellationRequested();
            TryNormalizeDirectoryAttributes(directoryPath);
        }
    }

    /// <summary>
    /// Replaces every attribute with Normal, clearing read-only, hidden and system. Missing files
    /// and links are left alone, and a failure is only logged.
    /// </summary>
    private static void TryNormalizeFileAttributes(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                return;

            // Links are intentionally not rewritten here, because changing their attributes would touch the linked target.
            if (IsLinkedElsewhere(fileInfo))
                return;

            File.SetAttributes(filePath, FileAttributes.Normal);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[FOLDER-DELETE] Could not normalize file attributes for {FilePath}", filePath);
        }
    }

    private static void TryNormalizeDirectoryAttributes(string directoryPath)
    {
        try
        {
            if (Directory.Exists(directoryPath))
            {
                var attributes = File.GetAttributes(directoryPath);
                // Only ReadOnly, Hidden and System are cleared; every other flag, Directory
                // included, is written back as it was.
                attributes &= ~FileAttributes.ReadOnly;
                attributes &= ~FileAttributes.Hidden;
                attributes &= ~FileAttributes.System;
                File.SetAttributes(directoryPath, attributes);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[FOLDER-DELETE] Could not normalize directory attributes for {FolderPath}", directoryPath);
        }
    }

    /// <summary>
    /// Counts both separator characters, so a path that mixes / and \ still gets its full depth.
    /// </summary>
    private static int CountPathDepth(string path)
    {
        return path.Count(ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Sends the folder to the recycle bin through the Visual Basic file-system helper. Error
    /// dialogs may still appear, and with UICancelOption.DoNothing a cancelled dialog returns
    /// without an exception.
    /// </summary>
    private static void DeleteDirectoryWithShellSemantics(string path)
    {
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
            path,
            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
            Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
    }

    /// <summary>
    /// Deletes the whole folder in one shell call, so there is no per-entry progress. If the folder
    /// still exists afterwards, the thrown UnauthorizedAccessException makes the retry helper try
    /// again, up to ten times.
    /// </summary>
    private async Task<int> DeleteDirectoryWithShellSemanticsAsync(
        DirectoryDeletePlan plan,
        int processedEntries,
        int totalEntries,
        IProgress<FolderDeleteProgressInfo>? progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        await ExecuteDirectoryOperationWithRetryAsync(() =>
        {
            if (!Directory.Exists(plan.RootPath))
                return Task.CompletedTask;

            DeleteDirectoryWithShellSemantics(plan.RootPath);
            if (Directory.Exists(plan.RootPath))
                throw new UnauthorizedAccessException($"Windows did not delete the folder. Elevated permissions may be required: {plan.RootPath}");

            return Task.CompletedTask;
        }, ct);

        // The count jumps straight to one short of the total, leaving the last step for cleanup: 0
        // of 6 becomes 5. Max keeps the count from going backwards.
        processedEntries = Math.Max(processedEntries, totalEntries - 1);
        progress?.Report(new FolderDeleteProgressInfo
        {
            Phase = FolderDeleteProgressPhase.Delete,
            FolderName = Path.GetFileName(plan.RootPath),
            CompletedEntries = processedEntries,
            TotalEntries = totalEntries,
        });

        return processedEntries;
    }

    /// <summary>
    /// Throttles delete progress. A report goes out when at least ten entries or 150 ms have passed
    /// since the last one, or when the count reaches one short of the total. lastReportedProcessed
    /// starts at -1, so without the time rule the first report comes at the ninth entry, since 9 −
    /// (−1) = 10. Both ref values change only when a report goes out.
    /// </summary>
    private static void ReportDeleteProgressIfNeeded(
        IProgress<FolderDeleteProgressInfo>? progress,
        string rootPath,
        int processedEntries,
        int totalEntries,
        ref int lastReportedProcessed,
        ref DateTime lastReportedAtUtc)
    {
        if (progress == null)
            return;

        var now = DateTime.UtcNow;
        var isCompletionUpdate = processedEntries == totalEntries - 1;
        var elapsedEnough = now - lastReportedAtUtc >= TimeSpan.FromMilliseconds(150);
        var advancedEnough = processedEntries - lastReportedProcessed >= 10;
        if (!isCompletionUpdate && !advancedEnough && !elapsedEnough)
            return;

        lastReportedProcessed = processedEntries;
        lastReportedAtUtc = now;
        progress.Report(new FolderDeleteProgressInfo
        {
            Phase = FolderDeleteProgressPhase.Delete,
            FolderName = Path.GetFileName(rootPath),
            CompletedEntries = processedEntries,
            TotalEntries = totalEntries,
        });
    }
    /// <summary>
    /// Invoked with the destination and work-file paths once a staged copy is complete but not yet
    /// published; null unless assigned.
    /// </summary>
    internal static Action<string, string>? AfterFolderCopyStagedForTests;

    /// <summary>
    /// On Windows the destination name never holds a partial file; elsewhere the name is created at
    /// open and removed again if the copy does not finish.
    /// </summary>
    internal static void CopyFile(string sourcePath, string destinationPath, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            // The destination name is claimed only after the staged copy is
            // complete: a failure part-way through must never leave a
            // truncated image at a name the caller (or the collision probe's
            // next candidate) treats as free.
            CopyThroughAWorkFile(sourcePath, destinationPath, ct);
        }
        else
        {
            CopyClaimingTheNameWithTheOpenFlag(sourcePath, destinationPath, ct);
        }
    }

    /// <summary>
    /// Copies into a work file in the destination folder that is then
    /// published into its collision-probed name; a failed copy removes only
    /// its own work file.
    /// </summary>
    private static void CopyThroughAWorkFile(string sourcePath, string destinationPath, CancellationToken ct)
    {
        var scratchPath = SafeWriteScratch.CreateWritePath(destinationPath);
        var completed = false;
        try
        {
            using (var sourceStream = new FileStream(
                       sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
            using (var scratchStream = new FileStream(
                       scratchPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan))
            {
                var buffer = new byte[131072];
                int bytesRead;
                while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Returning here leaves completed false, so the finally removes the work file
                    // and the destination name is never created.
                    if (ct.IsCancellationRequested)
                        return;
                    scratchStream.Write(buffer, 0, bytesRead);
                }
            }

            // Timestamps and attributes go onto the work file before publication, so the file
            // appears at its final name already carrying them.
            File.SetCreationTimeUtc(scratchPath, File.GetCreationTimeUtc(sourcePath));
            File.SetLastWriteTimeUtc(scratchPath, File.GetLastWriteTimeUtc(sourcePath));
            File.SetAttributes(scratchPath, File.GetAttributes(sourcePath));
            AfterFolderCopyStagedForTests?.Invoke(destinationPath, scratchPath);
            ExclusivePublication.Publish(scratchPath, destinationPath);
            completed = true;
        }
        finally
        {
            if (!completed)
            {
                try
                {
                    if (File.Exists(scratchPath))
                        SafeWriteScratch.DeleteWorkFile(scratchPath);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[FOLDER-TRANSFER] Could not remove the partial copy at {ScratchPath}.", scratchPath);
                }
            }
        }
    }

    /// <summary>
    /// Claims the probed destination name with the open itself:
    /// <see cref="FileMode.CreateNew"/> fails if the name exists. On Unix the
    /// creator owns the file, so honoring the source's read-only attribute
    /// after the copy stays within the owner's own authority.
    /// </summary>
    private static void CopyClaimingTheNameWithTheOpenFlag(string sourcePath, string destinationPath, CancellationToken ct)
    {
        var claimedTheName = false;
        var completed = false;
        try
        {
            using (var sourceStream = new FileStream(
                       sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
            using (var destinationStream = new FileStream(
                       destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan))
            {
                // Set only once CreateNew has succeeded, so a name that already existed, which
                // makes the open throw, is never deleted by the cleanup below.
                claimedTheName = true;
                var buffer = new byte[131072];
                int bytesRead;
                while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (ct.IsCancellationRequested)
                        return;
                    destinationStream.Write(buffer, 0, bytesRead);
                }
            }

            // Set before timestamps and attributes are copied, so a failure in that step leaves
            // the fully copied file in place and propagates.
            completed = true;
            File.SetCreationTimeUtc(destinationPath, File.GetCreationTimeUtc(sourcePath));
            File.SetLastWriteTimeUtc(destinationPath, File.GetLastWriteTimeUtc(sourcePath));
            File.SetAttributes(destinationPath, File.GetAttributes(sourcePath));
        }
        finally
        {
            if (claimedTheName && !completed)
            {
                try
                {
                    if (File.Exists(destinationPath))
                        File.Delete(destinationPath);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[FOLDER-TRANSFER] Could not remove the partial copy at {DestinationPath}.", destinationPath);
                }
            }
        }
    }

    /// <summary>
    /// Copies a tree with an explicit stack, creating each destination subdirectory before
    /// descending into it and copying files through CopyFile. Child directories that are links are
    /// skipped entirely. Cancellation returns without throwing and leaves whatever was already
    /// copied; the cross-volume move checks the token afterwards.
    /// </summary>
    private static void CopyDirectory(string sourceFolder, string destinationFolder, CancellationToken ct)
    {
        Directory.CreateDirectory(destinationFolder);
        var pending = new Stack<(DirectoryInfo Source, string Destination)>();
        pending.Push((new DirectoryInfo(sourceFolder), destinationFolder));

        while (pending.Count > 0)
        {
            if (ct.IsCancellationRequested)
                return;

            var current = pending.Pop();
            foreach (var childDirectory in current.Source.EnumerateDirectories())
            {
                if (ct.IsCancellationRequested)
                    return;

                // Same rule as the delete walk: never copy across a link that
                // leads out of the selection as though the target were ours.
                if (IsLinkedElsewhere(childDirectory))
                {
                    Log.Information("[FOLDER-TRANSFER] Skipping {FolderPath}: it is a link to {LinkTarget}, not part of the folder being copied.",
                        childDirectory.FullName, childDirectory.LinkTarget);
                    continue;
                }

                var destinationDirectory = Path.Combine(current.Destination, childDirectory.Name);
                Directory.CreateDirectory(destinationDirectory);
                pending.Push((childDirectory, destinationDirectory));
            }

            foreach (var sourceFile in current.Source.EnumerateFiles())
            {
                if (ct.IsCancellationRequested)
                    return;

                CopyFile(sourceFile.FullName, Path.Combine(current.Destination, sourceFile.Name), ct);
            }
        }
    }

    /// <summary>
    /// Picks where a transferred folder lands: targetFolder plus the folder's name, or the first
    /// free "- Copy" variant. For Photos, with Photos and Photos - Copy already present, the result
    /// is Photos - Copy (2). Null is returned only for a move into the folder's own parent or if
    /// the probe runs out of suffixes.
    /// </summary>
    private static string? GetTransferTargetPath(string sourceFolder, string targetFolder, bool move)
    {
        // Trimming first keeps a trailing separator from making Path.GetFileName return an empty
        // name.
        var folderName = Path.GetFileName(sourceFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var directTarget = Path.Combine(targetFolder, folderName);

        // Only moves are refused here; copying a folder into its own parent falls through to the
        // probe and gets a "- Copy" name.
        if (move)
        {
            var parentFolder = Path.GetDirectoryName(sourceFolder);
            if (!string.IsNullOrWhiteSpace(parentFolder)
                && string.Equals(Path.GetFullPath(parentFolder), Path.GetFullPath(targetFolder), StringComparison.OrdinalIgnoreCase))
                return null;
        }

        if (!Directory.Exists(directTarget) && !File.Exists(directTarget))
            return directTarget;

        for (var suffix = 1; suffix < int.MaxValue; suffix++)
        {
            var candidate = Path.Combine(targetFolder, $"{folderName} - Copy{(suffix == 1 ? string.Empty : $" ({suffix})")}");
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Ten attempts 150 ms apart bound a retried disk operation at nine waits, about 1.35 s, plus
    /// the time the attempts themselves take.
    /// </summary>
    private const int DirectoryOperationMaxAttempts = 10;
    private static readonly TimeSpan DirectoryOperationRetryDelay = TimeSpan.FromMilliseconds(150);
    private readonly ILibraryService _libraryService;
    private readonly ISafeWritePolicy? _safeWritePolicy;
    private readonly IOperationGate? _operationGate;

    /// <summary>
    /// The root path, every file to remove, and every directory to remove ordered deepest first, so
    /// the root comes last.
    /// </summary>
    private sealed record DirectoryDeletePlan(
        string RootPath,
        IReadOnlyList<string> Files,
        IReadOnlyList<string> Directories)
    {
        /// <summary>
        /// Counts the root among the directories: three files under a root with one subfolder give
        /// 3 + 2 = 5.
        /// </summary>
        public int TotalEntries => Files.Count + Directories.Count;
    }
}

using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// The one place that measures what versioning has cost and offers to give it back.
/// </summary>
public sealed class ArchiveVersionCleanupService : IArchiveVersionCleanupService
{
    /// <summary>The journal kind the clear is recorded under. Kept in one place so the venture-card read and the clear agree.</summary>
    public const string ClearOperationKind = "VersionsCleared";

    private readonly IFileVersionService _versionService;
    private readonly IOperationGate? _operationGate;
    private readonly ILogger<ArchiveVersionCleanupService>? _logger;

    public ArchiveVersionCleanupService(
        IFileVersionService versionService,
        IOperationGate? operationGate = null,
        ILogger<ArchiveVersionCleanupService>? logger = null)
    {
        _versionService = versionService;
        _operationGate = operationGate;
        _logger = logger;
    }

    /// <summary>
    /// Reports the space versioning uses now. VersionBytes covers the version blobs plus the index
    /// database and its -wal and -shm files. UndoHistoryBytes covers the custody directory.
    /// </summary>
    public async Task<ArchiveVersionSpace> MeasureAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);

        var usage = await _versionService.GetUsageAsync(catalogRoot, ct).ConfigureAwait(false);
        var versioningEnabled = await _versionService.IsVersioningEnabledAsync(catalogRoot, ct).ConfigureAwait(false);

        return new ArchiveVersionSpace
        {
            CatalogFolderPath = catalogRoot,
            VersioningEnabled = versioningEnabled,
            VersionsKept = usage.RetainedVersions,
            FilesCovered = usage.CoveredFiles,
            VersionBytes = MeasureVersionStore(catalogRoot),
            UndoHistoryBytes = FileVersionService.MeasureDirectory(ResolveCustodyDirectory(catalogRoot))
        };
    }

    /// <summary>
    /// Reconciles the version store with the files on disk and reports what that changed. Nothing on disk is touched
    /// except blobs nothing references any more - the storm a busy session leaves, and exactly what versioning's design
    /// promises to collect.
    /// </summary>
    public async Task<ArchiveVersionSweepResult> SweepOrphanedVersionsAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);

        // Sweeping is what turns the custody promise into reclaimed disk, so it speaks for the journal.
        // Two things are owed before disk is decided - and neither may be skipped in silence, because doing so is
        // exactly how a recovery copy goes missing: an interrupted promotion still parks its original in custody, so it
        // is settled first and reported settled; and where the journal cannot say which copies it names, every stray is
        // kept. It is the safe default - a kept path costs disk - and the next sweep, run after the journal is readable,
        // removes whatever is genuinely a stray then.
        if (!TryListDirectory(catalogRoot))
        {
            return Skipped(catalogRoot, "the catalog folder could not be read");
        }

        // Interrupted promotions are settled before any version is released or stray judged.
        // Otherwise an original still parked in custody could look unreferenced and be removed. A
        // failure here skips the release and the stray step alike.
        if (_operationGate is not null)
        {
            try
            {
                var settled = await _operationGate.FinishInterruptedPromotionsAsync(catalogRoot, ct).ConfigureAwait(false);
                if (settled > 0)
                {
                    _logger?.LogInformation(
                        "[VERSIONS] Settled {Finished} interrupted promotion(s) under {CatalogRoot} before sweeping",
                        settled,
                        catalogRoot);
                }
            }
            catch (Exception exception)
            {
                _logger?.LogWarning(
                    exception,
                    "Could not settle interrupted promotions under {CatalogRoot}; stray blobs are left alone this time",
                    catalogRoot);
                return Skipped(catalogRoot, "interrupted promotions could not be settled first");
            }
        }

        // The catalogue's verdict is one storage answer per file, so every file that asks about the same directory asks
        // it once. An answer given before the directory was emptied says 'missing', and releasing on it would cost a
        // versioned file its own restore point - so the directory is asked again, and a directory that cannot be asked
        // at all is not emptied.
        var released = 0;
        long reclaimed = 0;
        var directoryIsReadable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        var referenced = await _versionService.GetPathsWithRetainedVersionsAsync(catalogRoot, ct).ConfigureAwait(false);
        // Only paths that still have retained versions are examined. A file that still exists
        // keeps its versions whatever else happens.
        foreach (var relativePath in referenced)
        {
            ct.ThrowIfCancellationRequested();

            var path = Path.Combine(catalogRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path))
            {
                continue;
            }

            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            if (!directoryIsReadable.TryGetValue(directory, out var readable))
            {
                // A directory that does not exist counts as readable, because the file really is
                // gone. A directory that exists but cannot be listed may hide the file, so its
                // versions are kept.
                readable = !Directory.Exists(directory) || TryListDirectory(directory);
                // The answer is cached per directory, compared case-insensitively, so many missing
                // files under one folder trigger only one listing.
                directoryIsReadable[directory] = readable;
            }

            if (!readable)
            {
                continue;
            }

            var outcome = await _versionService.ReleaseVersionsForMissingFileAsync(catalogRoot, relativePath, ct)
                .ConfigureAwait(false);
            released += outcome.Released;
            reclaimed += outcome.BytesReclaimed;
        }

        IReadOnlySet<string>? referencedHashes = null;
        // With no gate, referencedHashes stays null and the removal relies only on the version
        // service's own references. With a gate, failing to read the journal skips the removal,
        // because keeping a stray only costs disk.
        if (_operationGate is not null)
        {
            try
            {
                referencedHashes = await _operationGate.GetCopiesTheJournalNamesAsync(catalogRoot, ct).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger?.LogWarning(
                    exception,
                    "Could not ask the journal which copies it names under {CatalogRoot}; stray blobs are left alone this time",
                    catalogRoot);
                return Skipped(catalogRoot, "the journal could not say which copies it still names");
            }
        }

        var strays = await _versionService.RemoveStrayVersionBlobsAsync(catalogRoot, referencedHashes, ct)
            .ConfigureAwait(false);

        // The sweep is logged only when something was released or removed. The reported bytes
        // combine both steps.
        if (released > 0 || strays.Released > 0)
        {
            _logger?.LogInformation(
                "[VERSIONS] Swept {CatalogRoot}: released {Released} orphaned version(s) and removed {Strays} stray blob(s), {Bytes} bytes",
                catalogRoot,
                released,
                strays.Released,
                reclaimed + strays.BytesReclaimed);
        }

        return new ArchiveVersionSweepResult
        {
            CatalogFolderPath = catalogRoot,
            OrphanedVersionsReleased = released,
            StrayBlobsRemoved = strays.Released,
            BytesReclaimed = reclaimed + strays.BytesReclaimed
        };
    }

    /// <summary>
    /// A skipped result reports zeros and a reason. This means the sweep was held back, not that
    /// nothing needed doing.
    /// </summary>
    private static ArchiveVersionSweepResult Skipped(string catalogRoot, string reason)
        => new()
        {
            CatalogFolderPath = catalogRoot,
            OrphanedVersionsReleased = 0,
            StrayBlobsRemoved = 0,
            BytesReclaimed = 0,
            Skipped = true,
            SkipReason = reason
        };

    private static bool TryListDirectory(string path)
    {
        try
        {
            // Reading one entry is enough to prove the directory can be listed. Any exception
            // counts as unreadable.
            _ = Directory.EnumerateFileSystemEntries(path).FirstOrDefault();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<long> GetUndoHistoryBudgetAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);

        var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(
            CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath), createIfMissing: false);

        return await CatalogSettingsStore.GetUndoHistoryBytesAsync(databasePath, ct).ConfigureAwait(false);
    }

    public async Task SetUndoHistoryBudgetAsync(string catalogFolderPath, long bytes, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        // A budget of zero or less is refused, so the undo history always has a positive byte
        // limit.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytes);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        // Unlike the reader, this path may create the catalogue directory so the setting has
        // somewhere to be stored.
        var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot, createIfMissing: true);

        await CatalogSettingsStore.SetUndoHistoryBytesAsync(databasePath, bytes, ct).ConfigureAwait(false);

        // The gate measures its custody directory against this no more than once an hour, so a change made in settings
        // would otherwise wait that long to apply. Dropping the cached measurement is what makes the next step read it.
        (_operationGate as OperationGate)?.InvalidateCustodyBudget(catalogRoot);
    }

    public async Task<ArchiveVersionClearResult> ClearAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        // The before measurement feeds both the journal entry and the reclaimed figure, so it is
        // taken before anything is switched off or deleted.
        var before = await MeasureAsync(catalogRoot, ct).ConfigureAwait(false);

        // Journalled before anything is removed, so an interrupted clear leaves the same account of itself the other
        // operations leave - one that startup settles rather than a half-cleared store nobody accounted for.
        await TryJournalAsync(catalogRoot, before, ct).ConfigureAwait(false);

        // Each stage runs even if an earlier one failed. A failure only clears complete, so as
        // much as possible is removed on every attempt.
        var complete = await TrySwitchOffAsync(catalogRoot, ct).ConfigureAwait(false);

        try
        {
            await _versionService.DeleteVersionStoreAsync(catalogRoot, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            complete = false;
            _logger?.LogWarning(exception, "Could not delete the version store for {CatalogRoot}", catalogRoot);
        }

        try
        {
            var store = new OperationJournalStore(CatalogStoragePathResolver.ResolveJournalDatabasePath(catalogRoot, createIfMissing: false));
            await store.ReleaseAllCustodyAsync(ClearOperationKind, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            complete = false;
            _logger?.LogWarning(exception, "Could not release the journal's custody copies for {CatalogRoot}", catalogRoot);
        }

        // Everything is measured rather than trusted: a clear that could not take every byte away says so
        // instead of reporting space it did not actually give back.
        var retainedAfter = MeasureVersionStore(catalogRoot)
            + FileVersionService.MeasureDirectory(ResolveCustodyDirectory(catalogRoot));
        if (retainedAfter > 0)
        {
            complete = false;
        }

        // Reclaimed space is the before total minus what remains, never below zero. For example,
        // 500 before and 120 left gives 380. If files grew meanwhile, the result is 0, not a
        // negative number.
        var reclaimed = Math.Max(0, before.TotalBytes - retainedAfter);
        return new ArchiveVersionClearResult
        {
            BytesReclaimed = reclaimed,
            VersionsRemoved = before.VersionsKept,
            Complete = complete,
            Message = retainedAfter > 0
                ? $"{retainedAfter} byte(s) could not be removed and are still on disk."
                : null
        };
    }

    private async Task<bool> TrySwitchOffAsync(string catalogRoot, CancellationToken ct)
    {
        try
        {
            // Versioning rules are cleared before versioning is disabled. Per-folder keys under
            // "full_file_versions:" are removed one by one, so none can later switch capture back
            // on.
            await _versionService.SetFullFileVersioningAsync(catalogRoot, null, ct).ConfigureAwait(false);
            await ClearNestedFullFileRulesAsync(catalogRoot, ct).ConfigureAwait(false);
            await _versionService.SetVersioningEnabledAsync(catalogRoot, false, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            // A settings write that failed is still worth an attempt at the store; the investigation sees that versioning
            // was never switched off rather than believing a clear that did not happen.
            _logger?.LogWarning(exception, "Could not switch versioning off for {CatalogRoot}", catalogRoot);
            return false;
        }
    }

    private static async Task ClearNestedFullFileRulesAsync(string catalogRoot, CancellationToken ct)
    {
        var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot, createIfMissing: false);
        // Only keys with this exact prefix are removed. Other catalogue settings are left in
        // place.
        var entries = await CatalogSettingsStore.GetByPrefixAsync(databasePath, "full_file_versions:", ct).ConfigureAwait(false);
        foreach (var key in entries.Keys)
        {
            await CatalogSettingsStore.RemoveAsync(databasePath, key, ct).ConfigureAwait(false);
        }
    }

    private async Task TryJournalAsync(string catalogRoot, ArchiveVersionSpace before, CancellationToken ct)
    {
        try
        {
            var store = new OperationJournalStore(
                CatalogStoragePathResolver.ResolveJournalDatabasePath(catalogRoot, createIfMissing: true));

            // The clear is recorded as not undoable, because the deleted versions cannot be
            // brought back.
            var operation = await store.BeginOperationAsync(new OperationPlan
            {
                Kind = ClearOperationKind,
                Origin = OperationOrigin.UserAction,
                ScopeRoot = catalogRoot,
                IsUndoable = false,
                Items =
                [
                    new OperationItemPlan
                    {
                        ChangeKind = ClearOperationKind,
                        CatalogRoot = catalogRoot,
                        SourcePath = catalogRoot,
                        FieldSection = "Versions",
                        FieldKey = "ReclaimedBytes",
                        OldValue = before.TotalBytes.ToString(),
                        NewValue = "0"
                    }
                ]
            }, ct).ConfigureAwait(false);

            // A one-off operation has exactly one item, and finishing it while it is still only planned would strand it
            // for startup recovery to complete later - which is fine, but is not the account a clean run leaves.
            var item = await store.ClaimNextPlannedItemAsync(operation.OperationId, ct).ConfigureAwait(false);
            if (item is not null)
            {
                await store.SetItemStatusAsync(item.ItemId, OperationItemStatus.Applied, null, ct).ConfigureAwait(false);
            }

            await store.CompleteOperationAsync(operation.OperationId, null, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The journal is the account of what was done, never a gate in front of doing it.
            _logger?.LogWarning(exception, "Could not journal the version cleanup for {CatalogRoot}", catalogRoot);
        }
    }

    /// <summary>The version database together with its write-ahead companions - the integrity check reaches every byte versioning wrote there.</summary>
    private static long MeasureVersionStore(string catalogRoot)
    {
        var versionsRoot = CatalogStoragePathResolver.ResolveVersionsDirectory(catalogRoot, createIfMissing: false);
        var database = CatalogStoragePathResolver.ResolveVersionDatabasePath(catalogRoot, createIfMissing: false);

        // The blobs are in the catalog's own versions folder, and the index in its sidecar - both are measured where
        // they actually live rather than assumed to sit beside one another.
        var bytes = FileVersionService.MeasureDirectory(versionsRoot);
        // The empty suffix is the database file itself. The -wal and -shm files are SQLite's
        // write-ahead companions, and a missing one simply adds nothing.
        foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
        {
            try
            {
                var file = new FileInfo(database + suffix);
                if (file.Exists)
                {
                    bytes += file.Length;
                }
            }
            catch (Exception)
            {
                // A file that cannot be measured is counted as nothing rather than failing the whole investigation.
            }
        }

        return bytes;
    }

    private static string ResolveCustodyDirectory(string catalogRoot)
        => Path.Combine(CatalogStoragePathResolver.ResolveSidecarDirectory(catalogRoot, createIfMissing: false), "operations");
}

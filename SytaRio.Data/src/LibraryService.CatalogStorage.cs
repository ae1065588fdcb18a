/*
 * Moves catalog databases between the catalog folder on a media volume and a per-volume cache
 * directory on the computer, and keeps the catalog registry pointing at wherever they live. A move
 * is first scheduled as a row in catalog_storage_moves, keyed by catalog and stored with a
 * volume-relative path. Later, once that volume is mounted, it is applied by copying to a staging
 * folder, swapping it in behind a backup and a marker file, then rewriting the registry, search
 * state and attribution rows. Registry and settings writes go through SqliteWriteCoordinator,
 * keyed by the database path. Rebinding follows catalogs whose volumes mount at a new root,
 * checking each database's stored catalog id first.
 */
using System.Data.Common;
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using System.IO;

namespace SytaRio.Data;

public sealed partial class LibraryService : ILibraryService
{
    /// <summary>
    /// The primary key on catalog_id allows at most one pending move per catalog. The destination
    /// column holds the integer value of CatalogStoragePreference.
    /// </summary>
    private const string CreateCatalogMovesTable = """
        CREATE TABLE IF NOT EXISTS catalog_storage_moves (
            catalog_id TEXT PRIMARY KEY,
            move_id TEXT NOT NULL,
            volume_id TEXT NOT NULL,
            relative_path TEXT NOT NULL,
            source_db_path TEXT NOT NULL,
            destination INTEGER NOT NULL
        )
        """;
    private readonly string _catalogRegistryPath;
    private readonly string _catalogRegistryConnectionString;
    private readonly string _sharedSettingsDatabasePath;
    private readonly string _sharedSettingsConnectionString;
    private readonly string _userSettingsDatabasePath;
    private readonly string _userSettingsConnectionString;
    private readonly string _searchDatabasePath;
    private const string PortableCatalogIdFileName = "catalog-id";

    /// <summary>
    /// EXISTS yields 0 or 1, so this is true while any move row remains, including moves for
    /// volumes that are not mounted.
    /// </summary>
    public async Task<bool> HasPendingCatalogMovesAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT EXISTS(SELECT 1 FROM catalog_storage_moves)", cancellationToken: ct)).ConfigureAwait(false) != 0;
    }

    /// <summary>
    /// Rows with no volume_id are excluded by the query. Each remaining id is one whose recorded
    /// volume fails IsCatalogOnCurrentVolume.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetUnavailableVolumeCatalogIdsAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct).ConfigureAwait(false);
        var rows = await connection.QueryAsync<LibraryCatalogDto>(new CommandDefinition(
            """
            SELECT catalog_id AS CatalogId, folder_path AS FolderPath, volume_id AS VolumeId
            FROM catalogs WHERE volume_id IS NOT NULL
            """, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Where(row => !IsCatalogOnCurrentVolume(row))
            .Select(row => row.CatalogId).ToArray();
    }

    /// <summary>
    /// Re-resolves each catalog on a mounted volume from its stored volume-relative path. It
    /// rewrites folder_path and db_path when they differ, after checking that the database found
    /// carries the same catalog id. It returns the resolved folders of every computer-stored
    /// catalog it could confirm, whether or not its row changed.
    /// </summary>
    public async Task<IReadOnlyList<string>> RebindMountedCatalogsAsync(
        IReadOnlyList<MediaVolume> mounted,
        ISearchIndexService search,
        CancellationToken ct)
    {
        // A lookup keyed by volume id with ordinal comparison, because one volume id can be
        // mounted at more than one root.
        var rootsById = mounted.Where(volume => volume.MountedVolumeId != null)
            .ToLookup(volume => volume.MountedVolumeId!, StringComparer.Ordinal);
        // With no identified volumes there is nothing to match, so the registry is not opened.
        if (rootsById.Count == 0) return [];

        await using var connection = await OpenCatalogRegistryConnectionAsync(ct).ConfigureAwait(false);
        var rows = await connection.QueryAsync<StorageCatalogRow>(new CommandDefinition("""
            SELECT catalog_id AS CatalogId, folder_path AS FolderPath, db_path AS DbPath,
                   volume_id AS VolumeId, volume_relative_path AS RelativePath
            FROM catalogs WHERE volume_id IN @VolumeIds
            """, new { VolumeIds = rootsById.Select(group => group.Key).ToArray() }, cancellationToken: ct)).ConfigureAwait(false);

        var refresh = new List<string>();
        foreach (var row in rows)
        {
            // Rows lacking a volume id, a relative path or a parseable catalog id cannot be
            // re-resolved and are left as they are.
            if (row.VolumeId is not { } volumeId || row.RelativePath == null || !Guid.TryParse(row.CatalogId, out var id)) continue;
            var candidate = rootsById[volumeId]
                .Select(volume => Path.GetFullPath(Path.Combine(volume.Path, row.RelativePath)))
                .OrderByDescending(path => SameCatalogPath(FolderPaths.Normalize(path), row.FolderPath))
                .FirstOrDefault(path => Directory.Exists(path)
                    && CatalogStoragePathResolver.GetVolumeRoute(path)?.VolumeId == volumeId);
            if (candidate == null) continue;
            candidate = FolderPaths.Normalize(candidate);
            // A database kept in the volume cache does not move with the mount point, so its path
            // is reused. A medium database is looked for inside the newly resolved folder.
            var computerCatalog = CatalogStoragePathResolver.IsVolumeCacheDatabase(row.DbPath);
            var database = computerCatalog ? row.DbPath : GetMediumDatabasePath(candidate);
            // The stored catalog id must match, so an unrelated catalog sitting at the same
            // relative path is not adopted.
            if (!File.Exists(database) || TryReadPortableCatalogId(database) != id) continue;
            if (!SameCatalogPath(row.FolderPath, candidate) || !SameCatalogPath(row.DbPath, database))
            {
                // Search entries for the catalog are dropped and it is flagged stale before the
                // paths change, so they get rebuilt for the new location.
                await search.DeleteCatalogAsync(id, ct).ConfigureAwait(false);
                await SetCatalogSearchStateAsync(id, CatalogSearchIndexState.StaleRequested, ct: ct)
                    .ConfigureAwait(false);
                await SqliteWriteCoordinator.RunSerializedAsync(_catalogRegistryPath, async token =>
                    {
                        await using var writer = await OpenCatalogRegistryConnectionAsync(token).ConfigureAwait(false);
                        // The old folder_path and db_path are part of the WHERE clause, so if
                        // another writer changed the row after it was read, this update matches
                        // nothing and leaves that change in place.
                        await writer.ExecuteAsync(new CommandDefinition("""
                        UPDATE catalogs SET folder_path = @Folder, db_path = @Database
                        WHERE catalog_id = @CatalogId AND db_path = @DbPath AND folder_path = @FolderPath
                        """, new { Folder = candidate, Database = database, row.CatalogId, row.DbPath, row.FolderPath },
                            cancellationToken: token)).ConfigureAwait(false);
                    }, ct)
                    .ConfigureAwait(false);
            }
            if (computerCatalog) refresh.Add(candidate);
        }
        return refresh;
    }

    /// <summary>
    /// Lists the catalogs whose folder lies under volumeRoot and that carry no volume id or the id
    /// of that volume, together with any pending move destination. Placement is Medium when db_path
    /// equals the .sytario path inside the folder, and Computer otherwise.
    /// </summary>
    public async Task<IReadOnlyList<CatalogStorageEntry>> GetVolumeCatalogsAsync(string volumeRoot, CancellationToken ct)
    {
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct).ConfigureAwait(false);
        var rows = await connection.QueryAsync<StorageCatalogRow>(new CommandDefinition("""
            SELECT c.catalog_id AS CatalogId, c.folder_path AS FolderPath, c.db_path AS DbPath,
                   c.volume_id AS VolumeId, m.destination AS Destination
            FROM catalogs c LEFT JOIN catalog_storage_moves m ON m.catalog_id = c.catalog_id
            """, cancellationToken: ct)).ConfigureAwait(false);
        var volume = CatalogStoragePathResolver.GetVolumeRoute(volumeRoot);
        return rows
            .Where(row => (row.VolumeId == null || string.Equals(row.VolumeId, volume?.VolumeId, StringComparison.Ordinal))
                && Path.GetRelativePath(volumeRoot, row.FolderPath) is var relative
                && !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            .Select(row => new CatalogStorageEntry(Guid.Parse(row.CatalogId), row.FolderPath, row.DbPath,
                SameCatalogPath(row.DbPath, GetMediumDatabasePath(row.FolderPath))
                    ? CatalogStoragePreference.Medium : CatalogStoragePreference.Computer, row.Destination))
            .OrderBy(row => row.FolderPath, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Validates the request against the files on disk, then records the move. It performs no file
    /// operations; ApplyCatalogMovesAsync carries out the move later.
    /// </summary>
    public async Task ScheduleCatalogMoveAsync(
        CatalogStorageEntry entry,
        CatalogStoragePreference destination,
        CancellationToken ct)
    {
        // Only the two concrete placements are accepted, and moving to the current placement is
        // refused.
        if (destination is not (CatalogStoragePreference.Computer or CatalogStoragePreference.Medium)
            || destination == entry.CurrentPlacement)
            throw new InvalidOperationException("Choose a different storage location.");

        var volume = CatalogStoragePathResolver.GetVolumeRoute(entry.FolderPath);
        if (volume?.VolumeId == null) throw new InvalidOperationException("The source volume could not be identified.");
        if (!File.Exists(entry.DatabasePath)) throw new IOException("The catalog database is unavailable.");
        // The database must carry the entry's catalog id, so a replaced file is never scheduled.
        if (TryReadPortableCatalogId(entry.DatabasePath) != entry.CatalogId)
            throw new IOException("The catalog database identity could not be verified.");
        // On a portable volume, a computer-side database outside the volume cache cannot be tied
        // back to the volume, so it cannot be moved.
        if (volume.IsPortable && entry.CurrentPlacement == CatalogStoragePreference.Computer &&
            !CatalogStoragePathResolver.IsVolumeCacheDatabase(entry.DatabasePath))
            throw new IOException("The legacy cache does not identify its source volume.");

        // The path is stored relative to the volume so the move can still be applied if the volume
        // later mounts at another root.
        var relative = CatalogStoragePathResolver.GetVolumeRelativePath(entry.FolderPath, volume);
        await SqliteWriteCoordinator.RunSerializedAsync(_catalogRegistryPath, async writeCt =>
        {
            await using var connection = await OpenCatalogRegistryConnectionAsync(writeCt).ConfigureAwait(false);
            // The INSERT…SELECT copies the current db_path as the source, and only while db_path
            // still equals the entry's path and the volume is compatible. INSERT OR IGNORE turns
            // an existing move for the catalog into 0 affected rows. Both cases fail the check for
            // exactly 1 row.
            if (await connection.ExecuteAsync(new CommandDefinition("""
                    INSERT OR IGNORE INTO catalog_storage_moves
                        (catalog_id, move_id, volume_id, relative_path, source_db_path, destination)
                    SELECT catalog_id, @MoveId, @VolumeId, @Relative, db_path, @Destination FROM catalogs
                    WHERE catalog_id = @CatalogId AND db_path = @DbPath AND (volume_id IS NULL OR volume_id = @VolumeId)
                    """, new
                {
                    MoveId = Guid.NewGuid().ToString("N"), volume.VolumeId, Relative = relative,
                    Destination = (int)destination, CatalogId = entry.CatalogId.ToString(),
                    DbPath = entry.DatabasePath
                }, cancellationToken: writeCt)).ConfigureAwait(false) != 1) throw new InvalidOperationException("The catalog changed or already has a move scheduled.");
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies each scheduled move whose volume is among the given volumes, reusing one registry
    /// connection. The listed exception types are reported per catalog and the loop continues. A
    /// failed move keeps its row and is retried on a later call, while any other exception stops
    /// the loop.
    /// </summary>
    public async Task ApplyCatalogMovesAsync(
        IReadOnlyList<MediaVolume> volumes,
        ISearchIndexService search,
        Action<Exception, string> logFailure,
        CancellationToken ct)
    {
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct).ConfigureAwait(false);
        var moves = await connection.QueryAsync<CatalogMoveRow>(new CommandDefinition("""
            SELECT catalog_id AS CatalogId, move_id AS MoveId, volume_id AS VolumeId, relative_path AS RelativePath,
                   source_db_path AS SourceDbPath, destination AS Destination
            FROM catalog_storage_moves
            """, cancellationToken: ct)).ConfigureAwait(false);
        foreach (var move in moves)
        {
            var mounted = volumes.FirstOrDefault(v => v.MountedVolumeId == move.VolumeId);
            if (mounted == null) continue;
            try { await ApplyCatalogMoveAsync(connection, move, mounted, search, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                SqliteException or InvalidOperationException) { logFailure(ex, move.CatalogId); }
        }
    }
    /// <summary>
    /// Runs in two phases around a marker file named after the move id. Without the marker, the
    /// source tree is copied to staging, checked, and swapped in while the original is kept as a
    /// backup. With the marker in place, including on a rerun after an interruption, the published
    /// copy is verified and the registry, search and attribution data are repointed. Returning
    /// early leaves the move pending.
    /// </summary>
    private async Task ApplyCatalogMoveAsync(
        SqliteConnection registry,
        CatalogMoveRow move,
        MediaVolume mounted,
        ISearchIndexService search,
        CancellationToken ct)
    {
        if (!Guid.TryParseExact(move.MoveId, "N", out var moveGuid) ||
            !Guid.TryParse(move.CatalogId, out var id)) throw new InvalidOperationException("Invalid catalog move identifier.");
        var folder = Path.GetFullPath(Path.Combine(mounted.Path, move.RelativePath));
        // A missing folder, another volume answering at that path, or a catalog locked by another
        // process all defer the move rather than failing it.
        if (!Directory.Exists(folder)) return;
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);
        var volume = CatalogStoragePathResolver.GetVolumeRoute(folder);
        if (volume?.VolumeId != move.VolumeId) return;
        using var catalogLock = CatalogProcessLock.TryAcquire(folder);
        if (catalogLock == null) return;
        var mediumDb = GetMediumDatabasePath(folder);
        // Moving to the computer reads from the medium .sytario directory. Moving to the medium
        // reads from the source path recorded when the move was scheduled.
        var computerDb = Path.Combine(CatalogStoragePathResolver.GetVolumeCacheDirectory(folder, volume), "catalog.db");
        var destinationDb = move.Destination == CatalogStoragePreference.Computer ? computerDb : mediumDb;
        var sourceDb = move.Destination == CatalogStoragePreference.Computer ? mediumDb : move.SourceDbPath;
        var source = Path.GetDirectoryName(sourceDb)!;
        var destination = Path.GetDirectoryName(destinationDb)!;
        // The backup sits beside the source, and staging sits in the destination's parent, so both
        // final steps are directory renames.
        var backup = source + ".move-backup-" + move.MoveId;
        var staging = Path.Combine(Path.GetDirectoryName(destination)!, ".move-" + move.MoveId);
        var marker = Path.Combine(destination, "catalog-move-" + move.MoveId);
        var sourceVolumeRoot = Path.GetDirectoryName(move.SourceDbPath)!;
        // Overlapping directories would make the copy or rename recurse into itself, for example
        // source /x/.sytario with destination /x/.sytario/cache.
        if (SameCatalogPath(source, destination) || IsWithin(source, destination) || IsWithin(destination, source))
            throw new IOException("The catalog storage locations overlap.");
        EnsureMovePathIsOrdinary(source);
        EnsureMovePathIsOrdinary(destination);
        if (!File.Exists(marker))
        {
            if (Directory.Exists(destination)) throw new IOException("The target already contains a catalog.");
            // An earlier attempt may have renamed the source to the backup and then stopped before
            // publishing, so the source is restored first.
            if (!Directory.Exists(source) && Directory.Exists(backup)) Directory.Move(backup, source);
            if (TryReadPortableCatalogId(sourceDb) != id) throw new IOException("The source catalog identity changed.");
            if (Directory.Exists(backup)) throw new IOException("The move backup already exists.");
            // Staging left by an interrupted copy is discarded so the copy starts clean.
            if (Directory.Exists(staging)) DeleteMoveTree(staging);
            CopyMoveTree(source, staging, ct);
            CheckAndRebaseHistory(staging, source, sourceVolumeRoot, destination, true);
            ValidateMovedTree(source, staging, ct);
            // The marker is written inside staging, so it appears in the destination in the same
            // rename that publishes the catalog.
            File.WriteAllText(Path.Combine(staging, Path.GetFileName(marker)), move.CatalogId);
            // This is the last cancellation point before the irreversible renames.
            ct.ThrowIfCancellationRequested();
            // Pooled SQLite connections are closed so no open handle keeps the source directory
            // from being renamed.
            SqliteConnection.ClearAllPools();
            Directory.Move(source, backup);
            // If publishing fails, the backup is renamed back so the catalog stays at its source.
            try { Directory.Move(staging, destination); }
            catch { if (!Directory.Exists(source)) Directory.Move(backup, source); throw; }
        }
        // After publishing, the marker must name this catalog, the destination database must carry
        // its id, and the source directory must be gone.
        if (File.ReadAllText(marker) != move.CatalogId ||
            TryReadPortableCatalogId(destinationDb) != id ||
            !File.Exists(destinationDb) ||
            Directory.Exists(source))
            throw new IOException("The published catalog could not be verified.");

        CheckAndRebaseHistory(destination, source, sourceVolumeRoot, destination, false);
        // The backup survives only if an earlier run stopped before removing it, and it is then
        // compared against what was published.
        if (Directory.Exists(backup)) ValidateMovedTree(backup, destination, ct);
        await RepointCatalogAttributionAsync(move, folder, destinationDb, ct).ConfigureAwait(false);
        await search.DeleteCatalogAsync(id, ct).ConfigureAwait(false);
        await SetCatalogSearchStateAsync(id, CatalogSearchIndexState.StaleRequested, ct: ct).ConfigureAwait(false);
        // Accepting either the source or the destination db_path lets a rerun match a row that an
        // interrupted run already updated. Clearing last_scan marks the catalog as unscanned in
        // its new location.
        if (await registry.ExecuteAsync(new CommandDefinition("""
            UPDATE catalogs SET folder_path = @Folder, db_path = @DestinationDb, volume_id = @VolumeId,
                volume_relative_path = @RelativePath, last_scan = NULL
            WHERE catalog_id = @CatalogId AND db_path IN (@SourceDbPath, @DestinationDb)
            """, new
        {
            Folder = FolderPaths.Normalize(folder),
            DestinationDb = destinationDb,
            move.VolumeId,
            move.RelativePath,
            move.CatalogId,
            move.SourceDbPath
        }, cancellationToken: ct)).ConfigureAwait(false) != 1) throw new IOException("The catalog registry changed during the move.");
        // The backup is deleted only after the registry points at the new database, and the marker
        // is deleted last.
        if (Directory.Exists(backup)) DeleteMoveTree(backup);
        await registry.ExecuteAsync(new CommandDefinition(
            "DELETE FROM catalog_storage_moves WHERE catalog_id = @CatalogId",
            new { move.CatalogId }, cancellationToken: ct)).ConfigureAwait(false);
        File.Delete(marker);
    }

    /// <summary>
    /// Inside one transaction, rewrites the attribution rows recorded against the old database so
    /// they name the new database and folder. Each file path is rebuilt from its stored relative
    /// path. A path that resolves outside the folder throws before commit, so disposing the
    /// transaction rolls back every row.
    /// </summary>
    private Task RepointCatalogAttributionAsync(
        CatalogMoveRow move,
        string folder,
        string dbPath,
        CancellationToken ct) =>
        SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async token =>
        {
            await using var connection = await OpenSharedSettingsConnectionAsync(token).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            var items = await connection.QueryAsync<(string ItemId, string RelativePath)>(new CommandDefinition("""
                SELECT item_id, relative_path FROM attribution_items
                WHERE catalog_id = @CatalogId AND catalog_db_path = @SourceDbPath
                """, move, transaction, cancellationToken: token)).ConfigureAwait(false);
            foreach (var item in items)
            {
                var file = Path.GetFullPath(Path.Combine(folder, item.RelativePath));
                if (!IsWithin(folder, file))
                    throw new IOException("A queued file is outside its catalog folder.");
                await connection.ExecuteAsync(new CommandDefinition("""
                    UPDATE attribution_items SET catalog_db_path = @DbPath, catalog_folder_path = @Folder, file_path = @File
                    WHERE item_id = @ItemId
                    """, new { DbPath = dbPath, Folder = folder, File = file, item.ItemId }, transaction, cancellationToken: token)).ConfigureAwait(false);
            }
            await transaction.CommitAsync(token).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// A catalog stored on the medium keeps its database at &lt;folder&gt;/.sytario/catalog.db.
    /// </summary>
    private static string GetMediumDatabasePath(string folder) => Path.Combine(folder, ".sytario", "catalog.db");
}

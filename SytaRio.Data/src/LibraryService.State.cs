/*
 * Handles two SQLite stores: the catalog registry, for forgetting and moving catalogs, and the
 * shared settings database, for search state, excluded folders, discovery state and the idle
 * indexer's folder map. Every write runs inside SqliteWriteCoordinator.RunSerializedAsync keyed by
 * that database's path and opens its own connection inside the callback. Each settings method
 * first awaits its Ensure…Table step, so the table is in place before any read or write. Reads
 * open a connection directly without the coordinator. Dates are stored as round-trip "O" strings,
 * and booleans as 1 or 0.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data;

/// <summary>
/// The registry and settings operations of <see cref="ILibraryService"/> that work on whole rows:
/// forgetting and moving catalogs, search state, excluded folders, discovery state and the idle
/// indexer's folder map.
/// </summary>
public sealed partial class LibraryService
{
    /// <summary>
    /// Removes only the catalog registered at exactly this folder; catalogs in subfolders are kept.
    /// </summary>
    public Task RemoveCatalogAsync(string folderPath, CancellationToken ct = default)
        => RemoveCatalogsAsync(FolderPaths.Normalize(folderPath), includeDescendants: false, ct);

    /// <summary>
    /// Removes the catalog at this folder and every registered catalog whose folder lies beneath
    /// it.
    /// </summary>
    public Task RemoveCatalogTreeAsync(string folderPath, CancellationToken ct = default)
        => RemoveCatalogsAsync(FolderPaths.Normalize(folderPath), includeDescendants: true, ct);

    /// <summary>
    /// Selects catalogs in memory rather than in SQL. It loads every row, keeps exact matches from
    /// SameCatalogPath, and, when descendants are asked for, also keeps rows whose path changes
    /// when the folder prefix is replaced with an empty string. The matched ids are deleted under
    /// the registry's serialized write, and their search states are removed afterwards.
    /// </summary>
    private async Task RemoveCatalogsAsync(string folder, bool includeDescendants, CancellationToken ct)
    {
        var removed = await SqliteWriteCoordinator.RunSerializedAsync(_catalogRegistryPath, async writeCt =>
        {
            await using var connection = await OpenCatalogRegistryConnectionAsync(writeCt).ConfigureAwait(false);
            var rows = (await connection.QueryAsync<LibraryCatalogDto>(
                "SELECT catalog_id AS CatalogId, folder_path AS FolderPath FROM catalogs").ConfigureAwait(false))
                .Where(row => SameCatalogPath(row.FolderPath, folder)
                    || (includeDescendants && ReplacePathPrefix(row.FolderPath, folder, string.Empty) != row.FolderPath))
                .Select(row => row.CatalogId)
                .ToArray();
            // When nothing matched, the DELETE is skipped. The empty id array is still returned
            // and passed on.
            if (rows.Length > 0)
            {
                // Dapper expands IN @CatalogIds into one parameter per id.
                await connection.ExecuteAsync("DELETE FROM catalogs WHERE catalog_id IN @CatalogIds", new { CatalogIds = rows })
                    .ConfigureAwait(false);
            }

            // The ids are returned out of the serialized block so the search-state cleanup can run
            // after the registry write has finished.
            return rows;
        }, ct).ConfigureAwait(false);

        // This runs as a separate step after the registry rows are already deleted, so a failure
        // here leaves the catalogs removed but their search states in place.
        await DeleteCatalogSearchStatesAsync(removed, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves every catalog at or under the source folder to the destination by rewriting both
    /// folder_path and db_path. Both paths are normalized first, so they compare in the same form
    /// as the stored rows.
    /// </summary>
    public async Task RenameCatalogTreeAsync(string sourceFolderPath, string destinationFolderPath, CancellationToken ct = default)
    {
        var source = FolderPaths.Normalize(sourceFolderPath);
        var destination = FolderPaths.Normalize(destinationFolderPath);
        await SqliteWriteCoordinator.RunSerializedAsync(_catalogRegistryPath, async writeCt =>
        {
            await using var connection = await OpenCatalogRegistryConnectionAsync(writeCt).ConfigureAwait(false);
            var rows = await connection.QueryAsync<LibraryCatalogDto>(
                "SELECT catalog_id AS CatalogId, folder_path AS FolderPath, db_path AS DbPath FROM catalogs").ConfigureAwait(false);
            // The rows were read before the transaction opened. All updates share this
            // transaction, so they become visible together at Commit, and disposal without Commit
            // rolls them all back.
            using var transaction = connection.BeginTransaction();
            foreach (var row in rows)
            {
                var folder = ReplacePathPrefix(row.FolderPath, source, destination);
                // When the prefix replacement leaves the folder unchanged, the catalog is outside
                // the moved tree and is skipped.
                if (folder == row.FolderPath) continue;
                // A database inside the moved tree moves with it; one kept in a cache stays put.
                await connection.ExecuteAsync(
                    "UPDATE catalogs SET folder_path = @FolderPath, db_path = @DbPath WHERE catalog_id = @CatalogId",
                    new { FolderPath = folder, DbPath = ReplacePathPrefix(row.DbPath, source, destination), row.CatalogId },
                    transaction).ConfigureAwait(false);
            }

            // Without this Commit, disposing the transaction discards every update above.
            transaction.Commit();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Read-only, so it does not go through the write coordinator. When no row exists, it returns a
    /// NotBuilt record with version 0 and no build time but inserts nothing. The id is matched as
    /// Guid.ToString() text.
    /// </summary>
    public async Task<CatalogSearchStateRecord> GetCatalogSearchStateAsync(Guid catalogId, CancellationToken ct = default)
    {
        await EnsureCatalogSearchStateTableAsync(ct).ConfigureAwait(false);
        await using var connection = await OpenSharedSettingsConnectionAsync(ct).ConfigureAwait(false);
        var dto = await connection.QueryFirstOrDefaultAsync<CatalogSearchStateDto>(
            "SELECT catalog_id AS CatalogId, search_index_version AS SearchIndexVersion, search_index_state AS SearchIndexState, last_built_utc AS LastBuiltUtc FROM catalog_search_state WHERE catalog_id = @CatalogId",
            new { CatalogId = catalogId.ToString() }).ConfigureAwait(false);
        return dto is not null
            ? MapToCatalogSearchState(dto)
            : new CatalogSearchStateRecord
            {
                CatalogId = catalogId,
                SearchIndexVersion = 0,
                SearchIndexState = CatalogSearchIndexState.NotBuilt,
                LastBuiltUtc = null
            };
    }

    /// <summary>
    /// Unlike the getter, this runs under the settings database's serialized write and delegates
    /// the work to EnsureCatalogSearchStateCoreAsync.
    /// </summary>
    public async Task<CatalogSearchStateRecord> EnsureCatalogSearchStateAsync(Guid catalogId, CancellationToken ct = default)
    {
        await EnsureCatalogSearchStateTableAsync(ct).ConfigureAwait(false);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            _sharedSettingsDatabasePath,
            writeCt => EnsureCatalogSearchStateCoreAsync(catalogId, writeCt),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts one catalog's search state. The state is always overwritten, while a null
    /// lastBuiltUtc or searchIndexVersion keeps the stored value. For example, passing only a new
    /// state on an existing row changes just search_index_state. A brand-new row gets version 0
    /// and, when no date is given, a null build time.
    /// </summary>
    public async Task SetCatalogSearchStateAsync(
        Guid catalogId,
        CatalogSearchIndexState state,
        DateTime? lastBuiltUtc = null,
        int? searchIndexVersion = null,
        CancellationToken ct = default)
    {
        await EnsureCatalogSearchStateTableAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt).ConfigureAwait(false);
            // COALESCE applies the keep-existing rule. @Version falls back to 0 on insert and to
            // the current column on update, and @LastBuiltUtc falls back to the current column on
            // update.
            await connection.ExecuteAsync(
                """
INSERT INTO catalog_search_state (catalog_id, search_index_version, search_index_state, last_built_utc)
VALUES (@CatalogId, COALESCE(@Version, 0), @State, @LastBuiltUtc)
ON CONFLICT(catalog_id) DO UPDATE SET
    search_index_version = COALESCE(@Version, catalog_search_state.search_index_version),
    search_index_state = excluded.search_index_state,
    last_built_utc = COALESCE(@LastBuiltUtc, catalog_search_state.last_built_utc)
""",
                new
                {
                    CatalogId = catalogId.ToString(),
                    Version = searchIndexVersion,
                    State = ToSearchIndexStateValue(state),
                    LastBuiltUtc = lastBuiltUtc?.ToUniversalTime().ToString("O")
                }).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the first row only. An empty table maps a default DTO, so callers always get a record
    /// back.
    /// </summary>
    public async Task<SearchRebuildStateRecord> GetSearchRebuildStateAsync(CancellationToken ct = default)
    {
        await EnsureSearchRebuildStateTableAsync(ct).ConfigureAwait(false);
        await using var connection = await OpenSharedSettingsConnectionAsync(ct).ConfigureAwait(false);
        var dto = await connection.QueryFirstOrDefaultAsync<SearchRebuildStateDto>(
            "SELECT rebuild_all_active AS RebuildAllActive, started_utc AS StartedUtc FROM search_rebuild_state LIMIT 1").ConfigureAwait(false);
        return MapToSearchRebuildState(dto ?? new SearchRebuildStateDto());
    }

    /// <summary>
    /// ToUniversalTime converts the date before formatting, treating an Unspecified kind as local
    /// time. A null date is stored as NULL.
    /// </summary>
    public async Task SetSearchRebuildStateAsync(bool rebuildAllActive, DateTime? startedUtc, CancellationToken ct = default)
    {
        await EnsureSearchRebuildStateTableAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt).ConfigureAwait(false);
            // There is no WHERE clause, so every row in search_rebuild_state is rewritten,
            // matching the getter's single-row read.
            await connection.ExecuteAsync(
                "UPDATE search_rebuild_state SET rebuild_all_active = @Active, started_utc = @StartedUtc",
                new { Active = rebuildAllActive ? 1 : 0, StartedUtc = startedUtc?.ToUniversalTime().ToString("O") }).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns all exclusions sorted by path. Normalization happens on write, so the stored paths
    /// come back as they were saved.
    /// </summary>
    public async Task<IReadOnlyList<ExcludedFolderRecord>> GetExcludedFoldersAsync(CancellationToken ct = default)
    {
        await EnsureExcludedFoldersTableAsync(ct).ConfigureAwait(false);
        await using var connection = await OpenSharedSettingsConnectionAsync(ct).ConfigureAwait(false);
        var rows = await connection.QueryAsync<ExcludedFolderDto>(
            "SELECT path AS Path, created_utc AS CreatedUtc FROM excluded_folders ORDER BY path").ConfigureAwait(false);
        return rows.Select(MapToExcludedFolder).ToArray();
    }

    /// <summary>
    /// The path goes through NormalizeFolderPath, the same as in RemoveExcludedFolderAsync, so an
    /// add and a later remove of the same folder hit the same row. INSERT OR IGNORE skips a row
    /// that breaks a table constraint instead of throwing. The creation time is the current UTC
    /// time.
    /// </summary>
    public async Task AddExcludedFolderAsync(string folderPath, CancellationToken ct = default)
    {
        await EnsureExcludedFoldersTableAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt).ConfigureAwait(false);
            await connection.ExecuteAsync(
                "INSERT OR IGNORE INTO excluded_folders (path, created_utc) VALUES (@Path, @CreatedUtc)",
                new { Path = NormalizeFolderPath(folderPath), CreatedUtc = DateTime.UtcNow.ToString("O") }).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting a path that is not stored affects no rows and raises no error.
    /// </summary>
    public async Task RemoveExcludedFolderAsync(string folderPath, CancellationToken ct = default)
    {
        await EnsureExcludedFoldersTableAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt).ConfigureAwait(false);
            await connection.ExecuteAsync(
                "DELETE FROM excluded_folders WHERE path = @Path",
                new { Path = NormalizeFolderPath(folderPath) }).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the first row only and maps a default DTO when the table is empty.
    /// </summary>
    public async Task<DiscoveryStateRecord> GetDiscoveryStateAsync(CancellationToken ct = default)
    {
        await EnsureDiscoveryStateTableAsync(ct).ConfigureAwait(false);
        await using var connection = await OpenSharedSettingsConnectionAsync(ct).ConfigureAwait(false);
        var dto = await connection.QueryFirstOrDefaultAsync<DiscoveryStateDto>(
            "SELECT last_run_utc AS LastRunUtc, current_path AS CurrentPath, serialized_queue AS SerializedQueue, is_running AS IsRunning FROM discovery_state LIMIT 1").ConfigureAwait(false);
        return MapToDiscoveryState(dto ?? new DiscoveryStateDto());
    }

    /// <summary>
    /// Overwrites the discovery row. The pending roots are stored as JSON serialized with
    /// JsonOptions, and a null list is written as an empty array.
    /// </summary>
    public async Task SetDiscoveryStateAsync(DiscoveryStateRecord state, CancellationToken ct = default)
    {
        await EnsureDiscoveryStateTableAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt).ConfigureAwait(false);
            // There is no WHERE clause, so every row in discovery_state is rewritten. This pairs
            // with the LIMIT 1 read in GetDiscoveryStateAsync.
            await connection.ExecuteAsync(
                "UPDATE discovery_state SET last_run_utc = @LastRunUtc, current_path = @CurrentPath, serialized_queue = @SerializedQueue, is_running = @IsRunning",
                new
                {
                    LastRunUtc = state.LastRunUtc?.ToUniversalTime().ToString("O"),
                    state.CurrentPath,
                    SerializedQueue = System.Text.Json.JsonSerializer.Serialize(state.PendingRoots ?? [], JsonOptions),
                    IsRunning = state.IsRunning ? 1 : 0
                }).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts or fully replaces one row per folder_path. On conflict, every column takes the
    /// incoming value, including nulls. The three timestamps are formatted exactly as given,
    /// without a UTC conversion.
    /// </summary>
    public async Task UpsertIdleIndexerFolderMapsAsync(IReadOnlyList<IdleIndexerFolderMapEntry> entries, CancellationToken ct = default)
    {
        // An empty list returns before the table check and before taking the write lock.
        if (entries.Count == 0) return;
        await EnsureIdleIndexerMapTablesAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt).ConfigureAwait(false);
            // All entries share one transaction, so the whole batch is stored together or not at
            // all. If two entries repeat a folder path, the later one wins.
            using var transaction = connection.BeginTransaction();
            foreach (var entry in entries)
            {
                await connection.ExecuteAsync(
                    """
INSERT INTO idle_index_folder_maps (
    folder_path, device_key, parent_path, state, last_seen_utc, last_index_check_utc, next_probe_utc,
    image_file_count, other_file_count, subfolder_count, has_catalog, generation_id, last_error)
VALUES (
    @FolderPath, @DeviceKey, @ParentPath, @State, @LastSeenUtc, @LastIndexCheckUtc, @NextProbeUtc,
    @ImageFileCount, @OtherFileCount, @SubfolderCount, @HasCatalog, @GenerationId, @LastError)
ON CONFLICT(folder_path) DO UPDATE SET
    device_key = excluded.device_key,
    parent_path = excluded.parent_path,
    state = excluded.state,
    last_seen_utc = excluded.last_seen_utc,
    last_index_check_utc = excluded.last_index_check_utc,
    next_probe_utc = excluded.next_probe_utc,
    image_file_count = excluded.image_file_count,
    other_file_count = excluded.other_file_count,
    subfolder_count = excluded.subfolder_count,
    has_catalog = excluded.has_catalog,
    generation_id = excluded.generation_id,
    last_error = excluded.last_error
""",
                    new
                    {
                        entry.FolderPath,
                        entry.DeviceKey,
                        entry.ParentPath,
                        entry.State,
                        LastSeenUtc = entry.LastSeenUtc?.ToString("O"),
                        LastIndexCheckUtc = entry.LastIndexCheckUtc?.ToString("O"),
                        NextProbeUtc = entry.NextProbeUtc?.ToString("O"),
                        entry.ImageFileCount,
                        entry.OtherFileCount,
                        entry.SubfolderCount,
                        HasCatalog = entry.HasCatalog ? 1 : 0,
                        entry.GenerationId,
                        entry.LastError
                    },
                    transaction).ConfigureAwait(false);
            }

            // Without this Commit, disposing the transaction rolls back every entry in the batch.
            transaction.Commit();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes map rows by exact folder_path. An empty list returns before the table check or any
    /// lock, and paths that are not stored are ignored.
    /// </summary>
    public async Task DeleteIdleIndexerFolderMapsAsync(IReadOnlyList<string> folderPaths, CancellationToken ct = default)
    {
        if (folderPaths.Count == 0) return;
        await EnsureIdleIndexerMapTablesAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt).ConfigureAwait(false);
            // This single statement needs no transaction. Dapper expands the array into one
            // parameter per path.
            await connection.ExecuteAsync(
                "DELETE FROM idle_index_folder_maps WHERE folder_path IN @FolderPaths",
                new { FolderPaths = folderPaths.ToArray() }).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }
}

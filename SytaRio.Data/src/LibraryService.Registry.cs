/*
 * Registers catalog folders in a registry SQLite database and reads catalogs, the search-index
 * backlog and idle-indexer device and folder maps from the registry and shared settings databases.
 * Writes go through SqliteWriteCoordinator.RunSerializedAsync, keyed by database path, while reads
 * open their own connections. Queries that join search state attach the registry database to the
 * shared settings connection under the alias catalog_registry and detach it in a finally block. A
 * catalog row that carries a volume id is returned only when its folder currently resolves to that
 * same volume. Timestamps are stored as round-trip ("O") strings, and the SQL compares them as
 * text.
 */
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System.Data;
using System.Linq;
using SytaRio.Data.Connection;
using Dapper;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace SytaRio.Data
{
    public sealed partial class LibraryService : ILibraryService
    {
        /// <summary>
        /// The steps run in a fixed order: check that the folder exists, normalize it, resolve the
        /// volume route and database path, then make the serialized registry write, then register
        /// the portable cache. The result is the catalog returned by
        /// RegisterCatalogUnderWriteLockAsync.
        /// </summary>
        public async Task<LibraryCatalog> RegisterCatalogAsync(string folderPath, CancellationToken ct = default)
        {
            // The lease for this folder is held until the method returns, so the portable cache
            // registration below also runs under it.
            await using (await CatalogWorkAccess.AcquireFoldersAsync(new[] { folderPath }, ct).ConfigureAwait(false))
            {
                // A missing directory throws before any path is resolved and before any directory
                // is created for the catalog database.
                if (!Directory.Exists(folderPath))
                {
                    throw new DirectoryNotFoundException($"Directory not found: {folderPath}");
                }

                // The normalized path is used from here on, so both the registry write and the
                // volume lookups see the same form of the folder.
                var normalizedFolderPath = FolderPaths.Normalize(folderPath);
                var volume = CatalogStoragePathResolver.GetVolumeRoute(normalizedFolderPath);
                // ensureVolumeRoot is true here, so resolving the path may also prepare the volume
                // root for the database.
                var dbPath = CatalogStoragePathResolver.ResolveDatabasePath(normalizedFolderPath, volume, ensureVolumeRoot: true);
                // A volume id is kept only when the volume is portable or the database sits in a
                // volume cache. In every other case the catalog is stored as local with a null
                // volume id, and the readers below always return local catalogs.
                var volumeId = (volume is not null && (volume.IsPortable || CatalogStoragePathResolver.IsVolumeCacheDatabase(dbPath)))
                    ? volume.VolumeId
                    : null;
                // The relative path is computed only when a volume id was kept. A local catalog
                // therefore passes null for both values to the registry write.
                var relativePath = volumeId is not null
                    ? CatalogStoragePathResolver.GetVolumeRelativePath(normalizedFolderPath, volume)
                    : null;

                // Make sure the directory that will hold catalog.db exists before the registry write opens it.
                var cacheCatalogHostPath = Path.GetDirectoryName(dbPath);
                // Path.GetDirectoryName returns null for a root path. In that case no directory is
                // created here.
                if (cacheCatalogHostPath is not null)
                {
                    Directory.CreateDirectory(cacheCatalogHostPath);
                }

                // Serialize the registry write on the registry database.
                var registered = await SqliteWriteCoordinator.RunSerializedAsync(
                    _catalogRegistryPath,
                    writeCt => RegisterCatalogUnderWriteLockAsync(normalizedFolderPath, dbPath, volumeId, relativePath, writeCt),
                    ct);

                // Registering the portable cache happens after the serialized registry write
                // completes, so the registry lock is not held during this call. It needs the final
                // CatalogId, which may differ from a new one when the folder was already registered.
                if (volume is { IsPortable: true } portableVolume
                    && portableVolume.VolumeId is not null
                    && CatalogStoragePathResolver.IsVolumeCacheDatabase(dbPath))
                {
                    await CatalogStoragePathResolver.RegisterPortableCacheAsync(
                        portableVolume.VolumeId, registered.CatalogId, dbPath, ct).ConfigureAwait(false);
                }

                // The caller gets the catalog from the serialized write, so an already registered
                // folder yields its existing CatalogId.
                return registered;
            }
        }

        /// <summary>
        /// Paths compare case-insensitively on Windows and exactly elsewhere. For example,
        /// "C:\Photos" and "c:\photos" match on Windows but not on Linux.
        /// </summary>
        private static bool SameCatalogPath(string left, string right)
            => string.Equals(left, right, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        /// <summary>
        /// Reads the catalog id from the PortableCatalogIdFileName file in the database's
        /// directory. A root path, a missing file, an I/O error or text that is not a GUID all give
        /// null. Trim removes a trailing newline before the GUID is parsed.
        /// </summary>
        private static Guid? TryReadPortableCatalogId(string dbPath)
        {
            try
            {
                var catalogDir = Path.GetDirectoryName(dbPath);
                if (string.IsNullOrEmpty(catalogDir))
                {
                    return null;
                }

                var idPath = Path.Combine(catalogDir, PortableCatalogIdFileName);
                if (!File.Exists(idPath))
                {
                    return null;
                }

                return Guid.TryParse(File.ReadAllText(idPath).Trim(), out var catalogId) ? catalogId : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the id with Guid.ToString(), which TryReadPortableCatalogId can parse back. The
        /// directory is created first. Any exception is swallowed, so the caller gets no sign that
        /// the write failed.
        /// </summary>
        private static void TryWritePortableCatalogId(string dbPath, Guid catalogId)
        {
            try
            {
                var catalogDir = Path.GetDirectoryName(dbPath);
                if (string.IsNullOrEmpty(catalogDir))
                {
                    return;
                }

                Directory.CreateDirectory(catalogDir);
                File.WriteAllText(Path.Combine(catalogDir, PortableCatalogIdFileName), catalogId.ToString());
            }
            catch
            {
            }
        }



        /// <summary>
        /// Every registry row is read, sorted by folder_path, and the volume check is then applied
        /// in memory, because SQL cannot resolve volume routes.
        /// </summary>
        public async Task<IReadOnlyList<LibraryCatalog>> GetCatalogsAsync(CancellationToken ct = default)
        {
            await using var connection = await OpenCatalogRegistryConnectionAsync(ct);
            const string sql = @"
SELECT
    catalog_id AS CatalogId,
    folder_path AS FolderPath,
    db_path AS DbPath,
    last_scan AS LastScan,
    volume_id AS VolumeId
FROM catalogs
ORDER BY folder_path";

            var rows = await connection.QueryAsync<LibraryCatalogDto>(sql);
            // A NULL volume_id row is a local catalog.
            return rows
                .Where(IsCatalogOnCurrentVolume)
                .Select(MapToLibraryCatalog)
                .ToList();
        }

        /// <summary>
        /// Re-resolves the folder's current volume and compares it exactly with the stored id. If
        /// the drive is not mounted, the route is null and the comparison against a stored id such
        /// as "vol-1" fails, so the catalog is hidden until the volume returns.
        /// </summary>
        private static bool IsCatalogOnCurrentVolume(LibraryCatalogDto row)
        {
            if (row.VolumeId is null)
            {
                return true;
            }

            var route = CatalogStoragePathResolver.GetVolumeRoute(row.FolderPath);
            return string.Equals(row.VolumeId, route?.VolumeId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks one catalog whose search index needs rebuilding. The state table is created first
        /// so that the LEFT JOIN on main.catalog_search_state can run. A catalog with no state row
        /// counts as not_built.
        /// </summary>
        public async Task<LibraryCatalog?> GetNextCatalogPendingSearchRebuildAsync(CancellationToken ct = default)
        {
            await EnsureCatalogSearchStateTableAsync(ct);

            await using var connection = await OpenSharedSettingsConnectionAsync(ct);
            // Registry tables are reached through this alias on the settings connection. The
            // finally block detaches it even when the query throws.
            await AttachDatabaseAsync(connection, _catalogRegistryPath, "catalog_registry", ct);

            try
            {
                // Stale indexes sort before never-built ones. Within each group the oldest
                // last_built_utc comes first, and a missing value becomes '', which sorts ahead of
                // any timestamp. Folder path breaks any remaining tie.
                const string sql = @"
SELECT
    c.catalog_id AS CatalogId,
    c.folder_path AS FolderPath,
    c.db_path AS DbPath,
    c.last_scan AS LastScan,
    c.volume_id AS VolumeId
FROM catalog_registry.catalogs c
LEFT JOIN main.catalog_search_state css
    ON css.catalog_id = c.catalog_id
WHERE COALESCE(css.search_index_state, 'not_built') IN ('stale', 'not_built')
ORDER BY
    CASE COALESCE(css.search_index_state, 'not_built')
        WHEN 'stale' THEN 0
        WHEN 'not_built' THEN 1
        ELSE 2
    END,
    COALESCE(css.last_built_utc, '') ASC,
    c.folder_path ASC";

                // SQL cannot check volumes, so FirstOrDefault skips rows until it finds one whose
                // volume matches. The result can be a row later in the SQL order.
                var row = (await connection.QueryAsync<LibraryCatalogDto>(sql))
                    .FirstOrDefault(IsCatalogOnCurrentVolume);
                return row is null ? null : MapToLibraryCatalog(row);
            }
            finally
            {
                await DetachDatabaseAsync(connection, "catalog_registry", ct);
            }
        }

        /// <summary>
        /// Unlike the rebuild picker, this also reports catalogs that are building or queued. A
        /// null catalogId lists every such catalog, while a value limits the result to that one
        /// catalog.
        /// </summary>
        public async Task<IReadOnlyList<SearchIncompleteCatalogRecord>> GetCatalogsMissingFromSearchAsync(
            Guid? catalogId = null,
            CancellationToken ct = default)
        {
            await EnsureCatalogSearchStateTableAsync(ct);

            await using var connection = await OpenSharedSettingsConnectionAsync(ct);
            await AttachDatabaseAsync(connection, _catalogRegistryPath, "catalog_registry", ct);

            try
            {
                const string sql = @"
SELECT
    c.catalog_id AS CatalogId,
    c.folder_path AS FolderPath,
    COALESCE(css.search_index_state, 'not_built') AS SearchIndexState,
    c.volume_id AS VolumeId
FROM catalog_registry.catalogs c
LEFT JOIN main.catalog_search_state css
    ON css.catalog_id = c.catalog_id
WHERE (@CatalogId IS NULL OR c.catalog_id = @CatalogId)
  AND COALESCE(css.search_index_state, 'not_built') IN ('not_built', 'stale', 'building', 'queued')
ORDER BY c.folder_path";

                // The Guid is sent in its string form. When catalogId is null, the @CatalogId IS
                // NULL branch matches every row.
                var parameters = new
                {
                    CatalogId = catalogId?.ToString()
                };

                var rows = await connection.QueryAsync<SearchIncompleteCatalogDto>(sql, parameters);
                // This applies the same volume rule as IsCatalogOnCurrentVolume. Guid.Parse throws
                // if a stored catalog_id is not a GUID.
                return rows
                    .Where(row => row.VolumeId is null
                        || row.VolumeId == CatalogStoragePathResolver.GetVolumeRoute(row.FolderPath)?.VolumeId)
                    .Select(row => new SearchIncompleteCatalogRecord
                    {
                        CatalogId = Guid.Parse(row.CatalogId),
                        FolderPath = row.FolderPath,
                        SearchIndexState = ParseSearchIndexState(row.SearchIndexState)
                    })
                    .ToList();
            }
            finally
            {
                await DetachDatabaseAsync(connection, "catalog_registry", ct);
            }
        }

        /// <summary>
        /// Returns every device row sorted by root_path. The table is created first, so an empty
        /// table gives an empty list rather than an error.
        /// </summary>
        public async Task<IReadOnlyList<IdleIndexerDeviceMap>> GetIdleIndexerDeviceMapsAsync(CancellationToken ct = default)
        {
            await EnsureIdleIndexerMapTablesAsync(ct);

            await using var connection = await OpenSharedSettingsConnectionAsync(ct);
            const string sql = @"
SELECT
    device_key AS DeviceKey,
    root_path AS RootPath,
    drive_type AS DriveType,
    state AS State,
    last_seen_utc AS LastSeenUtc,
    last_map_started_utc AS LastMapStartedUtc,
    last_map_completed_utc AS LastMapCompletedUtc,
    map_expiry_utc AS MapExpiryUtc,
    last_completed_path AS LastCompletedPath,
    current_generation_id AS CurrentGenerationId,
    frontier_json AS FrontierJson,
    last_error AS LastError
FROM idle_index_device_maps
ORDER BY root_path";

            var rows = await connection.QueryAsync<IdleIndexerDeviceMapDto>(sql);
            return rows.Select(MapToIdleIndexerDeviceMap).ToList();
        }

        /// <summary>
        /// An empty list returns at once, without creating tables or taking the write lock. All
        /// devices are written on one connection inside one serialized run.
        /// </summary>
        public async Task UpsertIdleIndexerDeviceMapsAsync(
            IReadOnlyList<IdleIndexerDeviceMap> devices,
            CancellationToken ct = default)
        {
            if (devices.Count == 0)
            {
                return;
            }

            await EnsureIdleIndexerMapTablesAsync(ct);

            await SqliteWriteCoordinator.RunSerializedAsync(
                _sharedSettingsDatabasePath,
                async writeCt =>
                {
                    await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
                    // Each device is written as its own statement with no transaction, so rows
                    // written before a failing one stay in the table.
                    foreach (var device in devices)
                    {
                        // The statement inserts a device or updates it on device_key. If the list
                        // holds the same key twice, the later entry wins.
                        const string sql = @"
INSERT INTO idle_index_device_maps (
    device_key, root_path, drive_type, state, last_seen_utc, last_map_started_utc,
    last_map_completed_utc, map_expiry_utc, last_completed_path, current_generation_id,
    frontier_json, last_error)
VALUES (
    @DeviceKey, @RootPath, @DriveType, @State, @LastSeenUtc, @LastMapStartedUtc,
    @LastMapCompletedUtc, @MapExpiryUtc, @LastCompletedPath, @CurrentGenerationId,
    @FrontierJson, @LastError)
ON CONFLICT(device_key) DO UPDATE SET
    root_path = excluded.root_path,
    drive_type = excluded.drive_type,
    state = excluded.state,
    last_seen_utc = excluded.last_seen_utc,
    last_map_started_utc = excluded.last_map_started_utc,
    last_map_completed_utc = excluded.last_map_completed_utc,
    map_expiry_utc = excluded.map_expiry_utc,
    last_completed_path = excluded.last_completed_path,
    current_generation_id = excluded.current_generation_id,
    frontier_json = excluded.frontier_json,
    last_error = excluded.last_error";

                        // State is stored as its enum name, and a null timestamp becomes NULL. The
                        // frontier paths are stored as JSON using JsonOptions.
                        await connection.ExecuteAsync(sql, new
                        {
                            DeviceKey = device.DeviceKey,
                            RootPath = device.RootPath,
                            DriveType = device.DriveType,
                            State = device.State.ToString(),
                            LastSeenUtc = device.LastSeenUtc?.ToString("O"),
                            LastMapStartedUtc = device.LastMapStartedUtc?.ToString("O"),
                            LastMapCompletedUtc = device.LastMapCompletedUtc?.ToString("O"),
                            MapExpiryUtc = device.MapExpiryUtc?.ToString("O"),
                            LastCompletedPath = device.LastCompletedPath,
                            CurrentGenerationId = device.CurrentGenerationId,
                            FrontierJson = JsonSerializer.Serialize(device.FrontierPaths, JsonOptions),
                            LastError = device.LastError
                        });
                    }
                },
                ct);
        }

        /// <summary>
        /// Returns folders that are due for a probe. These are folders that have a catalog or are
        /// in the Candidate state, plus any paths the caller names explicitly. Named paths must
        /// also be due.
        /// </summary>
        public async Task<IReadOnlyList<IdleIndexerFolderMapEntry>> GetIdleIndexerFolderMapCandidatesAsync(
            DateTime utcNow,
            IReadOnlyCollection<string>? alsoAtPaths = null,
            CancellationToken ct = default)
        {
            await EnsureIdleIndexerMapTablesAsync(ct);

            await using var connection = await OpenSharedSettingsConnectionAsync(ct);
            // The next_probe_utc <= @UtcNow test compares text. It orders correctly only while the
            // stored values use the same round-trip format as this string.
            var nowText = utcNow.ToString("O");
            const string sql = @"
SELECT
    folder_path AS FolderPath,
    device_key AS DeviceKey,
    parent_path AS ParentPath,
    state AS State,
    last_seen_utc AS LastSeenUtc,
    last_index_check_utc AS LastIndexCheckUtc,
    next_probe_utc AS NextProbeUtc,
    image_file_count AS ImageFileCount,
    other_file_count AS OtherFileCount,
    subfolder_count AS SubfolderCount,
    has_catalog AS HasCatalog,
    generation_id AS GenerationId,
    last_error AS LastError
FROM idle_index_folder_maps
WHERE (has_catalog = 1 OR state = 'Candidate')
  AND (next_probe_utc IS NULL OR next_probe_utc <= @UtcNow)";

            var results = (await connection.QueryAsync<IdleIndexerFolderMapDto>(sql, new { UtcNow = nowText })).ToList();

            // Blank paths are dropped, and exact duplicates are removed before the paths are
            // batched.
            var paths = (alsoAtPaths ?? Array.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            const string pathsSql = @"
SELECT
    folder_path AS FolderPath,
    device_key AS DeviceKey,
    parent_path AS ParentPath,
    state AS State,
    last_seen_utc AS LastSeenUtc,
    last_index_check_utc AS LastIndexCheckUtc,
    next_probe_utc AS NextProbeUtc,
    image_file_count AS ImageFileCount,
    other_file_count AS OtherFileCount,
    subfolder_count AS SubfolderCount,
    has_catalog AS HasCatalog,
    generation_id AS GenerationId,
    last_error AS LastError
FROM idle_index_folder_maps
WHERE folder_path IN @Paths
  AND (next_probe_utc IS NULL OR next_probe_utc <= @UtcNow)";

            // Dapper expands IN @Paths into one parameter per element, so batching keeps each
            // query to 400 path parameters plus @UtcNow. For example, 900 paths produce batches of
            // 400, 400 and 100, which means three queries.
            const int pathBatchSize = 400;
            for (var offset = 0; offset < paths.Length; offset += pathBatchSize)
            {
                var batch = paths.Skip(offset).Take(pathBatchSize).ToArray();
                results.AddRange(await connection.QueryAsync<IdleIndexerFolderMapDto>(pathsSql, new { Paths = batch, UtcNow = nowText }));
            }

            // A folder returned by both queries is kept once, as its first occurrence. Folders
            // never checked map to the year-1 string and come first, followed by the oldest
            // checks, with ties broken by path.
            var distinct = results
                .DistinctBy(dto => dto.FolderPath, StringComparer.Ordinal)
                .OrderBy(dto => dto.LastIndexCheckUtc ?? "0001-01-01T00:00:00.0000000Z", StringComparer.Ordinal)
                .ThenBy(dto => dto.FolderPath, StringComparer.Ordinal)
                .Select(MapToIdleIndexerFolderMap);
            return distinct.ToList();
        }

        /// <summary>
        /// Returns a device's folder maps after merging rows whose paths differ only by case.
        /// Groups come out in the order of their first row, which follows the SQL's folder_path
        /// ordering.
        /// </summary>
        public async Task<IReadOnlyList<IdleIndexerFolderMapEntry>> GetIdleIndexerFolderMapsByDeviceAsync(
            string deviceKey,
            CancellationToken ct = default)
        {
            await EnsureIdleIndexerMapTablesAsync(ct);

            await using var connection = await OpenSharedSettingsConnectionAsync(ct);
            const string sql = @"
SELECT
    folder_path AS FolderPath,
    device_key AS DeviceKey,
    parent_path AS ParentPath,
    state AS State,
    last_seen_utc AS LastSeenUtc,
    last_index_check_utc AS LastIndexCheckUtc,
    next_probe_utc AS NextProbeUtc,
    image_file_count AS ImageFileCount,
    other_file_count AS OtherFileCount,
    subfolder_count AS SubfolderCount,
    has_catalog AS HasCatalog,
    generation_id AS GenerationId,
    last_error AS LastError
FROM idle_index_folder_maps
WHERE device_key = @DeviceKey
ORDER BY folder_path";

            var rows = await connection.QueryAsync<IdleIndexerFolderMapDto>(sql, new { DeviceKey = deviceKey });

            // Folder paths that differ only by case are duplicates; the most recently seen one survives.
            var survivors = new List<IdleIndexerFolderMapEntry>();
            var staleSplits = new List<IdleIndexerFolderMapDto>();
            // Within each case-insensitive group, the most recent LastSeenUtc wins, and a null
            // value counts as DateTime.MinValue. For example, "D:\Pics" seen at 10:00 survives,
            // while "D:\pics" seen at 09:00 is marked for deletion.
            foreach (var group in rows.GroupBy(dto => dto.FolderPath, StringComparer.OrdinalIgnoreCase))
            {
                var ordered = group
                    .OrderByDescending(dto => MapToIdleIndexerFolderMap(dto).LastSeenUtc ?? DateTime.MinValue)
                    .ToList();
                survivors.Add(MapToIdleIndexerFolderMap(ordered[0]));
                staleSplits.AddRange(ordered.Skip(1));
            }

            // The extra rows are deleted only on Windows. Elsewhere they are merged out of the
            // result but stay in the table. Lock and I/O errors from the delete are swallowed, so
            // the read still returns its survivors, and the leftover rows are found again on the
            // next call.
            if (staleSplits.Count > 0 && OperatingSystem.IsWindows())
            {
                try
                {
                    await DeleteStaleIdleIndexerFolderMapsAsync(staleSplits, ct);
                }
                catch (SqliteException)
                {
                }
                catch (IOException)
                {
                }
            }

            return survivors;
        }

        /// <summary>
        /// The 200 ms busy timeout and the one-second command timeout keep this cleanup short while
        /// it holds the write lock.
        /// </summary>
        private async Task DeleteStaleIdleIndexerFolderMapsAsync(
            IReadOnlyList<IdleIndexerFolderMapDto> stale,
            CancellationToken ct)
        {
            await SqliteWriteCoordinator.RunSerializedAsync(
                _sharedSettingsDatabasePath,
                async writeCt =>
                {
                    await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
                    await connection.ExecuteAsync("PRAGMA busy_timeout=200;");
                    foreach (var row in stale)
                    {
                        // IS matches NULL as well as equal values, unlike =. Matching both
                        // folder_path and last_seen_utc removes only the exact row that was read,
                        // so a row updated since then is left alone.
                        const string deleteSql = @"
DELETE FROM idle_index_folder_maps
WHERE folder_path = @FolderPath AND last_seen_utc IS @LastSeenUtc";

                        await connection.ExecuteAsync(
                            deleteSql,
                            new
                            {
                                FolderPath = row.FolderPath,
                                LastSeenUtc = row.LastSeenUtc
                            },
                            commandTimeout: 1);
                    }
                },
                ct);
        }
    }
}

/*
 * Routes app settings to a user or shared SQLite settings database by key, creates the
 * shared-database tables used for idle indexing, catalog search state, search rebuilds, discovery
 * and excluded folders, and repairs stored catalog search-state rows. GetSettingsScope picks the
 * database for a key. Reads query that database first and then the other one. Writes and table
 * creation run inside SqliteWriteCoordinator.RunSerializedAsync, keyed by the target database
 * path, and open their connection inside the delegate with its token. The mapping helpers turn
 * string-typed DTO rows into model records by parsing GUIDs, timestamps and JSON path lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

/// <summary>
/// Service for catalog registry and settings operations.
/// </summary>
public sealed partial class LibraryService : ILibraryService
{
    /// <summary>
    /// Guid.Parse throws on a malformed catalog id and DateTime.Parse throws on unparsable LastScan
    /// text, so a bad registry row fails the whole mapping; only a null or empty LastScan becomes
    /// null.
    /// </summary>
    private static LibraryCatalog MapToLibraryCatalog(LibraryCatalogDto dto)
    {
        return new LibraryCatalog
        {
            CatalogId = Guid.Parse(dto.CatalogId),
            FolderPath = dto.FolderPath,
            DbPath = dto.DbPath,
            LastScan = string.IsNullOrEmpty(dto.LastScan) ? null : DateTime.Parse(dto.LastScan),
        };
    }

    /// <summary>
    /// The file path is bound as a parameter, but the alias is placed directly into the SQL text
    /// because SQLite cannot bind schema names; callers must pass a plain identifier and later
    /// detach with the same alias.
    /// </summary>
    private static async Task AttachDatabaseAsync(SqliteConnection connection, string databasePath, string alias, CancellationToken ct)
    {
        await using var attachCmd = connection.CreateCommand();
        attachCmd.CommandText = $"ATTACH DATABASE @DatabasePath AS {alias};";
        attachCmd.Parameters.AddWithValue("@DatabasePath", databasePath);
        await attachCmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Must use the same connection and alias as the matching AttachDatabaseAsync call; SQLite
    /// raises an error when no database with that alias is attached.
    /// </summary>
    private static async Task DetachDatabaseAsync(SqliteConnection connection, string alias, CancellationToken ct)
    {
        await using var detachCmd = connection.CreateCommand();
        detachCmd.CommandText = $"DETACH DATABASE {alias};";
        await detachCmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Looks in the key's own scope first, then in the opposite scope, and returns null only when
    /// both miss. For example, "idle_indexer_enabled" is read from the shared database and, if
    /// absent there, from the user database. Reads use OpenConfiguredConnectionAsync with a
    /// connection string and are not serialized through the write coordinator.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key, CancellationToken ct = default)
    {
        var scope = GetSettingsScope(key);
        await using var connection = await OpenConfiguredConnectionAsync(GetSettingsConnectionString(scope), ct);

        // QueryFirstOrDefaultAsync yields null only when no row matches; a row whose setting_value
        // is NULL still produces a DTO, so it returns null here without trying the fallback
        // database.
        var result = await connection.QueryFirstOrDefaultAsync<AppSettingValueDto>(
            "SELECT setting_value AS SettingValue FROM app_settings WHERE setting_key = @Key",
            new { Key = key });
        
        if (result is not null)
        {
            return result.SettingValue;
        }

        // Each scope falls back to the other one, so a user-scoped key can also be found in the
        // shared database.
        var fallbackScope = scope == SettingsScope.Shared
            ? SettingsScope.User
            : SettingsScope.Shared;
        // When both scopes resolve to the same file (compared case-insensitively), a second query
        // would repeat the miss, so the lookup stops here.
        if (string.Equals(GetSettingsDatabasePath(scope), GetSettingsDatabasePath(fallbackScope), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        await using var fallbackConnection = await OpenConfiguredConnectionAsync(GetSettingsConnectionString(fallbackScope), ct);

        var fallbackResult = await fallbackConnection.QueryFirstOrDefaultAsync<AppSettingValueDto>(
            "SELECT setting_value AS SettingValue FROM app_settings WHERE setting_key = @Key",
            new { Key = key });

        return fallbackResult?.SettingValue;
    }

    /// <summary>
    /// Writes only to the key's own scope and never to the fallback database. INSERT OR REPLACE
    /// overwrites a row that conflicts on a unique key. Writes to the same path are serialized by
    /// the coordinator, and the connection is opened inside the delegate with writeCt.
    /// </summary>
    public async Task SetSettingAsync(string key, string value, CancellationToken ct = default)
    {
        var settingsDatabasePath = GetSettingsDatabasePath(GetSettingsScope(key));
        await SqliteWriteCoordinator.RunSerializedAsync(settingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(settingsDatabasePath, writeCt);
            await connection.ExecuteAsync(
                "INSERT OR REPLACE INTO app_settings (setting_key, setting_value) VALUES (@Key, @Value)",
                new { Key = key, Value = value });
        }, ct);
    }

    /// <summary>
    /// Creates the device-map and folder-map tables on the shared settings database. IF NOT EXISTS
    /// makes repeat calls no-ops, but it also means a table that already exists is left with its
    /// old columns. The last index is partial: it covers only rows with has_catalog = 1 or state
    /// 'Candidate', ordered by next_probe_utc.
    /// </summary>
    private async Task EnsureIdleIndexerMapTablesAsync(CancellationToken ct)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
            await using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE IF NOT EXISTS idle_index_device_maps (
    device_key TEXT PRIMARY KEY,
    root_path TEXT NOT NULL,
    drive_type TEXT NOT NULL,
    state TEXT NOT NULL,
    last_seen_utc TEXT,
    last_map_started_utc TEXT,
    last_map_completed_utc TEXT,
    map_expiry_utc TEXT,
    last_completed_path TEXT,
    current_generation_id TEXT,
    frontier_json TEXT,
    last_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_idle_index_device_maps_root_path ON idle_index_device_maps(root_path);
CREATE TABLE IF NOT EXISTS idle_index_folder_maps (
    folder_path TEXT PRIMARY KEY,
    device_key TEXT NOT NULL,
    parent_path TEXT,
    state TEXT NOT NULL,
    last_seen_utc TEXT,
    last_index_check_utc TEXT,
    next_probe_utc TEXT,
    image_file_count INTEGER NOT NULL DEFAULT 0,
    other_file_count INTEGER NOT NULL DEFAULT 0,
    subfolder_count INTEGER NOT NULL DEFAULT 0,
    has_catalog INTEGER NOT NULL DEFAULT 0,
    generation_id TEXT,
    last_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_device_key ON idle_index_folder_maps(device_key);
CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_next_probe_utc ON idle_index_folder_maps(next_probe_utc);
CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_due_candidates ON idle_index_folder_maps(next_probe_utc)
    WHERE has_catalog = 1 OR state = 'Candidate';
""";
            await command.ExecuteNonQueryAsync(writeCt);
        }, ct);
    }

    /// <summary>
    /// Holds one row per catalog_id, which EnsureCatalogSearchStateCoreAsync reads, inserts or
    /// repairs; the extra index serves lookups by state.
    /// </summary>
    private async Task EnsureCatalogSearchStateTableAsync(CancellationToken ct)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
            await using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE IF NOT EXISTS catalog_search_state (
    catalog_id TEXT PRIMARY KEY,
    search_index_version INTEGER NOT NULL,
    search_index_state TEXT NOT NULL,
    last_built_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_catalog_search_state_state ON catalog_search_state(search_index_state);
""";
            await command.ExecuteNonQueryAsync(writeCt);
        }, ct);
    }

    /// <summary>
    /// Keeps search_rebuild_state at exactly one row. The INSERT adds a default (0, NULL) row only
    /// when the table is empty. The DELETE then removes every row except the one returned by LIMIT
    /// 1, so a table holding three rows ends with one. Without ORDER BY, which row survives is not
    /// specified.
    /// </summary>
    private async Task EnsureSearchRebuildStateTableAsync(CancellationToken ct)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
            await using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE IF NOT EXISTS search_rebuild_state (
    rebuild_all_active INTEGER NOT NULL DEFAULT 0 CHECK (rebuild_all_active IN (0, 1)),
    started_utc TEXT NULL
);
INSERT INTO search_rebuild_state (rebuild_all_active, started_utc)
SELECT 0, NULL
WHERE NOT EXISTS (SELECT 1 FROM search_rebuild_state);
DELETE FROM search_rebuild_state
WHERE rowid NOT IN (SELECT rowid FROM search_rebuild_state LIMIT 1);
""";
            await command.ExecuteNonQueryAsync(writeCt);
        }, ct);
    }

    /// <summary>
    /// Adds missing search_meta columns to an already open connection, without the write
    /// coordinator, so the caller controls connection and locking. Each ALTER runs only when
    /// ReadSearchMetaColumnsAsync did not report that column. relative_path needs DEFAULT ''
    /// because SQLite refuses to add a NOT NULL column without a non-null default.
    /// </summary>
    private static async Task EnsureSearchMetaColumnsAsync(SqliteConnection connection, CancellationToken ct)
    {
        var existingColumns = await ReadSearchMetaColumnsAsync(connection, ct).ConfigureAwait(false);
        var alterStatements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["relative_path"] = "ALTER TABLE search_meta ADD COLUMN relative_path TEXT NOT NULL DEFAULT '';",
            ["camera_model"] = "ALTER TABLE search_meta ADD COLUMN camera_model TEXT NULL;",
            ["lens_model"] = "ALTER TABLE search_meta ADD COLUMN lens_model TEXT NULL;",
            ["iso"] = "ALTER TABLE search_meta ADD COLUMN iso INTEGER NULL;",
            ["thumbnail_guid"] = "ALTER TABLE search_meta ADD COLUMN thumbnail_guid TEXT NULL;",
            ["thumbnail_hash"] = "ALTER TABLE search_meta ADD COLUMN thumbnail_hash TEXT NULL;",
            ["thumbnail_modified"] = "ALTER TABLE search_meta ADD COLUMN thumbnail_modified TEXT NULL;"
        };

        // Each ALTER runs as its own statement. If one fails, the columns added before it stay,
        // and a later call skips them because they are then reported as existing.
        foreach (var (columnName, alterStatement) in alterStatements)
        {
            if (existingColumns.Contains(columnName))
            {
                continue;
            }

            await using var alterCommand = connection.CreateCommand();
            alterCommand.CommandText = alterStatement;
            await alterCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The indexes are created after the ALTER loop because camera_model, lens_model and iso
        // may only exist once it has run. file_type is not in the loop, so it must already be
        // present in search_meta.
        await using var indexCommand = connection.CreateCommand();
        indexCommand.CommandText = """
CREATE INDEX IF NOT EXISTS idx_search_meta_file_type ON search_meta(file_type);
CREATE INDEX IF NOT EXISTS idx_search_meta_camera_model ON search_meta(camera_model COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_search_meta_lens_model ON search_meta(lens_model COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_search_meta_iso ON search_meta(iso);
""";
        await indexCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps discovery_state at one row, like search_rebuild_state. The seeded serialized_queue
    /// '[]' is read by DeserializeFrontier as an empty pending-root list.
    /// </summary>
    private async Task EnsureDiscoveryStateTableAsync(CancellationToken ct)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
            await using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE IF NOT EXISTS discovery_state (
    last_run_utc TEXT NULL,
    current_path TEXT NULL,
    serialized_queue TEXT NULL,
    is_running INTEGER NOT NULL DEFAULT 0 CHECK (is_running IN (0, 1))
);
INSERT INTO discovery_state (last_run_utc, current_path, serialized_queue, is_running)
SELECT NULL, NULL, '[]', 0
WHERE NOT EXISTS (SELECT 1 FROM discovery_state);
DELETE FROM discovery_state
WHERE rowid NOT IN (SELECT rowid FROM discovery_state LIMIT 1);
""";
            await command.ExecuteNonQueryAsync(writeCt);
        }, ct);
    }

    /// <summary>
    /// path is the primary key, so a second insert of the same path conflicts instead of adding a
    /// duplicate.
    /// </summary>
    private async Task EnsureExcludedFoldersTableAsync(CancellationToken ct)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
            await using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE IF NOT EXISTS excluded_folders (
    path TEXT PRIMARY KEY,
    created_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_excluded_folders_created_utc ON excluded_folders(created_utc);
""";
            await command.ExecuteNonQueryAsync(writeCt);
        }, ct);
    }

    /// <summary>
    /// Reads one catalog's search state from the shared database and repairs inconsistent rows,
    /// opening the connection directly rather than through RunSerializedAsync. A missing row is
    /// inserted as NotBuilt with version 0 and no build time. An existing row is normalized by the
    /// checks below, and it is written back only if a check changed something.
    /// </summary>
    private async Task<CatalogSearchStateRecord> EnsureCatalogSearchStateCoreAsync(Guid catalogId, CancellationToken ct)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, ct);
        var row = await connection.QueryFirstOrDefaultAsync<CatalogSearchStateDto>(
            """
SELECT
    catalog_id AS CatalogId,
    search_index_version AS SearchIndexVersion,
    search_index_state AS SearchIndexState,
    last_built_utc AS LastBuiltUtc
FROM catalog_search_state
WHERE catalog_id = @CatalogId
""",
            new { CatalogId = catalogId.ToString() });

        // When no row exists, the same record is inserted and returned, so the caller and the
        // database agree without a second read.
        if (row is null)
        {
            var notBuilt = new CatalogSearchStateRecord
            {
                CatalogId = catalogId,
                SearchIndexVersion = 0,
                SearchIndexState = CatalogSearchIndexState.NotBuilt,
                LastBuiltUtc = null
            };

            await connection.ExecuteAsync(
                """
INSERT INTO catalog_search_state (
    catalog_id,
    search_index_version,
    search_index_state,
    last_built_utc
)
VALUES (
    @CatalogId,
    @SearchIndexVersion,
    @SearchIndexState,
    @LastBuiltUtc
)
""",
                new
                {
                    CatalogId = notBuilt.CatalogId.ToString(),
                    notBuilt.SearchIndexVersion,
                    SearchIndexState = ToSearchIndexStateValue(notBuilt.SearchIndexState),
                    LastBuiltUtc = (string?)null
                });

            return notBuilt;
        }

        // Trace for a row with version 3, no LastBuiltUtc and state "queued": the text is
        // overridden to Outdated, the version is reset to 0, and the NotBuilt rule skips Outdated.
        // The update stores version 0 and Outdated.
        var parsedState = ParseSearchIndexState(row.SearchIndexState);
        var repairedVersion = row.SearchIndexVersion;
        var needsRepair = false;
        var setVersionZero = false;

        // The text is trimmed and compared case-insensitively, so " Queued " also counts. This
        // check overrides whatever ParseSearchIndexState returned for "queued".
        if (string.Equals(row.SearchIndexState?.Trim(), "queued", StringComparison.OrdinalIgnoreCase))
        {
            parsedState = CatalogSearchIndexState.Outdated;
            needsRepair = true;
        }

        // A row that was never built cannot keep a nonzero version. This sets only setVersionZero,
        // so a version reset by itself is enough to trigger the update.
        if (row.LastBuiltUtc is null && repairedVersion != 0)
        {
            repairedVersion = 0;
            setVersionZero = true;
        }

        // A never-built row whose state is anything other than Failed, Outdated or NotBuilt is
        // forced to NotBuilt.
        if (row.LastBuiltUtc is null
            && parsedState != CatalogSearchIndexState.Failed
            && parsedState != CatalogSearchIndexState.Outdated
            && parsedState != CatalogSearchIndexState.NotBuilt)
        {
            parsedState = CatalogSearchIndexState.NotBuilt;
            needsRepair = true;
        }
        else if (row.LastBuiltUtc is not null
                 && repairedVersion != 1
                 && parsedState != CatalogSearchIndexState.Failed
                 && parsedState != CatalogSearchIndexState.Outdated
                 && parsedState != CatalogSearchIndexState.NotBuilt)
        {
            parsedState = CatalogSearchIndexState.Outdated;
            needsRepair = true;
        }

        if (needsRepair || setVersionZero)
        {
            // The DTO is changed in place so that the UPDATE and the returned
            // MapToCatalogSearchState result carry the same repaired values. The UPDATE leaves
            // last_built_utc untouched.
            row.SearchIndexVersion = repairedVersion;
            row.SearchIndexState = ToSearchIndexStateValue(parsedState);
            await connection.ExecuteAsync(
                """
UPDATE catalog_search_state
SET search_index_version = @SearchIndexVersion,
    search_index_state = @SearchIndexState
WHERE catalog_id = @CatalogId
""",
                new
                {
                    row.CatalogId,
                    row.SearchIndexVersion,
                    row.SearchIndexState
                });
        }

        return MapToCatalogSearchState(row);
    }

    /// <summary>
    /// Matches folder_path exactly, then drops in memory the rows that IsCatalogOnCurrentVolume
    /// rejects. A catalog registered for the same path on another volume is therefore not returned.
    /// </summary>
    private async Task<IReadOnlyList<string>> LoadCatalogIdsByFolderAsync(string folderPath, CancellationToken ct)
    {
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct);
        var catalogs = await connection.QueryAsync<LibraryCatalogDto>(
            """
SELECT catalog_id AS CatalogId, folder_path AS FolderPath, volume_id AS VolumeId
FROM catalogs
WHERE folder_path = @FolderPath
""",
            new { FolderPath = folderPath });

        return catalogs
            .Where(IsCatalogOnCurrentVolume)
            .Select(row => row.CatalogId)
            .ToArray();
    }

    /// <summary>
    /// Returns catalogs whose folder_path equals folderPath or matches the caller-built LIKE
    /// pattern. They are filtered by IsCatalogOnCurrentVolume exactly as in
    /// LoadCatalogIdsByFolderAsync.
    /// </summary>
    private async Task<IReadOnlyList<string>> LoadCatalogIdsByFolderPatternAsync(string folderPath, string pattern, CancellationToken ct)
    {
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct);
        var catalogs = await connection.QueryAsync<LibraryCatalogDto>(
            """
SELECT catalog_id AS CatalogId, folder_path AS FolderPath, volume_id AS VolumeId
FROM catalogs
WHERE folder_path = @FolderPath OR folder_path LIKE @Pattern
""",
            new
            {
                FolderPath = folderPath,
                Pattern = pattern
            });

        return catalogs
            .Where(IsCatalogOnCurrentVolume)
            .Select(row => row.CatalogId)
            .ToArray();
    }

    /// <summary>
    /// Returns early on an empty list, so no serialized write is queued. Dapper expands the array
    /// into one parameter per id for the IN clause.
    /// </summary>
    private async Task DeleteCatalogSearchStatesAsync(IReadOnlyList<string> catalogIds, CancellationToken ct)
    {
        if (catalogIds.Count == 0)
        {
            return;
        }

        await SqliteWriteCoordinator.RunSerializedAsync(_sharedSettingsDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);
            await connection.ExecuteAsync(
                "DELETE FROM catalog_search_state WHERE catalog_id IN @CatalogIds",
                new { CatalogIds = catalogIds.ToArray() });
        }, ct);
    }

    /// <summary>
    /// Any scope other than Shared resolves to the user database; the same rule applies to the
    /// connection string below.
    /// </summary>
    private string GetSettingsDatabasePath(SettingsScope scope)
        => scope == SettingsScope.Shared ? _sharedSettingsDatabasePath : _userSettingsDatabasePath;

    private string GetSettingsConnectionString(SettingsScope scope)
        => scope == SettingsScope.Shared ? _sharedSettingsConnectionString : _userSettingsConnectionString;

    /// <summary>
    /// Only three keys are shared, compared case-insensitively, so "IDLE_INDEXER_ENABLED" also maps
    /// to Shared. Every other key, including null, empty or whitespace, is user-scoped.
    /// </summary>
    private static SettingsScope GetSettingsScope(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return SettingsScope.User;
        }

        if (string.Equals(key, "network_index_storage_root", StringComparison.OrdinalIgnoreCase))
        {
            return SettingsScope.Shared;
        }

        if (string.Equals(key, "idle_indexer_enabled", StringComparison.OrdinalIgnoreCase))
        {
            return SettingsScope.Shared;
        }

        if (string.Equals(key, "idle_indexer_resource_states", StringComparison.OrdinalIgnoreCase))
        {
            return SettingsScope.Shared;
        }

        return SettingsScope.User;
    }

    /// <summary>
    /// The state is parsed case-insensitively. Null or unrecognized text falls back to Configured
    /// instead of throwing, and frontier_json passes through DeserializeFrontier, so bad JSON gives
    /// an empty list.
    /// </summary>
    private static IdleIndexerDeviceMap MapToIdleIndexerDeviceMap(IdleIndexerDeviceMapDto dto)
    {
        return new IdleIndexerDeviceMap
        {
            DeviceKey = dto.DeviceKey,
            RootPath = dto.RootPath,
            DriveType = dto.DriveType,
            State = Enum.TryParse<IdleIndexerDeviceMapState>(dto.State, true, out var parsedState) ? parsedState : IdleIndexerDeviceMapState.Configured,
            LastSeenUtc = ParseUtc(dto.LastSeenUtc),
            LastMapStartedUtc = ParseUtc(dto.LastMapStartedUtc),
            LastMapCompletedUtc = ParseUtc(dto.LastMapCompletedUtc),
            MapExpiryUtc = ParseUtc(dto.MapExpiryUtc),
            LastCompletedPath = dto.LastCompletedPath,
            CurrentGenerationId = dto.CurrentGenerationId,
            FrontierPaths = DeserializeFrontier(dto.FrontierJson),
            LastError = dto.LastError
        };
    }

    /// <summary>
    /// State is copied as raw text without parsing. HasCatalog is true for any nonzero stored
    /// value, not only 1.
    /// </summary>
    private static IdleIndexerFolderMapEntry MapToIdleIndexerFolderMap(IdleIndexerFolderMapDto dto)
    {
        return new IdleIndexerFolderMapEntry
        {
            FolderPath = dto.FolderPath,
            DeviceKey = dto.DeviceKey,
            ParentPath = dto.ParentPath,
            State = dto.State,
            LastSeenUtc = ParseUtc(dto.LastSeenUtc),
            LastIndexCheckUtc = ParseUtc(dto.LastIndexCheckUtc),
            NextProbeUtc = ParseUtc(dto.NextProbeUtc),
            ImageFileCount = dto.ImageFileCount,
            OtherFileCount = dto.OtherFileCount,
            SubfolderCount = dto.SubfolderCount,
            HasCatalog = dto.HasCatalog != 0,
            GenerationId = dto.GenerationId,
            LastError = dto.LastError
        };
    }

    /// <summary>
    /// Guid.Parse throws if catalog_id is not a valid GUID string; the state text goes through
    /// ParseSearchIndexState.
    /// </summary>
    private static CatalogSearchStateRecord MapToCatalogSearchState(CatalogSearchStateDto dto)
    {
        return new CatalogSearchStateRecord
        {
            CatalogId = Guid.Parse(dto.CatalogId),
            SearchIndexVersion = dto.SearchIndexVersion,
            SearchIndexState = ParseSearchIndexState(dto.SearchIndexState),
            LastBuiltUtc = ParseUtc(dto.LastBuiltUtc)
        };
    }

    /// <summary>
    /// rebuild_all_active is limited to 0 or 1 by its CHECK constraint; any nonzero value still
    /// maps to true here.
    /// </summary>
    private static SearchRebuildStateRecord MapToSearchRebuildState(SearchRebuildStateDto dto)
    {
        return new SearchRebuildStateRecord
        {
            RebuildAllActive = dto.RebuildAllActive != 0,
            StartedUtc = ParseUtc(dto.StartedUtc)
        };
    }

    /// <summary>
    /// PendingRoots is read from serialized_queue as a JSON string array. Null, blank or malformed
    /// JSON gives an empty list.
    /// </summary>
    private static DiscoveryStateRecord MapToDiscoveryState(DiscoveryStateDto dto)
    {
        return new DiscoveryStateRecord
        {
            LastRunUtc = ParseUtc(dto.LastRunUtc),
            CurrentPath = dto.CurrentPath,
            PendingRoots = DeserializeFrontier(dto.SerializedQueue),
            IsRunning = dto.IsRunning != 0
        };
    }

    /// <summary>
    /// When ParseUtc yields null, CreatedUtc becomes the current UTC time, so that value changes on
    /// each read and is never stored.
    /// </summary>
    private static ExcludedFolderRecord MapToExcludedFolder(ExcludedFolderDto dto)
    {
        return new ExcludedFolderRecord
        {
            Path = dto.Path,
            CreatedUtc = ParseUtc(dto.CreatedUtc) ?? DateTime.UtcNow
        };
    }

    private static string NormalizeFolderPath(string path)
    {
        return FolderPaths.Normalize(path);
    }

    /// <summary>
    /// Never throws. Null or whitespace input returns an empty list, and so does JSON that fails to
    /// deserialize or has the wrong shape, because the catch swallows the error. The literal "null"
    /// deserializes to null and also becomes empty. For example, '["a","b"]' gives two paths and
    /// '[]' gives none.
    /// </summary>
    private static IReadOnlyList<string> DeserializeFrontier(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json, JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }
}

/*
 * Keeps a separate search database in step with per-catalog SQLite databases. For each file it
 * reads the catalog's files row and release validation status, and flattens the stored EXIF and
 * IPTC JSON into one search_meta row plus a search_fts row that shares its rowid. Writes to the
 * search database run through SqliteWriteCoordinator.RunSerializedAsync, one transaction per
 * batch. Targeted upserts work on chunks of file ids. A full rebuild first deletes the catalog's
 * search_meta rows and then pages through the catalog by rowid. Before any catalog read, the
 * catalog's tables and later-added columns are created if absent.
 */
using Dapper;
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SytaRio.Services;

public sealed class SearchIndexService : ISearchIndexService
{
    /// <summary>
    /// Upper bound on file ids per chunk in upserts and deletes, which keeps each IN list and each
    /// transaction bounded; for example 600 ids run as chunks of 256, 256 and 88.
    /// </summary>
    private const int MaxUpsertBatchSize = 256;
    /// <summary>
    /// Page size used by the public RebuildCatalogAsync when it calls the core rebuild.
    /// </summary>
    internal const int DefaultRebuildBatchSize = 500;

    internal const string LoadCatalogSearchSourceSql = """
        SELECT
            0 AS CatalogRowId,
            f.file_id AS FileId,
            f.relative_path AS RelativePath,
            f.thumbnail_guid AS ThumbnailGuid,
            f.thumbnail_hash AS ThumbnailHash,
            f.thumbnail_modified AS ThumbnailModified,
            f.exif_json AS ExifJson,
            f.iptc_json AS IptcJson,
            f.app_metadata_json AS AppMetadataJson,
            COALESCE(rv.status_code, 'no_links') AS ReleaseStatus
        FROM files f
        LEFT JOIN image_release_validation rv
            ON rv.file_id = f.file_id
        WHERE f.file_id IN @FileIds
        ORDER BY f.relative_path;
        """;

    /// <summary>
    /// Counts every catalog file, used only as the rebuild's progress total.
    /// </summary>
    internal const string CountCatalogFilesSql = """
        SELECT COUNT(*)
        FROM files;
        """;

    internal const string LoadCatalogSearchSourceBatchSql = """
        SELECT
            f.rowid AS CatalogRowId,
            f.file_id AS FileId,
            f.relative_path AS RelativePath,
            f.thumbnail_guid AS ThumbnailGuid,
            f.thumbnail_hash AS ThumbnailHash,
            f.thumbnail_modified AS ThumbnailModified,
            f.exif_json AS ExifJson,
            f.iptc_json AS IptcJson,
            f.app_metadata_json AS AppMetadataJson,
            COALESCE(rv.status_code, 'no_links') AS ReleaseStatus
        FROM files f
        LEFT JOIN image_release_validation rv
            ON rv.file_id = f.file_id
        WHERE f.rowid > @AfterRowId
        ORDER BY f.rowid
        LIMIT @BatchSize;
        """;

    /// <summary>
    /// Insert-or-update keyed on file_id. The conflict target relies on file_id being unique in
    /// search_meta, which lets each file keep one row and keep its rowid across updates. Parameter
    /// names match SearchIndexRow properties, which Dapper binds by name.
    /// </summary>
    internal const string UpsertSearchMetaSql = """
        INSERT INTO search_meta (
            file_id,
            catalog_id,
            path,
            relative_path,
            filename,
            date_taken,
            file_type,
            release_status,
            camera_model,
            lens_model,
            iso,
            thumbnail_guid,
            thumbnail_hash,
            thumbnail_modified
        )
        VALUES (
            @FileId,
            @CatalogId,
            @Path,
            @RelativePath,
            @Filename,
            @DateTaken,
            @FileType,
            @ReleaseStatus,
            @CameraModel,
            @LensModel,
            @Iso,
            @ThumbnailGuid,
            @ThumbnailHash,
            @ThumbnailModified
        )
        ON CONFLICT(file_id) DO UPDATE SET
            catalog_id = excluded.catalog_id,
            path = excluded.path,
            relative_path = excluded.relative_path,
            filename = excluded.filename,
            date_taken = excluded.date_taken,
            file_type = excluded.file_type,
            release_status = excluded.release_status,
            camera_model = excluded.camera_model,
            lens_model = excluded.lens_model,
            iso = excluded.iso,
            thumbnail_guid = excluded.thumbnail_guid,
            thumbnail_hash = excluded.thumbnail_hash,
            thumbnail_modified = excluded.thumbnail_modified;
        """;

    /// <summary>
    /// Reads back the search_meta rowid of each upserted file so the matching search_fts row can be
    /// written under the same rowid.
    /// </summary>
    internal const string LoadSearchMetaRowIdsSql = """
        SELECT
            rowid AS RowId,
            file_id AS FileId
        FROM search_meta
        WHERE file_id IN @FileIds;
        """;

    /// <summary>
    /// Clears any existing search_fts entry at a rowid before it is inserted again, so that the
    /// explicit-rowid insert below does not collide.
    /// </summary>
    internal const string DeleteSearchFtsByRowIdSql = """
        DELETE FROM search_fts
        WHERE rowid = @RowId;
        """;

    /// <summary>
    /// search_fts rows take their rowid from the search_meta row, which links the two tables by
    /// rowid.
    /// </summary>
    internal const string InsertSearchFtsSql = """
        INSERT INTO search_fts (
            rowid,
            file_id,
            filename,
            keywords,
            description
        )
        VALUES (
            @RowId,
            @FileId,
            @Filename,
            @Keywords,
            @Description
        );
        """;

    /// <summary>
    /// Removes search_meta rows by file id; used for explicit deletes and for ids that no longer
    /// exist in the catalog.
    /// </summary>
    internal const string DeleteSearchMetaSql = """
        DELETE FROM search_meta
        WHERE file_id IN @FileIds;
        """;

    /// <summary>
    /// Removes every search_meta row of one catalog; catalog_id holds Guid.ToString() text.
    /// </summary>
    internal const string DeleteCatalogSearchMetaSql = """
        DELETE FROM search_meta
        WHERE catalog_id = @CatalogId;
        """;

    /// <summary>
    /// Web defaults make property names camelCase and matching case-insensitive when the metadata
    /// JSON is read into MetadataJsonField.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Exact formats are tried in this order before the general parser. The colon-separated date
    /// forms cover EXIF-style timestamps, with or without an offset.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "yyyy:MM:dd HH:mm:ss",
        "yyyy:MM:dd HH:mm:ssK",
        "yyyy:MM:dd HH:mm:sszzz",
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd",
        "dd.MM.yyyy HH:mm:ss",
        "dd.MM.yyyy"
    ];
    /// <summary>
    /// Canonical sortable form, with no offset, that every parsed date taken is written in.
    /// </summary>
    private const string SearchDateFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// Path of the search database; every write to it goes through the write coordinator under this
    /// path.
    /// </summary>
    private readonly string _searchDatabasePath;
    private readonly Microsoft.Extensions.Logging.ILogger<SearchIndexService> _logger;

    /// <summary>
    /// Only the search database path is checked for null; the logger is stored as given.
    /// </summary>
    public SearchIndexService(
        string searchDatabasePath,
        Microsoft.Extensions.Logging.ILogger<SearchIndexService> logger)
    {
        _searchDatabasePath = searchDatabasePath ?? throw new ArgumentNullException(nameof(searchDatabasePath));
        _logger = logger;
    }

    /// <summary>
    /// Single-file form; it runs the same chunked path as a one-element list.
    /// </summary>
    public Task UpsertFileAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        Guid fileId,
        CancellationToken ct = default)
        => UpsertFilesAsync(catalogId, catalogFolderPath, catalogDatabasePath, [fileId], ct);

    /// <summary>
    /// Upserts the given files of one catalog. Blank paths throw ArgumentException, and Guid.Empty
    /// and duplicate ids are dropped. If the list ends up empty nothing is opened. Each chunk is
    /// read from the catalog, turned into search rows, and written together with deletes for ids
    /// the catalog no longer has, so one chunk's changes commit or roll back together.
    /// </summary>
    public async Task UpsertFilesAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        IReadOnlyList<Guid> fileIds,
        CancellationToken ct = default)
    {
        var normalizedFolderPath = NormalizeRequiredPath(catalogFolderPath, nameof(catalogFolderPath));
        var normalizedDatabasePath = NormalizeRequiredPath(catalogDatabasePath, nameof(catalogDatabasePath));
        var normalizedFileIds = NormalizeFileIds(fileIds);
        if (normalizedFileIds.Count == 0)
        {
            return;
        }

        // Without a catalog database, none of the requested files can exist, so they are all
        // removed from the index. The string ids are parsed back into Guids because
        // DeleteFilesAsync normalizes them again.
        if (!File.Exists(normalizedDatabasePath))
        {
            await DeleteFilesAsync(normalizedFileIds.Select(Guid.Parse).ToArray(), ct);
            return;
        }

        // Schema setup comes before the read so that the columns named in the SELECT exist even in
        // older catalog databases.
        await EnsureCatalogSearchSourceSchemaAsync(normalizedDatabasePath, ct);

        foreach (var batch in normalizedFileIds.Chunk(MaxUpsertBatchSize))
        {
            ct.ThrowIfCancellationRequested();

            var sourceRows = await LoadCatalogRowsAsync(normalizedDatabasePath, batch, ct);
            var indexedRows = sourceRows
                .Select(row => BuildSearchRow(catalogId, normalizedFolderPath, row))
                .ToList();
            // Case-insensitive set, so an id stored in a different letter case in the catalog
            // still counts as loaded and is not deleted.
            var loadedIds = sourceRows
                .Select(row => row.FileId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Requested ids with no catalog row; PersistBatchAsync deletes their search_meta rows
            // in the same transaction as the upserts.
            var missingIds = batch
                .Where(fileId => !loadedIds.Contains(fileId))
                .ToArray();

            await PersistBatchAsync(indexedRows, missingIds, ct);
        }
    }

    public Task DeleteFileAsync(Guid fileId, CancellationToken ct = default)
        => DeleteFilesAsync([fileId], ct);

    /// <summary>
    /// Deletes search_meta rows in chunks of MaxUpsertBatchSize, each chunk in its own serialized
    /// transaction. A failure rolls back only the current chunk, and earlier chunks stay deleted.
    /// </summary>
    public async Task DeleteFilesAsync(IReadOnlyList<Guid> fileIds, CancellationToken ct = default)
    {
        var normalizedFileIds = NormalizeFileIds(fileIds);
        if (normalizedFileIds.Count == 0)
        {
            return;
        }

        foreach (var batch in normalizedFileIds.Chunk(MaxUpsertBatchSize))
        {
            ct.ThrowIfCancellationRequested();

            await SytaRio.Data.Connection.SqliteWriteCoordinator.RunSerializedAsync(
                _searchDatabasePath,
                async writeCt =>
                {
                    await using var connection = await SytaRio.Data.Connection.SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_searchDatabasePath, writeCt);
                    await using var transaction = await connection.BeginTransactionAsync(writeCt);
                    try
                    {
                        await connection.ExecuteAsync(DeleteSearchMetaSql, new { FileIds = batch }, transaction);
                        await transaction.CommitAsync(writeCt);
                    }
                    catch
                    {
                        await transaction.RollbackAsync(writeCt);
                        throw;
                    }
                },
                ct);
        }
    }

    /// <summary>
    /// Delegates to ClearCatalogAsync; it needs no catalog paths because rows are matched by
    /// catalog id alone.
    /// </summary>
    public async Task DeleteCatalogAsync(Guid catalogId, CancellationToken ct = default)
    {
        await ClearCatalogAsync(catalogId, ct);
    }

    /// <summary>
    /// Metadata changes are handled by re-reading and rewriting the whole search row of the file.
    /// </summary>
    public Task UpdateMetadataAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        Guid fileId,
        CancellationToken ct = default)
        => UpsertFileAsync(catalogId, catalogFolderPath, catalogDatabasePath, fileId, ct);

    /// <summary>
    /// Same full single-file upsert as UpdateMetadataAsync; the release status is picked up from
    /// the catalog's validation table on that read.
    /// </summary>
    public Task UpdateReleaseStatusAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        Guid fileId,
        CancellationToken ct = default)
        => UpsertFileAsync(catalogId, catalogFolderPath, catalogDatabasePath, fileId, ct);

    /// <summary>
    /// Runs the core rebuild with DefaultRebuildBatchSize and no progress reporting, and returns
    /// only the number of rows indexed.
    /// </summary>
    public async Task<int> RebuildCatalogAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        CancellationToken ct = default)
    {
        var summary = await RebuildCatalogCoreAsync(
            catalogId,
            catalogFolderPath,
            catalogDatabasePath,
            DefaultRebuildBatchSize,
            progress: null,
            ct);
        return summary.IndexedCount;
    }

    /// <summary>
    /// Rebuilds one catalog's index. Order matters: the schema is ensured and files are counted
    /// before the catalog's search_meta rows are deleted, so an exception or cancellation in those
    /// steps leaves the index untouched. Each page is then committed separately, so cancellation
    /// mid-rebuild leaves the committed pages indexed. Example with batchSize 500 and 1200 files:
    /// pages of 500, 500 and 200 are persisted, the fourth query returns nothing, and the result is
    /// (1200, 1200) after three batches.
    /// </summary>
    internal async Task<SearchIndexRebuildSummary> RebuildCatalogCoreAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        int batchSize,
        IProgress<SearchIndexRebuildProgress>? progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var normalizedFolderPath = NormalizeRequiredPath(catalogFolderPath, nameof(catalogFolderPath));
        var normalizedDatabasePath = NormalizeRequiredPath(catalogDatabasePath, nameof(catalogDatabasePath));
        // Zero or negative sizes are rejected because LIMIT would return no useful page.
        if (batchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(batchSize), "Batch size must be greater than zero.");
        }

        // A missing catalog database empties that catalog's index and reports a finished state
        // with zero counts.
        if (!File.Exists(normalizedDatabasePath))
        {
            await ClearCatalogAsync(catalogId, ct);
            progress?.Report(new SearchIndexRebuildProgress(catalogId, 0, 0, 0, batchSize, "ready"));
            return new SearchIndexRebuildSummary(0, 0);
        }

        await EnsureCatalogSearchSourceSchemaAsync(normalizedDatabasePath, ct);
        var totalFiles = await CountCatalogFilesAsync(normalizedDatabasePath, ct);
        ct.ThrowIfCancellationRequested();

        await ClearCatalogAsync(catalogId, ct);
        // The total is the count taken before the loop. indexedCount later counts rows actually
        // read, so the two can differ if the catalog changes during the rebuild.
        progress?.Report(new SearchIndexRebuildProgress(catalogId, 0, totalFiles, 0, batchSize, "building"));

        // With an empty catalog the index has already been cleared, so the rebuild returns with
        // zero counts and no further progress report.
        if (totalFiles == 0)
        {
            return new SearchIndexRebuildSummary(0, 0);
        }

        var indexedCount = 0;
        var batchNumber = 0;
        // Keyset cursor; starting at 0 means the first page takes rows whose rowid is above 0.
        long afterRowId = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var sourceRows = await LoadCatalogBatchAsync(normalizedDatabasePath, afterRowId, batchSize, ct);
            // An empty page ends the loop; the loop does not stop on reaching totalFiles.
            if (sourceRows.Count == 0)
            {
                break;
            }

            var indexedRows = new List<SearchIndexRow>(sourceRows.Count);
            foreach (var row in sourceRows)
            {
                ct.ThrowIfCancellationRequested();
                indexedRows.Add(BuildSearchRow(catalogId, normalizedFolderPath, row));
            }

            ct.ThrowIfCancellationRequested();
            // Rebuild pages pass no missing ids, because the catalog rows were already cleared
            // above.
            await PersistBatchAsync(indexedRows, [], ct);
            batchNumber++;
            indexedCount += indexedRows.Count;
            // Advances the cursor to the largest rowid of this page, which the ORDER BY puts last.
            afterRowId = sourceRows[^1].CatalogRowId;
            progress?.Report(new SearchIndexRebuildProgress(
                catalogId,
                indexedCount,
                totalFiles,
                batchNumber,
                batchSize,
                "indexing"));
        }

        return new SearchIndexRebuildSummary(indexedCount, totalFiles);
    }

    /// <summary>
    /// Opens a separate read-only connection for each call, outside the write coordinator, and
    /// returns the rows ordered by relative path.
    /// </summary>
    private async Task<IReadOnlyList<CatalogSearchSourceRow>> LoadCatalogRowsAsync(
        string catalogDatabasePath,
        IReadOnlyList<string> fileIds,
        CancellationToken ct)
    {
        var connectionStringBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = catalogDatabasePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
        };

        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionStringBuilder.ToString());
        await connection.OpenAsync(ct);

        const string sql = LoadCatalogSearchSourceSql;

        var rows = await connection.QueryAsync<CatalogSearchSourceRow>(
            new CommandDefinition(sql, new { FileIds = fileIds.ToArray() }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Brings a catalog database up to the shape the source queries need. It runs under the write
    /// coordinator for the catalog path, because it may create tables and add columns.
    /// </summary>
    private async Task EnsureCatalogSearchSourceSchemaAsync(string catalogDatabasePath, CancellationToken ct)
    {
        await SytaRio.Data.Connection.SqliteWriteCoordinator.RunSerializedAsync(
            catalogDatabasePath,
            async writeCt =>
            {
                await using var connection = await SytaRio.Data.Connection.SqliteWriteCoordinator.OpenConfiguredConnectionAsync(catalogDatabasePath, writeCt);

                await using var schemaCmd = connection.CreateCommand();
                schemaCmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS files (
                        file_id TEXT PRIMARY KEY,
                        relative_path TEXT NOT NULL UNIQUE,
                        size INTEGER NOT NULL,
                        modified TEXT NOT NULL,
                        indexed_at TEXT,
                        source_fingerprint TEXT,
                        thumbnail_guid TEXT,
                        thumbnail_hash TEXT,
                        thumbnail_modified TEXT,
                        exif_json TEXT,
                        iptc_json TEXT,
                        app_metadata_json TEXT,
                        ai_metadata TEXT,
                        metadata_hash TEXT,
                        custom_order INTEGER,
                        content_sha256 TEXT,
                        pixel_sha256 TEXT,
                        hashed_at_utc TEXT
                    );
                    CREATE INDEX IF NOT EXISTS idx_files_relative_path ON files(relative_path);
                    CREATE TABLE IF NOT EXISTS visual_fingerprints (
                        fingerprint_id TEXT PRIMARY KEY,
                        file_id TEXT NOT NULL,
                        fingerprint_type TEXT NOT NULL,
                        fingerprint_profile TEXT NOT NULL,
                        timestamp_ms INTEGER,
                        dhash64 BLOB,
                        phash64 BLOB,
                        source_width INTEGER,
                        source_height INTEGER,
                        created_at_utc TEXT NOT NULL,
                        FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_id ON visual_fingerprints(file_id);
                    CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_type_timestamp ON visual_fingerprints(fingerprint_type, timestamp_ms);
                    CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_type_timestamp ON visual_fingerprints(file_id, fingerprint_type, timestamp_ms);
                    CREATE TABLE IF NOT EXISTS visual_analysis (
                        analysis_id TEXT PRIMARY KEY,
                        file_id TEXT NOT NULL UNIQUE,
                        analysis_version TEXT NOT NULL,
                        analysis_json TEXT NOT NULL,
                        created_utc TEXT NOT NULL,
                        FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS idx_visual_analysis_file_id ON visual_analysis(file_id);
                    CREATE INDEX IF NOT EXISTS idx_visual_analysis_created_utc ON visual_analysis(created_utc);
                    CREATE TABLE IF NOT EXISTS image_release_validation (
                        validation_id TEXT PRIMARY KEY,
                        file_id TEXT NOT NULL UNIQUE,
                        status_code TEXT NOT NULL,
                        status_text TEXT NOT NULL,
                        summary_text TEXT NOT NULL,
                        info_text TEXT NOT NULL,
                        validation_profile_code TEXT NOT NULL DEFAULT 'generic_commercial',
                        validation_profile_name TEXT NOT NULL DEFAULT 'Generic Commercial Stock',
                        commercial_readiness_code TEXT NOT NULL DEFAULT 'not_ready',
                        commercial_readiness_text TEXT NOT NULL DEFAULT 'Not ready',
                        reasons_json TEXT NOT NULL DEFAULT '[]',
                        computed_utc TEXT NOT NULL,
                        updated_utc TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS idx_image_release_validation_file_id ON image_release_validation(file_id);
                    CREATE INDEX IF NOT EXISTS idx_image_release_validation_status ON image_release_validation(status_code);
                    """;
                // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so the column
                // checks below add columns that older tables lack.
                await schemaCmd.ExecuteNonQueryAsync(writeCt);

                await EnsureColumnExistsAsync(connection, "files", "exif_json", "TEXT", writeCt);
                await EnsureColumnExistsAsync(connection, "files", "iptc_json", "TEXT", writeCt);
                await EnsureColumnExistsAsync(connection, "files", "app_metadata_json", "TEXT", writeCt);
                await EnsureColumnExistsAsync(connection, "files", "thumbnail_guid", "TEXT", writeCt);
                await EnsureColumnExistsAsync(connection, "files", "thumbnail_hash", "TEXT", writeCt);
                await EnsureColumnExistsAsync(connection, "files", "thumbnail_modified", "TEXT", writeCt);
                // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given,
                // which is why these column types carry DEFAULT clauses.
                await EnsureColumnExistsAsync(connection, "image_release_validation", "validation_profile_code", "TEXT NOT NULL DEFAULT 'generic_commercial'", writeCt);
                await EnsureColumnExistsAsync(connection, "image_release_validation", "validation_profile_name", "TEXT NOT NULL DEFAULT 'Generic Commercial Stock'", writeCt);
                await EnsureColumnExistsAsync(connection, "image_release_validation", "commercial_readiness_code", "TEXT NOT NULL DEFAULT 'not_ready'", writeCt);
                await EnsureColumnExistsAsync(connection, "image_release_validation", "commercial_readiness_text", "TEXT NOT NULL DEFAULT 'Not ready'", writeCt);
            },
            ct);
    }

    private static async Task EnsureColumnExistsAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        string tableName,
        string columnName,
        string columnType,
        CancellationToken ct)
    {
        await using var pragmaCmd = connection.CreateCommand();
        pragmaCmd.CommandText = $"PRAGMA table_info({tableName});";
        var exists = false;
        await using (var reader = await pragmaCmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (!exists)
        {
            await using var alterCmd = connection.CreateCommand();
            alterCmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType};";
            await alterCmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Read-only count on its own connection; it is called once per rebuild, before the catalog's
    /// index rows are cleared.
    /// </summary>
    private async Task<int> CountCatalogFilesAsync(string catalogDatabasePath, CancellationToken ct)
    {
        var connectionStringBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = catalogDatabasePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
        };

        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionStringBuilder.ToString());
        await connection.OpenAsync(ct);

        return await connection.ExecuteScalarAsync<int>(
            new CommandDefinition(CountCatalogFilesSql, cancellationToken: ct));
    }

    /// <summary>
    /// Read-only fetch of one keyset page; the caller supplies the cursor and the page size.
    /// </summary>
    private async Task<IReadOnlyList<CatalogSearchSourceRow>> LoadCatalogBatchAsync(
        string catalogDatabasePath,
        long afterRowId,
        int batchSize,
        CancellationToken ct)
    {
        var connectionStringBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = catalogDatabasePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
        };

        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionStringBuilder.ToString());
        await connection.OpenAsync(ct);

        const string sql = LoadCatalogSearchSourceBatchSql;

        var rows = await connection.QueryAsync<CatalogSearchSourceRow>(
            new CommandDefinition(sql, new { AfterRowId = afterRowId, BatchSize = batchSize }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Writes one batch in a single serialized transaction on the search database. First it upserts
    /// search_meta, then it reads the resulting rowids and replaces the search_fts rows at those
    /// rowids, then it deletes missing ids. Any failure rolls back the whole batch and rethrows.
    /// The debug log runs only after a commit, or when the coordinator call returns normally.
    /// </summary>
    private async Task PersistBatchAsync(
        IReadOnlyList<SearchIndexRow> rows,
        IReadOnlyList<string> missingIds,
        CancellationToken ct)
    {
        // An empty batch opens no connection and logs nothing.
        if (rows.Count == 0 && missingIds.Count == 0)
        {
            return;
        }

        await SytaRio.Data.Connection.SqliteWriteCoordinator.RunSerializedAsync(
            _searchDatabasePath,
            async writeCt =>
            {
                await using var connection = await SytaRio.Data.Connection.SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_searchDatabasePath, writeCt);
                await using var transaction = await connection.BeginTransactionAsync(writeCt);
                try
                {
                    if (rows.Count > 0)
                    {
                        // Dapper runs the statement once for each element of the list, all inside
                        // the same transaction.
                        await connection.ExecuteAsync(UpsertSearchMetaSql, rows, transaction);

                        var rowIds = await connection.QueryAsync<SearchMetaRowId>(
                            LoadSearchMetaRowIdsSql,
                            new { FileIds = rows.Select(row => row.FileId).ToArray() },
                            transaction);

                        // file_id is the upsert's conflict key, so each id appears at most once
                        // here and ToDictionary gets no duplicate keys.
                        var rowIdsByFileId = rowIds.ToDictionary(
                            row => row.FileId,
                            StringComparer.OrdinalIgnoreCase);

                        // Only rows whose rowid was found are written to search_fts.
                        var ftsRows = rows
                            .Where(row => rowIdsByFileId.ContainsKey(row.FileId))
                            .Select(row => new SearchFtsRow(
                                rowIdsByFileId[row.FileId].RowId,
                                row.FileId,
                                row.Filename,
                                row.Keywords,
                                row.Description))
                            .ToList();

                        if (ftsRows.Count > 0)
                        {
                            await connection.ExecuteAsync(DeleteSearchFtsByRowIdSql, ftsRows.Select(row => new { row.RowId }), transaction);
                            await connection.ExecuteAsync(InsertSearchFtsSql, ftsRows, transaction);
                        }
                    }

                    if (missingIds.Count > 0)
                    {
                        await connection.ExecuteAsync(DeleteSearchMetaSql, new { FileIds = missingIds.ToArray() }, transaction);
                    }

                    await transaction.CommitAsync(writeCt);
                }
                catch
                {
                    await transaction.RollbackAsync(writeCt);
                    throw;
                }
            },
            ct);

        _logger.LogDebug(
            "Search index batch persisted. Upserts={UpsertCount}, Deletes={DeleteCount}",
            rows.Count,
            missingIds.Count);
    }

    /// <summary>
    /// Deletes one catalog's search_meta rows with a single statement under the write coordinator,
    /// without an explicit transaction.
    /// </summary>
    private async Task ClearCatalogAsync(Guid catalogId, CancellationToken ct)
    {
        await SytaRio.Data.Connection.SqliteWriteCoordinator.RunSerializedAsync(
            _searchDatabasePath,
            async writeCt =>
            {
                await using var connection = await SytaRio.Data.Connection.SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_searchDatabasePath, writeCt);
                const string deleteSql = DeleteCatalogSearchMetaSql;
                await connection.ExecuteAsync(deleteSql, new { CatalogId = catalogId.ToString() });
            },
            ct);
    }

    /// <summary>
    /// Maps one catalog row to a search row. Backslashes are turned into slashes before taking the
    /// file name, so the name is found on any OS. For example, "trip\\IMG_1.JPG" gives filename
    /// "IMG_1.JPG" and file type "jpg". The full path joins the catalog folder with the relative
    /// path in OS separators, and Path.GetFullPath resolves any "." or ".." parts.
    /// </summary>
    private static SearchIndexRow BuildSearchRow(Guid catalogId, string catalogFolderPath, CatalogSearchSourceRow row)
    {
        var exifFields = DeserializeFields(row.ExifJson);
        var iptcFields = DeserializeFields(row.IptcJson);
        var filename = Path.GetFileName(row.RelativePath.Replace('\\', '/'));
        var relativeOsPath = row.RelativePath.Replace('/', Path.DirectorySeparatorChar);
        var path = Path.GetFullPath(Path.Combine(catalogFolderPath, relativeOsPath));

        return new SearchIndexRow(
            row.FileId,
            catalogId.ToString(),
            path,
            row.RelativePath,
            filename,
            ExtractDateTaken(exifFields, iptcFields),
            NormalizeFileType(filename),
            NormalizeReleaseStatus(row.ReleaseStatus),
            FirstNonEmpty(GetValue(exifFields, "Model")),
            FirstNonEmpty(GetValue(exifFields, "LensModel")),
            ExtractIso(exifFields),
            row.ThumbnailGuid,
            row.ThumbnailHash,
            row.ThumbnailModified,
            ExtractKeywords(exifFields, iptcFields),
            ExtractDescription(exifFields, iptcFields));
    }

    /// <summary>
    /// Turns a JSON array of tag entries into a tag-key-to-value map with case-sensitive keys.
    /// Entries with a blank key or value are dropped, and values are trimmed. If a key repeats, the
    /// last entry wins. Blank input, a JSON null, or JSON that fails to deserialize gives an empty
    /// map instead of an exception.
    /// </summary>
    private static Dictionary<string, string> DeserializeFields(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            var items = JsonSerializer.Deserialize<List<MetadataJsonField>>(json, JsonOptions);
            return items?
                .Where(field => !string.IsNullOrWhiteSpace(field.TagKey) && !string.IsNullOrWhiteSpace(field.Value))
                .GroupBy(field => field.TagKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().Value.Trim(), StringComparer.Ordinal)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Takes the first non-blank source in priority order: EXIF DateTimeOriginal,
    /// DateTimeDigitized, DateTime, then IPTC CreatedDateTime. The value is written in
    /// SearchDateFormat. A value that parses in neither step gives null, and the later sources are
    /// not tried.
    /// </summary>
    internal static string? ExtractDateTaken(
        IReadOnlyDictionary<string, string> exifFields,
        IReadOnlyDictionary<string, string> iptcFields)
    {
        var raw = FirstNonEmpty(
            GetValue(exifFields, "DateTimeOriginal"),
            GetValue(exifFields, "DateTimeDigitized"),
            GetValue(exifFields, "DateTime"),
            GetValue(iptcFields, "CreatedDateTime"));

        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return TryParseTakenAt(raw, out var parsed)
            ? parsed.ToString(SearchDateFormat, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Exact formats are tried before the general invariant parser, so EXIF's colon-separated dates
    /// are not left to culture rules. DateTimeOffset.DateTime keeps the clock time as written and
    /// drops any offset, so the same moment written with different offsets is stored as different
    /// local times.
    /// </summary>
    internal static bool TryParseTakenAt(string raw, out DateTime takenAt)
    {
        var normalized = raw.Trim();
        if (DateTimeOffset.TryParseExact(normalized, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
        {
            takenAt = exact.DateTime;
            return true;
        }

        if (DateTimeOffset.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            takenAt = parsed.DateTime;
            return true;
        }

        takenAt = default;
        return false;
    }

    /// <summary>
    /// Keywords are collected from IPTC Keywords, EXIF XPKeywords, then IPTC SubjectReference,
    /// SupplementalCategories and Category. Whole values are de-duplicated; a value is not split
    /// into single keywords.
    /// </summary>
    private static string? ExtractKeywords(
        IReadOnlyDictionary<string, string> exifFields,
        IReadOnlyDictionary<string, string> iptcFields)
        => CombineDistinctValues(
            GetValue(iptcFields, "Keywords"),
            GetValue(exifFields, "XPKeywords"),
            GetValue(iptcFields, "SubjectReference"),
            GetValue(iptcFields, "SupplementalCategories"),
            GetValue(iptcFields, "Category"));

    /// <summary>
    /// The description is built from IPTC Caption, EXIF ImageDescription and UserComment, then IPTC
    /// SpecialInstructions and Name, using the same de-duplication as keywords.
    /// </summary>
    private static string? ExtractDescription(
        IReadOnlyDictionary<string, string> exifFields,
        IReadOnlyDictionary<string, string> iptcFields)
        => CombineDistinctValues(
            GetValue(iptcFields, "Caption"),
            GetValue(exifFields, "ImageDescription"),
            GetValue(exifFields, "UserComment"),
            GetValue(iptcFields, "SpecialInstructions"),
            GetValue(iptcFields, "Name"));

    /// <summary>
    /// Trims the non-blank values, removes case-insensitive duplicates while keeping the first
    /// spelling, and joins them with Environment.NewLine. For example, "Beach" and then "beach"
    /// give "Beach". With nothing left it returns an empty string, not null, so search_fts gets ""
    /// instead of NULL.
    /// </summary>
    private static string? CombineDistinctValues(params string?[] values)
    {
        var parts = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return parts.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, parts);
    }

    private static string? GetValue(IReadOnlyDictionary<string, string> fields, string key)
        => fields.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Returns the first non-blank value, trimmed, or null when every value is null or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    /// <summary>
    /// The extension is lower-cased and has no leading dot, for example ".NEF" becomes "nef". A
    /// name without an extension gives "unknown".
    /// </summary>
    private static string? NormalizeFileType(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        return string.IsNullOrWhiteSpace(extension)
            ? "unknown"
            : extension.TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// The SQL COALESCE already covers files with no validation row; this also maps a blank status
    /// code to "no_links".
    /// </summary>
    private static string NormalizeReleaseStatus(string? releaseStatus)
        => string.IsNullOrWhiteSpace(releaseStatus)
            ? "no_links"
            : releaseStatus.Trim();

    /// <summary>
    /// Tries the EXIF ISO tags in order. A plain integer is used as is; otherwise only the digits
    /// are kept, so "ISO 400" gives 400. A value with no digits, or one whose digits overflow int,
    /// gives null.
    /// </summary>
    private static int? ExtractIso(IReadOnlyDictionary<string, string> exifFields)
    {
        var raw = FirstNonEmpty(
            GetValue(exifFields, "PhotographicSensitivity"),
            GetValue(exifFields, "ISOSpeedRatings"),
            GetValue(exifFields, "ISO"));

        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var normalized = raw.Trim();
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        var digits = new string(normalized.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Null, empty or whitespace values throw ArgumentException. Relative paths are resolved
    /// against the process's current directory.
    /// </summary>
    private static string NormalizeRequiredPath(string? value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A value is required.", paramName);
        }

        return Path.GetFullPath(value);
    }

    /// <summary>
    /// Drops Guid.Empty and duplicate ids and turns the rest into Guid.ToString() text, the form
    /// compared with file_id values in both databases.
    /// </summary>
    private static IReadOnlyList<string> NormalizeFileIds(IReadOnlyList<Guid> fileIds)
        => fileIds
            .Where(fileId => fileId != Guid.Empty)
            .Select(fileId => fileId.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Target of both catalog queries; Dapper maps the SQL column aliases onto these properties by
    /// name.
    /// </summary>
    private sealed class CatalogSearchSourceRow
    {
        public long CatalogRowId { get; init; }
        public required string FileId { get; init; }
        public required string RelativePath { get; init; }
        public string? ThumbnailGuid { get; init; }
        public string? ThumbnailHash { get; init; }
        public string? ThumbnailModified { get; init; }
        public string? ExifJson { get; init; }
        public string? IptcJson { get; init; }
        public string? AppMetadataJson { get; init; }
        public required string ReleaseStatus { get; init; }
    }

    /// <summary>
    /// One search_meta row, plus Keywords and Description, which reach search_fts only through
    /// SearchFtsRow.
    /// </summary>
    private sealed record SearchIndexRow(
        string FileId,
        string CatalogId,
        string Path,
        string RelativePath,
        string Filename,
        string? DateTaken,
        string? FileType,
        string ReleaseStatus,
        string? CameraModel,
        string? LensModel,
        int? Iso,
        string? ThumbnailGuid,
        string? ThumbnailHash,
        string? ThumbnailModified,
        string? Keywords,
        string? Description);

    /// <summary>
    /// Pairs a search_meta rowid with its file id for the rowid lookup after upserting.
    /// </summary>
    private sealed class SearchMetaRowId
    {
        public long RowId { get; init; }
        public required string FileId { get; init; }
    }

    /// <summary>
    /// Parameters for InsertSearchFtsSql; RowId is the rowid of the file's search_meta row.
    /// </summary>
    private sealed record SearchFtsRow(
        long RowId,
        string FileId,
        string Filename,
        string? Keywords,
        string? Description);

    /// <summary>
    /// Shape of one entry in the metadata JSON arrays. Only TagKey and Value are read when building
    /// search rows.
    /// </summary>
    private sealed record MetadataJsonField(
        string TagKey,
        string DisplayName,
        string Value,
        string ValueTypeName);
}

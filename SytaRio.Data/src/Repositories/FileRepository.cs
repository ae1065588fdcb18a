/*
 * Reads and writes image file records in a SQLite Files table through Dapper, converting between
 * FileEntry and a flat row of text and numbers. Reads open a connection from the factory and map
 * each row through FileDto and MapToFile. Writes first resolve the catalog's database path, then
 * run their SQL inside SqliteWriteCoordinator.RunSerializedAsync on a connection from
 * OpenConfiguredConnectionAsync. Guids are stored as text, the file type as its integer enum
 * value, and timestamps as round-trip "O" strings that MapToFile parses back with their
 * DateTimeKind.
 */
using Dapper;
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System.Data;
using System.Globalization;

namespace SytaRio.Data.Repositories;

public sealed class FileRepository : IFileRepository
{
    /// <summary>
    /// Supplies connections for reads and, for writes, the database path belonging to a catalog id.
    /// </summary>
    private readonly IDbConnectionFactory _factory;

    public FileRepository(IDbConnectionFactory factory) => _factory = factory;

    public async Task<FileEntry?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        // QuerySingleOrDefaultAsync yields null when no row matches and throws if several do. The
        // id is compared as Guid.ToString() text, the same form MapToParams writes.
        var dto = await conn.QuerySingleOrDefaultAsync<FileDto>(
            "SELECT * FROM Files WHERE Id = @Id", new { Id = id.ToString() });
        return dto == null ? null : MapToFile(dto);
    }

    public async Task<FileEntry?> GetByPathAsync(Guid catalogId, string relativePath, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        // Matches only a file whose stored RelativePath equals the argument exactly within that
        // catalog, and returns null otherwise.
        var dto = await conn.QuerySingleOrDefaultAsync<FileDto>(
            "SELECT * FROM Files WHERE CatalogId = @CatalogId AND RelativePath = @RelativePath",
            new { CatalogId = catalogId.ToString(), RelativePath = relativePath });
        return dto == null ? null : MapToFile(dto);
    }

    public async Task<IReadOnlyList<FileEntry>> GetByFolderAsync(Guid catalogId, string relativePath, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        // The pattern is a prefix match at any depth. "a/b" and "a/b/" both become "a/b/%", which
        // matches "a/b/x.jpg" and also "a/b/c/y.jpg". An empty or null path becomes "%", which
        // returns every file in the catalog.
        var dtos = await conn.QueryAsync<FileDto>(
            @"SELECT * FROM Files 
              WHERE CatalogId = @CatalogId AND RelativePath LIKE @Pattern
              ORDER BY FileName",
            new { CatalogId = catalogId.ToString(), Pattern = string.IsNullOrEmpty(relativePath) || relativePath.EndsWith('/') ? relativePath + "%" : relativePath + "/%" });
        return dtos.Select(MapToFile).ToList();
    }

    public async Task<IReadOnlyList<FileEntry>> GetAllAsync(Guid catalogId, int offset = 0, int limit = 1000, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        // Pages in FileName order. For example, offset 2000 with limit 1000 returns rows 2001 to
        // 3000.
        var dtos = await conn.QueryAsync<FileDto>(
            @"SELECT * FROM Files 
              WHERE CatalogId = @CatalogId
              ORDER BY FileName
              LIMIT @Limit OFFSET @Offset",
            new { CatalogId = catalogId.ToString(), Limit = limit, Offset = offset });
        return dtos.Select(MapToFile).ToList();
    }

    public async Task<IReadOnlyList<FileEntry>> QueryAsync(FileQuery query, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        // The SQL is extended step by step while every value goes through DynamicParameters, so
        // only fixed text is ever concatenated into the statement.
        var sql = "SELECT * FROM Files WHERE CatalogId = @CatalogId";
        var p = new DynamicParameters();
        p.Add("CatalogId", query.CatalogId?.ToString());

        if (!string.IsNullOrEmpty(query.FolderPath))
        {
            if (query.IncludeSubfolders)
            {
                sql += " AND RelativePath LIKE @Pattern";
                // This is a prefix match. A FolderPath of "x" or "x/" becomes "x/%", which matches
                // every path under it at any depth.
                p.Add("Pattern", query.FolderPath.EndsWith('/') ? query.FolderPath + "%" : query.FolderPath + "/%");
            }
            else
            {
                // Without subfolders only files directly inside FolderPath match.
                sql += " AND substr(RelativePath, 1, length(@FolderPath)) = @FolderPath AND instr(substr(RelativePath, length(@FolderPath) + 1), '/') = 0";
                // FolderPath is normalized to end in "/". With "a" the value is "a/". For
                // "a/x.jpg" the prefix matches and the rest, "x.jpg", has no slash, so the row is
                // kept. For "a/b/y.jpg" the rest is "b/y.jpg", which contains a slash, so the row
                // is dropped.
                p.Add("FolderPath", query.FolderPath.EndsWith('/') ? query.FolderPath : query.FolderPath + "/");
            }
        }

        // The column name comes from GetSortColumn's fixed list, never from caller text, and the
        // direction is one of two literals.
        sql += query.SortDescending ? " ORDER BY " + GetSortColumn(query.SortBy) + " DESC" : " ORDER BY " + GetSortColumn(query.SortBy) + " ASC";
        // Paging is applied after filtering and sorting, so Offset counts rows of the filtered,
        // ordered result.
        sql += " LIMIT @Limit OFFSET @Offset";
        p.Add("Limit", query.Limit);
        p.Add("Offset", query.Offset);

        var dtos = await conn.QueryAsync<FileDto>(sql, p);
        return dtos.Select(MapToFile).ToList();
    }

    public async Task<int> GetCountAsync(Guid catalogId, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        // Returns 0 for a catalog that has no rows.
        return await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM Files WHERE CatalogId = @CatalogId",
            new { CatalogId = catalogId.ToString() });
    }

    public async Task<FileEntry> InsertAsync(FileEntry file, CancellationToken ct = default)
    {
        // The database path is resolved from the file's own CatalogId before entering the
        // coordinator. The file object is returned unchanged.
        var dbPath = await _factory.GetDatabasePathAsync(file.CatalogId);
        await Connection.SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);
            // A plain INSERT, unlike the batch method's INSERT OR REPLACE. A row that violates a
            // uniqueness constraint makes the call throw instead of replacing the existing row.
            await conn.ExecuteAsync(
                @"INSERT INTO Files (Id, CatalogId, FileName, RelativePath, FullPath, FileSizeBytes,
    CreatedAt, ModifiedAt, FileType, Width, Height, Crc32, DateTaken, IndexedAt, ThumbnailPath, ParentFolderId)
VALUES (@Id, @CatalogId, @FileName, @RelativePath, @FullPath, @FileSizeBytes,
    @CreatedAt, @ModifiedAt, @FileType, @Width, @Height, @Crc32, @DateTaken, @IndexedAt, @ThumbnailPath, @ParentFolderId)",
                MapToParams(file));
        }, ct);
        return file;
    }

    public async Task InsertBatchAsync(IEnumerable<FileEntry> files, CancellationToken ct = default)
    {
        // Materializing the sequence enumerates it only once, and an empty batch returns before
        // any database path is resolved.
        var batch = files.ToList();
        if (batch.Count == 0) return;

        // Every file in the batch is written to the database of the first file's catalog.
        var dbPath = await _factory.GetDatabasePathAsync(batch[0].CatalogId);
        await Connection.SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);
            // One transaction around all inserts makes the batch all-or-nothing. If an exception
            // escapes before CommitAsync, disposing the transaction rolls it back.
            await using var tx = await conn.BeginTransactionAsync(writeCt);
            foreach (var file in batch)
            {
                // INSERT OR REPLACE deletes any existing row that conflicts on a uniqueness
                // constraint and inserts the new one, so re-indexing the same file overwrites it.
                await conn.ExecuteAsync(
                    @"INSERT OR REPLACE INTO Files (Id, CatalogId, FileName, RelativePath, FullPath, FileSizeBytes,
    CreatedAt, ModifiedAt, FileType, Width, Height, Crc32, DateTaken, IndexedAt, ThumbnailPath, ParentFolderId)
VALUES (@Id, @CatalogId, @FileName, @RelativePath, @FullPath, @FileSizeBytes,
    @CreatedAt, @ModifiedAt, @FileType, @Width, @Height, @Crc32, @DateTaken, @IndexedAt, @ThumbnailPath, @ParentFolderId)",
                    MapToParams(file),
                    transaction: tx);
            }

            await tx.CommitAsync(writeCt);
        }, ct);
    }

    public async Task UpdateAsync(FileEntry file, CancellationToken ct = default)
    {
        var dbPath = await _factory.GetDatabasePathAsync(file.CatalogId);
        await Connection.SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);
            // Only size, dates, dimensions, checksum, thumbnail and index time are rewritten.
            // Name, paths, type, catalog and parent folder keep their stored values. The unused
            // entries that MapToParams supplies are ignored, and an unknown Id changes no rows
            // without raising an error.
            await conn.ExecuteAsync(
                @"UPDATE Files SET 
    FileSizeBytes = @FileSizeBytes, ModifiedAt = @ModifiedAt,
    Width = @Width, Height = @Height, Crc32 = @Crc32, DateTaken = @DateTaken,
    ThumbnailPath = @ThumbnailPath, IndexedAt = @IndexedAt
WHERE Id = @Id",
                MapToParams(file));
        }, ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var dbPath = await _factory.GetDatabasePathAsync(Guid.Empty);
        await Connection.SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);
            // Deleting an id that is not present affects no rows and does not throw.
            await conn.ExecuteAsync("DELETE FROM Files WHERE Id = @Id", new { Id = id.ToString() });
        }, ct);
    }

    public async Task DeleteByCatalogAsync(Guid catalogId, CancellationToken ct = default)
    {
        var dbPath = await _factory.GetDatabasePathAsync(catalogId);
        await Connection.SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);
            // Removes every file row of the catalog in one statement.
            await conn.ExecuteAsync("DELETE FROM Files WHERE CatalogId = @CatalogId", new { CatalogId = catalogId.ToString() });
        }, ct);
    }

    public async Task DeleteByFolderAsync(Guid catalogId, string relativePath, CancellationToken ct = default)
    {
        var dbPath = await _factory.GetDatabasePathAsync(catalogId);
        await Connection.SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);
            // The prefix gets a trailing slash, so "a" becomes "a/" and deletes "A/x.jpg" and
            // "a/b/y.jpg" (NOCASE ignores ASCII case) but not "ab/z.jpg". A null or empty path
            // becomes "", whose zero-length substring always equals "", so every file in the
            // catalog is deleted.
            await conn.ExecuteAsync(
                "DELETE FROM Files WHERE CatalogId = @CatalogId AND substr(RelativePath, 1, length(@Prefix)) = @Prefix COLLATE NOCASE",
                new { CatalogId = catalogId.ToString(), Prefix = string.IsNullOrEmpty(relativePath) || relativePath.EndsWith('/') ? relativePath ?? "" : relativePath + "/" });
        }, ct);
    }

    /// <summary>
    /// Connections used by every write method come only from here.
    /// </summary>
    private static Task<Microsoft.Data.Sqlite.SqliteConnection> OpenConnectionAsync(string dbPath, CancellationToken ct)
        => Connection.SqliteWriteCoordinator.OpenConfiguredConnectionAsync(dbPath, ct);

    public async Task<IReadOnlyList<string>> GetOrphanedPathsAsync(Guid catalogId, IReadOnlyCollection<string> existingPaths, CancellationToken ct = default)
    {
        // Find all file paths in database for this catalog that are NOT in existingPaths
        // Fetch all DB paths and set-difference in memory
        var dbPathsQuery = "SELECT RelativePath FROM Files WHERE CatalogId = @CatalogId";

        // With an empty set there is nothing to subtract, so the query result is returned as is.
        if (existingPaths.Count == 0)
        {
            using var conn = _factory.CreateConnection();
            // If no files on disk, everything in DB is orphaned
            return (await conn.QueryAsync<string>(dbPathsQuery, new { CatalogId = catalogId.ToString() })).ToList();
        }

        using var db = _factory.CreateConnection();
        var dbPaths = await db.QueryAsync<string>(dbPathsQuery, new { CatalogId = catalogId.ToString() });
        // The set difference ignores case in ordinal comparison. For example, a stored "A/x.JPG"
        // is not orphaned when "a/x.jpg" exists on disk.
        var existingSet = new HashSet<string>(existingPaths, StringComparer.OrdinalIgnoreCase);

        return dbPaths.Where(p => !existingSet.Contains(p)).ToList();
    }

    /// <summary>
    /// Guid.Parse and DateTime.Parse throw on malformed stored text. Null or empty DateTaken and
    /// ParentFolderId become null. RoundtripKind restores the UTC, local or unspecified kind
    /// recorded by the "O" format.
    /// </summary>
    private static FileEntry MapToFile(FileDto dto) => new()
    {
        Id = Guid.Parse(dto.Id),
        CatalogId = Guid.Parse(dto.CatalogId),
        FileName = dto.FileName,
        RelativePath = dto.RelativePath,
        FullPath = dto.FullPath,
        FileSizeBytes = dto.FileSizeBytes,
        CreatedAt = DateTime.Parse(dto.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        ModifiedAt = DateTime.Parse(dto.ModifiedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        FileType = (ImageFileType)dto.FileType,
        Width = dto.Width,
        Height = dto.Height,
        Crc32 = dto.Crc32,
        DateTaken = !string.IsNullOrEmpty(dto.DateTaken) ? DateTime.Parse(dto.DateTaken, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : null,
        IndexedAt = DateTime.Parse(dto.IndexedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        ThumbnailPath = dto.ThumbnailPath,
        ParentFolderId = !string.IsNullOrEmpty(dto.ParentFolderId) ? Guid.Parse(dto.ParentFolderId) : null
    };

    /// <summary>
    /// Parameter names match the @-placeholders in the INSERT and UPDATE statements. Nullable
    /// values become null parameters, and the dates use "O" so MapToFile can parse them back
    /// exactly.
    /// </summary>
    private static DynamicParameters MapToParams(FileEntry file) => new(new Dictionary<string, object?>
    {
        ["Id"] = file.Id.ToString(),
        ["CatalogId"] = file.CatalogId.ToString(),
        ["FileName"] = file.FileName,
        ["RelativePath"] = file.RelativePath,
        ["FullPath"] = file.FullPath,
        ["FileSizeBytes"] = file.FileSizeBytes,
        ["CreatedAt"] = file.CreatedAt.ToString("O"),
        ["ModifiedAt"] = file.ModifiedAt.ToString("O"),
        ["FileType"] = (int)file.FileType,
        ["Width"] = file.Width,
        ["Height"] = file.Height,
        ["Crc32"] = file.Crc32,
        ["DateTaken"] = file.DateTaken?.ToString("O"),
        ["IndexedAt"] = file.IndexedAt.ToString("O"),
        ["ThumbnailPath"] = file.ThumbnailPath,
        ["ParentFolderId"] = file.ParentFolderId?.ToString()
    });

    /// <summary>
    /// Any enum value not listed here falls back to sorting by FileName.
    /// </summary>
    private static string GetSortColumn(FileQuerySortBy sortBy) => sortBy switch
    {
        FileQuerySortBy.FileName => "FileName",
        FileQuerySortBy.RelativePath => "RelativePath",
        FileQuerySortBy.FileSize => "FileSizeBytes",
        FileQuerySortBy.CreateDate => "CreatedAt",
        FileQuerySortBy.ModifyDate => "ModifiedAt",
        FileQuerySortBy.DateTaken => "DateTaken",
        FileQuerySortBy.Rating => "Rating",
        FileQuerySortBy.FileType => "FileType",
        _ => "FileName"
    };

    /// <summary>
    /// Dapper fills this record by matching column names to constructor parameters, so the SELECT *
    /// columns must line up with these names and with their text or integer storage types.
    /// </summary>
    private sealed record FileDto(
        string Id, string CatalogId, string FileName, string RelativePath, string FullPath,
        long FileSizeBytes, string CreatedAt, string ModifiedAt, int FileType, int Width, int Height,
        long? Crc32, string? DateTaken, string IndexedAt, string? ThumbnailPath, string? ParentFolderId);
}

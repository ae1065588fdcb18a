/*
 * Stores and reads catalog records in a SQLite Catalogs table through Dapper, turning between the
 * domain CatalogInfo and a flat row record. Reads open a plain connection from the factory. Each
 * write first asks the factory for the database path of the catalog id. It then runs inside
 * SqliteWriteCoordinator.RunSerializedAsync for that path, opening and disposing its own
 * configured connection within the serialized callback. Guids and timestamps are stored as text,
 * and MapToCatalog parses them back when rows are read.
 */
using System.Data;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

/// <summary>
/// Repository for central catalog database operations.
/// </summary>
public sealed class CentralCatalogRepository : ICatalogRepository
{
    private readonly IDbConnectionFactory _factory;

    public CentralCatalogRepository(IDbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Most recently accessed catalogs come first; an empty table yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CatalogInfo>> GetAllAsync(CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        var results = await conn.QueryAsync<CatalogDto>(
            "SELECT * FROM Catalogs ORDER BY LastAccessedAt DESC");
        return results.Select(MapToCatalog).ToList();
    }

    /// <summary>
    /// The Guid is compared as its string form, matching how CreateAsync writes it.
    /// </summary>
    public async Task<CatalogInfo?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        // Dapper's QuerySingleOrDefaultAsync returns null for no row and throws if more than one
        // row matches.
        var result = await conn.QuerySingleOrDefaultAsync<CatalogDto>(
            "SELECT * FROM Catalogs WHERE Id = @Id", new { Id = id.ToString() });
        return result == null ? null : MapToCatalog(result);
    }

    public async Task<CatalogInfo?> GetByPathAsync(string path, CancellationToken ct = default)
    {
        using var conn = _factory.CreateConnection();
        var result = await conn.QuerySingleOrDefaultAsync<CatalogDto>(
            "SELECT * FROM Catalogs WHERE RootPath = @Path", new { Path = path });
        return result == null ? null : MapToCatalog(result);
    }

    public async Task<CatalogInfo> CreateAsync(CatalogInfo catalog, CancellationToken ct = default)
    {
        // The database path is resolved before entering the coordinator, so serialization is keyed
        // on the same path the connection opens.
        var dbPath = await _factory.GetDatabasePathAsync(catalog.Id);
        await SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            // The connection is created inside the callback, so it lives only while this
            // serialized write runs.
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);

        await conn.ExecuteAsync("""
            INSERT INTO Catalogs (Id, Name, RootPath, CreatedAt, LastAccessedAt, LastIndexedAt, TotalFiles, TotalSizeBytes, IsIndexing, DatabasePath)
            VALUES (@Id, @Name, @RootPath, @CreatedAt, @LastAccessedAt, @LastIndexedAt, @TotalFiles, @TotalSizeBytes, @IsIndexing, @DatabasePath)
            """,
            new
            {
                Id = catalog.Id.ToString(),
                Name = catalog.Name,
                RootPath = catalog.RootPath,
                CreatedAt = catalog.CreatedAt.ToString("O"),
                LastAccessedAt = catalog.LastAccessedAt.ToString("O"),
                LastIndexedAt = catalog.LastIndexedAt?.ToString("O"),
                TotalFiles = catalog.TotalFiles,
                TotalSizeBytes = catalog.TotalSizeBytes,
                IsIndexing = catalog.IsIndexing,
                DatabasePath = catalog.DatabasePath
            });
        }, ct);

        // The same instance passed in is returned unchanged; no values are read back from the
        // database.
        return catalog;
    }

    /// <summary>
    /// RootPath, CreatedAt and DatabasePath are not in the SET list, so they keep their inserted
    /// values; an unknown Id updates zero rows without error.
    /// </summary>
    public async Task UpdateAsync(CatalogInfo catalog, CancellationToken ct = default)
    {
        var dbPath = await _factory.GetDatabasePathAsync(catalog.Id);
        await SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);

        await conn.ExecuteAsync("""
            UPDATE Catalogs 
            SET Name = @Name, LastAccessedAt = @LastAccessedAt, LastIndexedAt = @LastIndexedAt,
                TotalFiles = @TotalFiles, TotalSizeBytes = @TotalSizeBytes, IsIndexing = @IsIndexing
            WHERE Id = @Id
            """,
            new
            {
                Id = catalog.Id.ToString(),
                Name = catalog.Name,
                LastAccessedAt = catalog.LastAccessedAt.ToString("O"),
                LastIndexedAt = catalog.LastIndexedAt?.ToString("O"),
                TotalFiles = catalog.TotalFiles,
                TotalSizeBytes = catalog.TotalSizeBytes,
                IsIndexing = catalog.IsIndexing
            });
        }, ct);
    }

    /// <summary>
    /// Deleting an id that is not present affects no rows and does not throw.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var dbPath = await _factory.GetDatabasePathAsync(id);
        await SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            await using var conn = await OpenConnectionAsync(dbPath, writeCt);
            await conn.ExecuteAsync("DELETE FROM Catalogs WHERE Id = @Id", new { Id = id.ToString() });
        }, ct);
    }

    private static async Task<Microsoft.Data.Sqlite.SqliteConnection> OpenConnectionAsync(string dbPath, CancellationToken ct)
        => await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(dbPath, ct);

    /// <summary>
    /// IsIndexing is true only when the stored integer is exactly 1, so a bool written as true
    /// reads back as 1 and then true. LastIndexedAt becomes null for both NULL and empty text.
    /// </summary>
    private static CatalogInfo MapToCatalog(CatalogDto dto) => new()
    {
        Id = Guid.Parse(dto.Id),
        Name = dto.Name,
        RootPath = dto.RootPath,
        CreatedAt = DateTime.Parse(dto.CreatedAt),
        LastAccessedAt = DateTime.Parse(dto.LastAccessedAt),
        LastIndexedAt = string.IsNullOrEmpty(dto.LastIndexedAt) ? null : DateTime.Parse(dto.LastIndexedAt),
        TotalFiles = dto.TotalFiles,
        TotalSizeBytes = dto.TotalSizeBytes,
        IsIndexing = dto.IsIndexing == 1,
        DatabasePath = dto.DatabasePath
    };

    /// <summary>
    /// Dapper fills this record by matching the column names from SELECT * to these constructor
    /// parameters.
    /// </summary>
    private sealed record CatalogDto(
        string Id,
        string Name,
        string RootPath,
        string CreatedAt,
        string LastAccessedAt,
        string? LastIndexedAt,
        int TotalFiles,
        long TotalSizeBytes,
        int IsIndexing,
        string? DatabasePath);
}

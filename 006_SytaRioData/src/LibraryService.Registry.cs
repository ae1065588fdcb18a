using Dapper;
using SytaRio.Core.Interfaces;

namespace SytaRio.Data;

public sealed partial class LibraryService
{
    private const string CatalogColumns = "catalog_id AS CatalogId, folder_path AS FolderPath, db_path AS DbPath, last_scan AS LastScan, volume_id AS VolumeId";

    /// <summary>The registry row for the folder with this database path, or null.</summary>
    private async Task<LibraryCatalog?> GetCatalogAsync(string folderPath, string dbPath, CancellationToken ct)
    {
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct).ConfigureAwait(false);
        var row = await connection.QueryFirstOrDefaultAsync<LibraryCatalogDto>(new CommandDefinition(
            $"SELECT {CatalogColumns} FROM catalogs WHERE folder_path = @FolderPath AND db_path = @DbPath",
            new { FolderPath = folderPath, DbPath = dbPath }, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : MapToLibraryCatalog(row);
    }

    /// <summary>The registry row for the folder with this catalogue id (its stored database path wins), or null.</summary>
    private async Task<LibraryCatalog?> GetCatalogAsync(string folderPath, string dbPath, Guid? catalogId, CancellationToken ct)
    {
        if (catalogId is null) return await GetCatalogAsync(folderPath, dbPath, ct).ConfigureAwait(false);
        await using var connection = await OpenCatalogRegistryConnectionAsync(ct).ConfigureAwait(false);
        var row = await connection.QueryFirstOrDefaultAsync<LibraryCatalogDto>(new CommandDefinition(
            $"SELECT {CatalogColumns} FROM catalogs WHERE folder_path = @FolderPath AND catalog_id = @CatalogId",
            new { FolderPath = folderPath, CatalogId = catalogId.Value.ToString() }, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : MapToLibraryCatalog(row);
    }
}

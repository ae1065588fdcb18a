using Dapper;
using SytaRio.Data.Connection;

namespace SytaRio.Data;

/// <summary>
/// Registry row operations that run inside a write the caller already serialises on the registry
/// database, so they open their own connection and never enter the coordinator again.
/// </summary>
internal static class RegistryWriteCoordinator
{
    public static async Task<Guid?> ResolveCatalogIdInRegistryAsync(string registryDatabasePath, string folderPath, CancellationToken ct)
    {
        await using var connection = await SqliteWriteCoordinator.OpenCatalogRegistryConnectionAsync(registryDatabasePath, ct).ConfigureAwait(false);
        var id = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT catalog_id FROM catalogs WHERE folder_path = @FolderPath",
            new { FolderPath = folderPath }, cancellationToken: ct)).ConfigureAwait(false);
        return Guid.TryParse(id, out var catalogId) ? catalogId : null;
    }

    public static async Task UpdateRegistryEntryCatalogIdAsync(string registryDatabasePath, string folderPath, Guid catalogId, CancellationToken ct)
    {
        await using var connection = await SqliteWriteCoordinator.OpenCatalogRegistryConnectionAsync(registryDatabasePath, ct).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE catalogs SET catalog_id = @CatalogId WHERE folder_path = @FolderPath",
            new { CatalogId = catalogId.ToString(), FolderPath = folderPath }, cancellationToken: ct)).ConfigureAwait(false);
    }
}

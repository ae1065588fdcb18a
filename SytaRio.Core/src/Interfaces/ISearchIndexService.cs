/*
 * Keeps a search index in step with catalogs. File upserts, metadata and release-status updates,
 * and catalog rebuilds each name the catalog by id, folder path and database path. Deletes need
 * only file or catalog ids. Upsert and delete each come in single-file and batch forms, and
 * RebuildCatalogAsync returns an int.
 */
namespace SytaRio.Core.Interfaces;

public interface ISearchIndexService
{
    Task UpsertFileAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        Guid fileId,
        CancellationToken ct = default);

    Task UpsertFilesAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        IReadOnlyList<Guid> fileIds,
        CancellationToken ct = default);

    Task DeleteFileAsync(Guid fileId, CancellationToken ct = default);

    Task DeleteFilesAsync(IReadOnlyList<Guid> fileIds, CancellationToken ct = default);

    Task DeleteCatalogAsync(Guid catalogId, CancellationToken ct = default);

    Task UpdateMetadataAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        Guid fileId,
        CancellationToken ct = default);

    Task UpdateReleaseStatusAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        Guid fileId,
        CancellationToken ct = default);

    Task<int> RebuildCatalogAsync(
        Guid catalogId,
        string catalogFolderPath,
        string catalogDatabasePath,
        CancellationToken ct = default);
}

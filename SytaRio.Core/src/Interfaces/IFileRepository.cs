using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Repository interface for file entry CRUD operations.
/// </summary>
public interface IFileRepository
{
    /// <summary>
    /// Gets a file entry by its unique identifier.
    /// </summary>
    Task<FileEntry?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Gets a file entry by its catalog and relative path.
    /// </summary>
    Task<FileEntry?> GetByPathAsync(Guid catalogId, string relativePath, CancellationToken ct = default);

    /// <summary>
    /// Gets all files in a specific folder within a catalog.
    /// </summary>
    Task<IReadOnlyList<FileEntry>> GetByFolderAsync(Guid catalogId, string relativePath, CancellationToken ct = default);

    /// <summary>
    /// Gets all file entries in a catalog, optionally paginated.
    /// </summary>
    Task<IReadOnlyList<FileEntry>> GetAllAsync(Guid catalogId, int offset = 0, int limit = 1000, CancellationToken ct = default);

    /// <summary>
    /// Queries files based on search criteria.
    /// </summary>
    Task<IReadOnlyList<FileEntry>> QueryAsync(FileQuery query, CancellationToken ct = default);

    /// <summary>
    /// Gets the total count of files in a catalog.
    /// </summary>
    Task<int> GetCountAsync(Guid catalogId, CancellationToken ct = default);

    /// <summary>
    /// Inserts a new file entry.
    /// </summary>
    Task<FileEntry> InsertAsync(FileEntry file, CancellationToken ct = default);

    /// <summary>
    /// Inserts multiple file entries in a batch operation.
    /// </summary>
    Task InsertBatchAsync(IEnumerable<FileEntry> files, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing file entry.
    /// </summary>
    Task UpdateAsync(FileEntry file, CancellationToken ct = default);

    /// <summary>
    /// Deletes a file entry by its unique identifier.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Deletes all file entries for a specific catalog.
    /// </summary>
    Task DeleteByCatalogAsync(Guid catalogId, CancellationToken ct = default);

    /// <summary>
    /// Deletes all file entries in a specific folder within a catalog.
    /// </summary>
    Task DeleteByFolderAsync(Guid catalogId, string relativePath, CancellationToken ct = default);

    /// <summary>
    /// Gets the paths of file entries that no longer exist on disk (orphaned entries).
    /// </summary>
    Task<IReadOnlyList<string>> GetOrphanedPathsAsync(Guid catalogId, IReadOnlyCollection<string> existingPaths, CancellationToken ct = default);
}

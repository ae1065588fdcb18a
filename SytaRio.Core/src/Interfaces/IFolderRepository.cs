using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Repository interface for folder info CRUD operations.
/// </summary>
public interface IFolderRepository
{
    /// <summary>
    /// Gets a folder info by its unique identifier.
    /// </summary>
    Task<FolderInfo?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Gets a folder info by its catalog and relative path.
    /// </summary>
    Task<FolderInfo?> GetByPathAsync(Guid catalogId, string relativePath, CancellationToken ct = default);

    /// <summary>
    /// Gets all child folders of a specific folder within a catalog.
    /// </summary>
    Task<IReadOnlyList<FolderInfo>> GetChildrenAsync(Guid catalogId, string parentRelativePath, CancellationToken ct = default);

    /// <summary>
    /// Gets all folders for a specific catalog.
    /// </summary>
    Task<IReadOnlyList<FolderInfo>> GetAllAsync(Guid catalogId, CancellationToken ct = default);

    /// <summary>
    /// Inserts a new folder info entry.
    /// </summary>
    Task<FolderInfo> InsertAsync(FolderInfo folder, CancellationToken ct = default);

    /// <summary>
    /// Inserts multiple folder info entries in a batch operation.
    /// </summary>
    Task InsertBatchAsync(IEnumerable<FolderInfo> folders, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing folder info entry.
    /// </summary>
    Task UpdateAsync(FolderInfo folder, CancellationToken ct = default);

    /// <summary>
    /// Deletes a folder info by its unique identifier.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Deletes all folder info entries for a specific catalog.
    /// </summary>
    Task DeleteByCatalogAsync(Guid catalogId, CancellationToken ct = default);
}

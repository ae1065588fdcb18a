/*
 * Gives read-only access to file entries: by id, paged by folder or across all entries, by query,
 * as a count, and as thumbnails.
 */
using SytaRio.Core.Enums;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IFileService
{
    // Read
    Task<FileEntry?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Paging defaults to offset 0 and limit 100, so pass explicit values to read past the first
    /// page.
    /// </summary>
    Task<IReadOnlyList<FileEntry>> GetByFolderAsync(string relativePath, int offset = 0, int limit = 100, CancellationToken ct = default);
    Task<IReadOnlyList<FileEntry>> GetAllAsync(int offset = 0, int limit = 100, CancellationToken ct = default);
    Task<IReadOnlyList<FileEntry>> QueryAsync(FileQuery query, CancellationToken ct = default);
    Task<int> GetCountAsync(CancellationToken ct = default);
    /// <summary>
    /// The thumbnail size defaults to Medium, and the nullable byte array means no image may come
    /// back.
    /// </summary>
    Task<byte[]?> LoadThumbnailAsync(Guid imageId, ThumbnailSize size = ThumbnailSize.Medium, CancellationToken ct = default);
}

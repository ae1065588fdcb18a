/*
 * Repository for catalog records, with create, update and delete, and lookup by id or by path.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ICatalogRepository
{
    Task<IReadOnlyList<CatalogInfo>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// The lookups by id and by path return nullable results, so callers must handle a missing
    /// catalog.
    /// </summary>
    Task<CatalogInfo?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<CatalogInfo?> GetByPathAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// CreateAsync returns a CatalogInfo instead of void.
    /// </summary>
    Task<CatalogInfo> CreateAsync(CatalogInfo catalog, CancellationToken ct = default);
    Task UpdateAsync(CatalogInfo catalog, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

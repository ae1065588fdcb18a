/*
 * Filters a catalog database found by file path rather than by catalog id. One call reads the
 * available filter options, and the other runs a query.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ICatalogLocalFilterService
{
    Task<CatalogLocalFilterOptions> GetFilterOptionsAsync(
        string databasePath,
        CancellationToken ct = default);

    Task<CatalogLocalFilterResult> QueryAsync(
        string databasePath,
        CatalogLocalFilterQuery query,
        CancellationToken ct = default);
}

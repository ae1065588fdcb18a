/*
 * Searches either as one result page or as a session that yields pages in turn.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ISearchService
{
    Task<SearchResultPage> SearchAsync(SearchQuery query, CancellationToken ct = default);
    Task<ISearchSession> BeginSearchAsync(SearchQuery query, CancellationToken ct = default);
}

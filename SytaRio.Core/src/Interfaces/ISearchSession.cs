/*
 * Yields search results one NextPageAsync call at a time; disposed asynchronously.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ISearchSession : IAsyncDisposable
{
    Task<SearchResultPage> NextPageAsync(CancellationToken ct = default);
}

/*
 * Parses raw search input, which may be null, into a result, optionally starting from a seed
 * query.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ISearchQueryParser
{
    SearchInputParseResult Parse(string? input, SearchQuery? seedQuery = null);
}

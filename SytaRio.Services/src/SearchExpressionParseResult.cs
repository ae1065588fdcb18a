/*
 * Holds a parse outcome: the expression, if any, and its errors.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class SearchExpressionParseResult
{
    public SearchExpression? Expression { get; init; }

    public IReadOnlyList<SearchParseError> Errors { get; init; } = [];
}

namespace SytaRio.Core.Models;

/// <summary>Result of parsing Search input text into an executable filter and residual FTS query.</summary>
public sealed class SearchInputParseResult
{
    public string RawInput { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty request, so a failed or blank parse still yields a non-null Query.
    /// </summary>
    public SearchQuery Query { get; init; } = new();
    /// <summary>Boolean FTS query, or null when there are no textual terms.</summary>
    public string? FtsQuery { get; init; }
    /// <summary>Parsed predicate tree.</summary>
    public SearchExpression? Expression { get; init; }
    public IReadOnlyList<string> AppliedFilters { get; init; } = [];
    /// <summary>
    /// Empty rather than null when parsing found no errors.
    /// </summary>
    public IReadOnlyList<SearchParseError> ParseErrors { get; init; } = [];
}

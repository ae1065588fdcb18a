/*
 * Search comparisons; Equals and Equal, and Less and LessThan, are distinct values, not aliases.
 */
namespace SytaRio.Core.Models;

public enum SearchComparison
{
    Equals,
    Contains,
    Equal,
    Exists,
    Range,
    Less,
    GreaterOrEqual,
    LessOrEqual,
    Greater,
    LessThan,
    LessThanOrEqual,
    GreaterThan,
    GreaterThanOrEqual,
    Between,
}

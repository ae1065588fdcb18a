namespace SytaRio.Core.Models;

/// <summary>
///     Expression tree for boolean combinations of text terms and field predicates.
/// </summary>
public abstract record SearchExpression
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records, so a switch over And, Or,
    /// Not, Text and Field covers every expression.
    /// </summary>
    private SearchExpression()
    {
    }

    public sealed record And(SearchExpression Left, SearchExpression Right) : SearchExpression;

    public sealed record Or(SearchExpression Left, SearchExpression Right) : SearchExpression;

    public sealed record Not(SearchExpression Operand) : SearchExpression;

    /// <summary>
    /// IsPrefixSearch marks Term as a prefix rather than a whole term.
    /// </summary>
    public sealed record Text(string Term, bool IsPrefixSearch) : SearchExpression;

    public sealed record Field(SearchFieldPredicate Predicate) : SearchExpression;
}

namespace SytaRio.Core.Models;

/// <summary>
///     Parsed value of one operand: a number or a date period.
/// </summary>
public sealed record SearchOperand
{
    /// <summary>Original operand text.</summary>
    public required string Raw { get; init; }

    /// <summary>
    /// Number and the period fields are nullable, so an operand may hold neither and carry only
    /// Raw.
    /// </summary>
    public double? Number { get; init; }

    public DateTimeOffset? PeriodStart { get; init; }

    public DateTimeOffset? PeriodEnd { get; init; }

    /// <summary>
    /// A date operand is recognised by PeriodStart alone; PeriodEnd is not checked.
    /// </summary>
    public bool IsDate => PeriodStart.HasValue;
}

/// <summary>One comparison inside a modifier predicate.</summary>
public sealed record SearchFieldPredicate
{
    public required MetadataFieldCode Code { get; init; }

    public required SearchComparison Comparison { get; init; }

    /// <summary>
    /// Operand is optional; UpperOperand is used only with Between.
    /// </summary>
    public SearchOperand? Operand { get; init; }

    /// <summary>Upper bound when <see cref="Comparison" /> is <see cref="SearchComparison.Between" />.</summary>
    public SearchOperand? UpperOperand { get; init; }
}

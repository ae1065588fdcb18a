/*
 * Turns search expressions and metadata field codes into query editor text and splices that text
 * into an existing query. Print recurses over the tree, and each call passes its child the
 * precedence level that child's position demands. The field helpers build @code(...) leaves and
 * pair each with a selection range, and InsertInto shifts that range to its place in the whole
 * query. ParsesCleanly checks any such text with a fresh parser.
 */
using System.Globalization;
using System.Text;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Text to insert into the query editor, with the selection to place after
/// the insertion.
/// </summary>
  public sealed record SearchFieldInsertion(string Text, int SelectionStart, int SelectionLength);

/// <summary>
/// Renders parsed expressions back into editor text. It wraps subtrees in
/// parentheses only where operator precedence requires them.
/// </summary>
public static class SearchExpressionPrinter
{
    /// <summary>
    /// These are the tab and vertical whitespace characters that FlattenForOneLine turns into
    /// spaces; the SQL compiler also relies on that method.
    /// </summary>
    internal static readonly char[] BoxSafeCharacters =
    [
        '\t',
        '\n',
        '\v',
        '\f',
        '\r',
    ];

    /// <summary>
    /// Higher numbers bind tighter. A node is wrapped when its own level is below the level passed
    /// down by its parent, so Or (1) under And (2) gets parentheses while And under Or does not.
    /// </summary>
    private const int OrPrecedence = 1;
    private const int AndPrecedence = 2;
    private const int NotPrecedence = 3;
    private const int LeafPrecedence = 4;

    public static string Print(SearchExpression? expression)
    {
        // Null prints as empty text. Any other root starts at the loosest level, so the root
        // itself is never wrapped.
        return expression is null ? string.Empty : Print(expression, OrPrecedence);
    }

    public static string PrintFieldCode(MetadataFieldCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return '@' + MetadataFieldCodes.Render(code);
    }

    /// <summary>
    /// The returned selection covers exactly the value hint inside the parentheses, so typing
    /// replaces it. If '@' plus the code plus '(' has length n, SelectionStart is n and
    /// SelectionLength is the hint's length.
    /// </summary>
    public static SearchFieldInsertion PrintFieldTemplate(MetadataFieldCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        string prefix = PrintFieldCode(code) + '(';
        string hint = code.ValueHint;
        return new SearchFieldInsertion(
            prefix + hint + ')',
            prefix.Length,
            hint.Length);
    }

    /// <summary>
    /// An insertion is always produced. The result is false only for a date field whose value
    /// SearchStoredDate cannot read, and in that case the insertion holds the flattened raw value
    /// instead of a query date.
    /// </summary>
    public static bool TryPrintFieldValue(
        MetadataFieldCode code,
        string? value,
        out SearchFieldInsertion insertion)
    {
        ArgumentNullException.ThrowIfNull(code);
        insertion = PrintFieldValue(code, value);
        return code.ValueKind != SearchFieldValueKind.DateTime
               || SearchStoredDate.TryRead(value, out _, out _);
    }

    /// <summary>
    /// Prints one stored value as an insertable field leaf. Date values are
    /// normalized into the query grammar, because the stored form is not
    /// valid query syntax. Values holding a closing parenthesis or a quote
    /// are quoted.
    /// </summary>
    public static SearchFieldInsertion PrintFieldValue(
        MetadataFieldCode code,
        string? value)
    {
        ArgumentNullException.ThrowIfNull(code);

        string rawValue = code.ValueKind == SearchFieldValueKind.DateTime
            ? AsQueryDate(value)
            : FlattenForOneLine(value);
        // The '=' goes inside the quotes, so a value a)b becomes "=a)b" and a"b becomes "=a""b".
        string operand = rawValue.Contains(')')
                         || rawValue.Contains('"')
            ? Quote('=' + rawValue)
            : '=' + rawValue;
        string text = PrintFieldCode(code) + '(' + operand + ')';
        // The caret lands after the closing parenthesis with nothing selected.
        return new SearchFieldInsertion(text, text.Length, 0);
    }

    private static string AsQueryDate(string? value)
    {
        // Null reads as empty. A readable stored date is rewritten day-first, with seconds only
        // when it carried a time; an unreadable value is only flattened.
        string raw = value ?? string.Empty;
        return SearchStoredDate.TryRead(raw, out DateTime local, out bool hasTime)
            ? hasTime
                ? local.ToString(
                    "dd-MM-yyyy HH:mm:ss",
                    CultureInfo.InvariantCulture)
                : local.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : FlattenForOneLine(raw);
    }

    /// <summary>
    /// Value fields cannot contain line breaks or other vertical whitespace,
    /// so these become spaces. This affects only grammar insertion text; the
    /// indexed source value is untouched.
    /// </summary>
    internal static string FlattenForOneLine(string? value)
    {
        // Whitespace-only input yields empty text rather than a run of spaces.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (char character in value)
        {
            builder.Append(
                BoxSafeCharacters.Contains(character) ? ' ' : character);
        }

        // Only spaces need trimming, because every listed character has already become a space.
        // Inner runs are kept, so "a\r\nb" gives "a  b" with two spaces.
        return builder.ToString().Trim(' ');
    }

    /// <summary>
    /// A left operand receives the node's own level and a right operand the next tighter level.
    /// Left-nested chains therefore print flat while right nesting is kept: Or(Or(a,b),c) gives a |
    /// b | c, but Or(a,Or(b,c)) gives a | (b | c). Not passes its own level, so Not(And(a,b)) gives
    /// !(a &amp; b) and Not(Not(a)) gives !!a.
    /// </summary>
    private static string Print(SearchExpression expression, int parentPrecedence)
    {
        (string Text, int Precedence) rendered = expression switch
        {
            SearchExpression.Or or =>
                (Print(or.Left, OrPrecedence)
                 + " | "
                 + Print(or.Right, AndPrecedence), OrPrecedence),
            SearchExpression.And and =>
                (Print(and.Left, AndPrecedence)
                 + " & "
                 + Print(and.Right, NotPrecedence), AndPrecedence),
            SearchExpression.Not not =>
                ("!" + Print(not.Operand, NotPrecedence), NotPrecedence),
            SearchExpression.Text term => (PrintText(term), LeafPrecedence),
            SearchExpression.Field field =>
                (PrintField(field.Predicate), LeafPrecedence),
            _ => (string.Empty, LeafPrecedence),
        };

        // Unknown node kinds print empty at leaf level, so they are never wrapped.
        return rendered.Precedence < parentPrecedence
               ? "(" + rendered.Text + ")"
               : rendered.Text;
    }

    private static string PrintText(SearchExpression.Text term)
    {
        // A term is quoted when it cannot stand bare, or when the bare text would resolve as an
        // implicit file type, so reparsing keeps it a plain text term.
        string text = SearchTermText.CanStandUnquoted(term.Term)
                      && !MetadataFieldCodes.TryResolveImplicitFileType(
                          term.Term,
                          out _)
            ? term.Term
            : Quote(term.Term);
        // The prefix marker follows any closing quote.
        return term.IsPrefixSearch ? text + '*' : text;
    }

    private static string PrintField(SearchFieldPredicate predicate)
    {
        string column = '@' + MetadataFieldCodes.Render(predicate.Code);
        // Exists is a bare presence test and is printed with no operand.
        if (predicate.Comparison == SearchComparison.Exists)
        {
            return column;
        }

        // Range prints as low..high and needs UpperOperand set for that comparison. Any comparison
        // not listed prints the bare operand.
        string operand = predicate.Comparison switch
        {
            SearchComparison.Equals => '=' + predicate.Operand.Raw,
            SearchComparison.LessThan => '<' + predicate.Operand.Raw,
            SearchComparison.LessThanOrEqual => "<=" + predicate.Operand.Raw,
            SearchComparison.GreaterThan => '>' + predicate.Operand.Raw,
            SearchComparison.GreaterThanOrEqual => ">=" + predicate.Operand.Raw,
            SearchComparison.Range =>
                predicate.Operand.Raw + ".." + predicate.UpperOperand!.Raw,
            _ => predicate.Operand.Raw,
        };
        // The comparison sign is quoted together with the value, as in PrintFieldValue.
        return !operand.Contains(')') && !operand.Contains('"')
            ? column + '(' + operand + ')'
            : column + '(' + Quote(operand) + ')';
    }

    private static string Quote(string value)
    {
        // Embedded quotes are doubled, so a"b becomes "a""b".
        return '"' + value.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
    }

    /// <summary>
    /// Replaces the selected span of the query with the insertion and returns the whole new text,
    /// with the insertion's selection moved to its new position.
    /// </summary>
    public static SearchFieldInsertion InsertInto(
        string? query,
        int selectionStart,
        int selectionEnd,
        SearchFieldInsertion insertion)
    {
        ArgumentNullException.ThrowIfNull(insertion);
        string original = query ?? string.Empty;
        // The selection ends may arrive in either order and out of range, so they are ordered and
        // clamped to the text. A null query counts as empty.
        int start = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, original.Length);
        int end = Math.Clamp(Math.Max(selectionStart, selectionEnd), 0, original.Length);
        string prefix = original[..start];
        string suffix = original[end..];
        // A space is added only where the neighbour is neither whitespace nor the matching
        // parenthesis, which keeps the leaf apart from adjacent terms. For example, inserting
        // @X(y) with the caret at the end of "foo" gives "foo @X(y)".
        string leading = prefix.Length > 0 && !char.IsWhiteSpace(prefix[^1]) && prefix[^1] != '('
            ? " " : string.Empty;
        string trailing = suffix.Length > 0 && !char.IsWhiteSpace(suffix[0]) && suffix[0] != ')'
            ? " " : string.Empty;
        // The selection start shifts by the kept prefix and any added space. In that example, an
        // insertion start of 5 becomes 3 + 1 + 5 = 9.
        return new SearchFieldInsertion(
            prefix + leading + insertion.Text + trailing + suffix,
            prefix.Length + leading.Length + insertion.SelectionStart,
            insertion.SelectionLength);
    }

    /// <summary>
    /// True when the catalog grammar accepts <paramref name="text"/>.
    /// </summary>
    public static bool ParsesCleanly(string? text)
    {
        // Blank text never counts as clean. Other text is parsed by a new parser with a null
        // second argument and must produce no parse errors.
        return !string.IsNullOrWhiteSpace(text)
               && new SearchQueryParser()
                   .Parse(text, null)
                   .ParseErrors.Count == 0;
    }
}

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace SytaRio.Astro.Fits;

/// <summary>
/// A fully-parsed FITS header: every card in file order plus a typed, case-insensitive
/// lookup for the value cards.
/// </summary>
public sealed class FitsHeader
{
    private readonly Dictionary<string, FitsCard> _valueCards;

    internal FitsHeader(IReadOnlyList<FitsCard> cards)
    {
        Cards = cards;

        // Keywords match case-insensitively, so "bzero" finds a BZERO card.
        _valueCards = new Dictionary<string, FitsCard>(StringComparer.OrdinalIgnoreCase);

        foreach (var card in cards)
        {
            // Blank, COMMENT, HISTORY and CONTINUE cards never enter the lookup. They are
            // reachable only through Cards.
            if (card.Kind != FitsCardKind.Value || card.Keyword.Length == 0)
                continue;

            // First occurrence wins, matching how readers treat duplicate keywords.
            _valueCards.TryAdd(card.Keyword, card);
        }
    }

    /// <summary>Every card of the header in file order, including blank and COMMENT cards.</summary>
    public IReadOnlyList<FitsCard> Cards { get; }

    /// <summary>The value cards keyed by normalised (uppercase) keyword; first occurrence per keyword.</summary>
    public IReadOnlyDictionary<string, FitsCard> ValueCards => _valueCards;

    /// <summary>True when the header defines a value for <paramref name="keyword" />.</summary>
    public bool Contains(string keyword) => _valueCards.ContainsKey(keyword);

    /// <summary>The card for <paramref name="keyword" />, or <see langword="null" /> when absent.</summary>
    public FitsCard? Find(string keyword) => _valueCards.GetValueOrDefault(keyword);

    /// <summary>
    /// A string value. Quoted strings have their trailing blanks stripped (FITS strings are
    /// right-padded with blanks); unquoted complex values fall back to the raw text.
    /// </summary>
    /// <remarks>
    /// Honours the CONTINUE long-string convention (FITS Standard §4.2.1.2): a string value
    /// ending in <c>&amp;</c> is continued on the following CONTINUE cards and the parts are
    /// joined <em>without</em> the trailing <c>&amp;</c>.
    /// </remarks>
    public bool TryGetString(string keyword, [NotNullWhen(true)] out string? value)
    {
        value = null;

        if (!_valueCards.TryGetValue(keyword, out var card) || card.RawValue is null)
            return false;

        // An unquoted value, such as a number or a logical, is returned as trimmed raw text. A
        // value that is only blanks counts as absent.
        if (!TryParseQuotedString(card.RawValue, out var text))
        {
            var trimmed = card.RawValue.Trim();

            if (trimmed.Length == 0)
                return false;

            value = trimmed;

            return true;
        }

        if (!text.EndsWith('&'))
        {
            value = text;

            return true;
        }

        // The trailing '&' is the continuation marker, not part of the value.
        var builder = new StringBuilder(text[..^1].ToString());

        // Card.Index must equal the card's position in Cards, or the walk would start at the wrong
        // card.
        for (var index = card.Index + 1; index < Cards.Count; index++)
        {
            var next = Cards[index];

            // The chain ends at the first card that is not a quoted CONTINUE card. The text
            // gathered so far is kept.
            if (next.Kind != FitsCardKind.Continue
                || next.RawValue is null
                || !TryParseQuotedString(next.RawValue, out var part))
                break;

            if (part.EndsWith('&'))
            {
                builder.Append(part[..^1]);
            }
            else
            {
                builder.Append(part);
                // A part without '&' is the last part of the string.
                break;
            }
        }

        value = builder.ToString();

        return true;
    }

    /// <summary>An integer value. A real-valued card that still holds a whole number is accepted.</summary>
    public bool TryGetInt64(string keyword, out long value)
    {
        value = 0;

        if (!TryGetScalarText(keyword, out var text))
            return false;

        // Plain integers take this path. A leading sign is allowed; a decimal point is not.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;

        // Some writers emit e.g. "GAIN = 100." -- an exact whole number in the wire format.
        if (TryParseFitsDouble(text, out var real)
            && real >= long.MinValue
            && real <= long.MaxValue
            && Math.Abs(real - Math.Round(real)) < 1e-9)
        {
            value = (long)Math.Round(real);

            return true;
        }

        return false;
    }

    /// <summary>A 32-bit integer value; <see langword="false" /> when the value does not fit in an <c>Int32</c>.</summary>
    public bool TryGetInt32(string keyword, out int value)
    {
        value = 0;

        // Example: 3000000000 parses as a long but returns false here.
        return TryGetInt64(keyword, out var wide) && wide >= int.MinValue && wide <= int.MaxValue
            ? (value = (int)wide, true).Item2
            : false;
    }

    /// <summary>A floating-point value (accepts FITS exponent markers <c>D</c>/<c>d</c> as well as <c>E</c>/<c>e</c>).</summary>
    public bool TryGetDouble(string keyword, out double value)
    {
        value = 0;

        return TryGetScalarText(keyword, out var text) && TryParseFitsDouble(text, out value);
    }

    /// <summary>A logical value (<c>T</c>/<c>F</c>).</summary>
    public bool TryGetBoolean(string keyword, out bool value)
    {
        value = false;

        // Only a single character counts, so "TRUE" is rejected. Lowercase t and f are accepted.
        return TryGetScalarText(keyword, out var text)
            && text.Length == 1
            && (text[0] == 'T' || text[0] == 't'
                ? (value = true, true).Item2
                : text[0] == 'F' || text[0] == 'f'
                    ? (value = false, true).Item2
                    : false);
    }

    /// <summary>An integer value, or <paramref name="fallback" /> when absent or not an integer.</summary>
    public long GetInt64OrDefault(string keyword, long fallback) => TryGetInt64(keyword, out var value) ? value : fallback;

    /// <summary>A floating-point value, or <paramref name="fallback" /> when absent or not a real.</summary>
    public double GetDoubleOrDefault(string keyword, double fallback) => TryGetDouble(keyword, out var value) ? value : fallback;

    /// <summary>
    /// The trimmed numeric/logical text of a value card, with a surrounding single quote handled
    /// for the (rare) case of a numeric keyword written in string form.
    /// </summary>
    private bool TryGetScalarText(string keyword, [NotNullWhen(true)] out string? text)
    {
        text = null;

        if (!_valueCards.TryGetValue(keyword, out var card) || card.RawValue is null)
            return false;

        // A numeric value written as a string, such as '42', is unquoted before parsing.
        text = TryParseQuotedString(card.RawValue, out var raw) ? raw.Trim() : card.RawValue.Trim();

        return text.Length > 0;
    }

    /// <summary>
    /// Parses a FITS real value, which may use the legacy <c>D</c> exponent marker. The invariant
    /// culture is load-bearing: <c>0.5</c> must parse the same on a host whose locale uses a
    /// comma decimal separator.
    /// </summary>
    internal static bool TryParseFitsDouble(string text, out double value)
    {
        value = 0;

        if (text.Length == 0)
            return false;

        // Example: "1.5D3" becomes "1.5E3", which parses as 1500.
        var normalised = text.IndexOfAny(['D', 'd']) >= 0
            ? text.Replace('D', 'E').Replace('d', 'e')
            : text;

        // A value that overflows, such as "1E999", parses as infinity and is rejected, just as NaN
        // is.
        return double.TryParse(normalised, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value)
               && !double.IsInfinity(value);
    }

    /// <summary>
    /// Extracts the contents of a FITS quoted string (value starts with <c>'</c>); doubled
    /// quotes collapse to one and trailing blanks are stripped.
    /// </summary>
    internal static bool TryParseQuotedString(string rawValue, out string text)
    {
        text = string.Empty;

        var span = rawValue.AsSpan().TrimStart();

        // The opening quote plus at least one more character is required. "''" yields an empty
        // string.
        if (span.Length < 2 || span[0] != '\'')
            return false;

        var builder = new StringBuilder(span.Length - 1);

        for (var index = 1; index < span.Length; index++)
        {
            if (span[index] != '\'')
            {
                builder.Append(span[index]);

                continue;
            }

            // A doubled quote is an escaped quote: 'O''HARA' yields O'HARA.
            if (index + 1 < span.Length && span[index + 1] == '\'')
            {
                builder.Append('\'');
                index++;

                continue;
            }

            // Anything after the closing quote is ignored.
            text = builder.ToString().TrimEnd(' ');

            return true;
        }

        // A missing closing quote still yields the text up to the end, with trailing blanks
        // stripped.
        text = builder.ToString().TrimEnd(' ');

        return true;
    }
}

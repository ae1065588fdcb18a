using System.Globalization;
using System.Text;

namespace SytaRio.Services;

internal static class SearchStoredDate
{
    // Date-only forms and timestamp forms accepted for stored capture dates.
    private static readonly string[] DateOnlyFormats = ["yyyy:MM:dd", "dd.MM.yyyy", "yyyy-MM-dd"];
    private static readonly string[] StampFormats =
        ["yyyy:MM:dd HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss"];

    internal static bool TryRead(string? value, out DateTime moment, out bool hasTime)
    {
        moment = default;
        hasTime = false;
        var text = value ?? string.Empty;
        // Null and empty input are both rejected before any format is tried.
        if (text.Length == 0) return false;

        // The packed key form is checked first. A packed key without a time part is a date-only capture.
        if (TryReadPacked(text, out moment, out hasTime)) return true;

        // Date-only forms first, so that they are reported without a time.
        if (DateTime.TryParseExact(text, DateOnlyFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out moment))
        {
            hasTime = false;
            return true;
        }

        if (DateTime.TryParseExact(text, StampFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out moment))
        {
            hasTime = true;
            return true;
        }

        // Zoned stamps come last, for example "2024-01-05T13:45:00+01:00", read as the local clock
        // time.
        return TryReadZoned(text, out moment, out hasTime);
    }

    // A 19-character stamp followed by 'Z' or a signed offset; the zone is checked for shape but not applied.
    private static bool TryReadZoned(string text, out DateTime moment, out bool hasTime)
    {
        moment = default;
        hasTime = false;
        // The stamp itself is 19 characters, so at least one zone character must follow.
        if (text.Length < 20) return false;
        if (!IsZoneShape(text[19..])) return false;
        if (!DateTime.TryParseExact(text[..19], "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out moment))
        {
            return false;
        }

        hasTime = true;
        return true;
    }

    private static bool IsZoneShape(string zone) => zone switch
    {
        "Z" => true,
        { Length: 6 } => zone[0] is '+' or '-' && char.IsAsciiDigit(zone[1]) && char.IsAsciiDigit(zone[2])
                         && zone[3] == ':' && char.IsAsciiDigit(zone[4]) && char.IsAsciiDigit(zone[5]),
        { Length: 5 } => zone[0] is '+' or '-' && zone[1..].All(char.IsAsciiDigit),
        _ => false
    };

    // yyyyMMdd|[HHmmss[±HHMM]]; the offset is checked for shape but not applied.
    private static bool TryReadPacked(string text, out DateTime moment, out bool hasTime)
    {
        moment = default;
        hasTime = false;
        // Character 8 must be the separator, so the date part is always exactly eight digits.
        if (text.Length < 9 || text[8] != '|') return false;

        var date = text[..8];
        var rest = text[9..];
        if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
        {
            return false;
        }

        if (rest.Length == 0)
        {
            moment = DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);
            return true;
        }

        // The time part is either six digits or six digits plus a five-character signed offset.
        if (rest.Length != 6 && rest.Length != 11) return false;

        if (rest.Length == 11 && (rest[6] is not ('+' or '-') || !rest[7..].All(char.IsAsciiDigit))) return false;

        if (!DateTime.TryParseExact(date + rest[..6], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out moment))
        {
            return false;
        }

        hasTime = true;
        return true;
    }
}

internal static class SearchStoredNumber
{
    // Literals with more significant digits than a double holds exactly are not read.
    internal const int MaxSignificantDigits = 15;

    // Numerator and denominator parts are only reported below this limit.
    internal const long ExactPartLimit = 2147483648L;
    internal const int MaxExactDecimals = 9;

    internal static bool TryRead(string? value, out double number)
        => TryRead(value, out number, out _, out _);

    /// <summary>
    /// Parses a stored numeric value, optionally prefixed <c>F/</c> or suffixed <c> mm</c> or <c> s</c>. A rational such as <c>1/8000</c>
    /// yields its quotient and, when both parts are small enough, the exact pair; a plain decimal yields the pair digits / 10^decimals.
    /// A zero divisor is not read.
    /// </summary>
    internal static bool TryRead(string? value, out double number, out long? numerator, out long? denominator)
    {
        number = 0;
        numerator = null;
        denominator = null;
        var text = Unwrap(value ?? string.Empty);

        var slash = text.IndexOf('/');
        if (slash < 0)
        {
            if (!IsPlain(text, allowPoint: true, allowSign: true, out var digits, out var decimals)
                || !TryParseFinite(text, out number))
            {
                return false;
            }

            // Example: "2.50" gives digits "250" and 2 decimals, so the pair is 250/100; more than
            // nine decimals yields only the number.
            if (decimals <= MaxExactDecimals
                && TryExactInteger(digits, text[0] == '-', out var whole))
            {
                numerator = whole;
                denominator = PowerOfTen(decimals);
            }

            return true;
        }

        var dividend = text[..slash];
        var divisor = text[(slash + 1)..];
        if (!IsPlain(dividend, allowPoint: false, allowSign: true, out var dividendDigits, out _)
            || !IsPlain(divisor, allowPoint: false, allowSign: false, out var divisorDigits, out _)
            || !TryParseFinite(dividend, out var upper)
            || !TryParseFinite(divisor, out var lower)
            || lower == 0)
        {
            return false;
        }

        // Dividing can still overflow even when both parts are finite, which the next check
        // rejects.
        number = upper / lower;
        if (!double.IsFinite(number)) return false;

        // Example: "1/8000" gives 0.000125 and the pair 1/8000; a part at or above 2^31 leaves the
        // pair null.
        if (TryExactInteger(dividendDigits, dividend[0] == '-', out var upperPart)
            && TryExactInteger(divisorDigits, false, out var lowerPart))
        {
            numerator = upperPart;
            denominator = lowerPart;
        }

        return true;
    }

    private static string Unwrap(string text)
    {
        // The F/ prefix is stripped before the suffix, so "F/2.8" reads as 2.8 and "50 mm" as 50.
        if (text.Length >= 2 && text[0] is 'F' or 'f' && text[1] == '/') text = text[2..];
        if (text.EndsWith(" mm", StringComparison.Ordinal)) return text[..^3];
        if (text.EndsWith(" s", StringComparison.Ordinal)) return text[..^2];
        return text;
    }

    /// <summary>
    /// Accepts digits, at most one point where allowed and an optional leading sign where allowed; collects the digits and counts the decimals.
    /// </summary>
    private static bool IsPlain(
        string text, bool allowPoint, bool allowSign, out string digits, out int decimals)
    {
        digits = string.Empty;
        decimals = 0;
        var collected = new StringBuilder(text.Length);
        var significant = 0;
        var points = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character is >= '0' and <= '9')
            {
                collected.Append(character);
                if (points > 0) decimals++;
                // Leading zeros do not count as significant, so "0.0001" counts one significant
                // digit.
                if (significant > 0 || character != '0') significant++;
            }
            else if (character == '.' && allowPoint)
            {
                points++;
            }
            else if (character is '+' or '-' && allowSign && index == 0)
            {
            }
            else
            {
                return false;
            }
        }

        // A lone sign or point has no digits and is rejected, as is a second point.
        if (collected.Length == 0 || points > 1 || significant > MaxSignificantDigits) return false;
        digits = collected.ToString();
        return true;
    }

    private static bool TryParseFinite(string text, out double number)
        => double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
               CultureInfo.InvariantCulture, out number)
           && double.IsFinite(number);

    private static bool TryExactInteger(string digits, bool negative, out long value)
    {
        // The digit count is capped at 15 significant digits, so this parse cannot overflow a
        // long.
        value = long.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
        if (value >= ExactPartLimit) return false;
        if (negative) value = -value;
        return true;
    }

    private static long PowerOfTen(int exponent)
    {
        var power = 1L;
        for (var step = 0; step < exponent; step++) power *= 10;
        return power;
    }
}

internal static class SearchTermText
{
    /// <summary>
    /// Keywords are matched with case, so only the upper-case forms are treated as operators and
    /// need quoting.
    /// </summary>
    private static readonly HashSet<string> FullTextKeywords = new(StringComparer.Ordinal) { "AND", "OR", "NOT", "NEAR" };

    /// <summary>
    /// A term can stand unquoted when it is not a full-text keyword and holds only letters, digits and underscores.
    /// </summary>
    internal static bool CanStandUnquoted(string term)
    {
        if (string.IsNullOrEmpty(term) || FullTextKeywords.Contains(term)) return false;
        return term.All(character => char.IsLetterOrDigit(character) || character == '_');
    }
}

/*
 * Cleans hardware identifiers and display strings. NormalizeIdentifier removes every whitespace
 * character, uppercases the result and returns null for blanks or placeholder values.
 * IsInvalidIdentifier finds placeholders by reducing the text to letters and digits and checking
 * it against a token set, all-zero or all-F runs, and the empty GUID. NormalizeDisplayValue trims
 * the text and collapses each run of whitespace into one space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SytaRio.Services.SystemDiagnostics.Utilities;

internal static class NormalizationHelper
{
    /// <summary>
    /// Compared against the letters-and-digits form, so "To Be Filled By O.E.M." reduces to
    /// TOBEFILLEDBYOEM and matches, and the empty entry catches inputs such as "---".
    /// </summary>
    private static readonly HashSet<string> InvalidIdentifierTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        string.Empty,
        "NULL",
        "NONE",
        "UNKNOWN",
        "TOBEFILLEDBYOEM",
        "DEFAULTSTRING",
        "SYSTEMSERIALNUMBER",
        "NOTSPECIFIED",
        "NOTAPPLICABLE",
        "O.E.M.",
        "OEM"
    };

    public static string? NormalizeIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string text = value.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        // For example, " abc 12 " becomes "ABC12".
        string upper = new(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        upper = upper.ToUpperInvariant();
        if (upper.Length == 0)
        {
            return null;
        }

        if (IsInvalidIdentifier(upper))
        {
            return null;
        }

        return upper;
    }

    public static string? NormalizeDisplayValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var sb = new StringBuilder(value.Length);
        bool previousWasSpace = false;
        string text = value.Trim();
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            bool isSpace = char.IsWhiteSpace(ch);
            if (isSpace)
            {
                // Only the first whitespace character of a run is written, as a plain space; for
                // example, "a \t b" becomes "a b".
                if (!previousWasSpace)
                {
                    sb.Append(' ');
                    previousWasSpace = true;
                }
            }
            else
            {
                sb.Append(ch);
                previousWasSpace = false;
            }
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    public static bool IsInvalidIdentifier(string normalizedIdentifier)
    {
        if (string.IsNullOrWhiteSpace(normalizedIdentifier))
        {
            return true;
        }

        string upper = normalizedIdentifier.Trim();
        string comparisonText = CollapseForComparison(upper);
        if (InvalidIdentifierTokens.Contains(comparisonText))
        {
            return true;
        }

        // For example, "0000-0000" reduces to "00000000" and is rejected, as is "FFFFFFFF".
        if (comparisonText.Length > 0 && comparisonText.All(ch => ch == '0'))
        {
            return true;
        }

        if (comparisonText.Length > 0 && comparisonText.All(ch => ch == 'F'))
        {
            return true;
        }

        // Parses the text as given, not the reduced form, so a dashed or braced empty GUID is
        // rejected here.
        if (System.Guid.TryParse(normalizedIdentifier, out var guid) && guid == System.Guid.Empty)
        {
            return true;
        }

        string noDashes = comparisonText.Replace("-", string.Empty, StringComparison.Ordinal);
        if (noDashes.Length == 32 && noDashes.All(ch => ch == '0'))
        {
            return true;
        }

        if (noDashes.Length == 32 && noDashes.All(ch => ch == 'F'))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// For example, "Not Specified" becomes "NOTSPECIFIED".
    /// </summary>
    public static string CollapseForComparison(string value) =>
        new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}

/*
 * Resolves loosely written primary-category input to one of fifteen fixed options, each with a
 * three-letter code, a display name and a subject code. NormalizeCode is the single resolver: it
 * tries an exact code, then a display-name match, then keeps a short all-letter value as it is.
 * The display and subject lookups all pass through it first, so they accept the same loose input.
 */
namespace SytaRio.Core.Models;

public sealed record AttributionPrimaryCategoryOption(
    string Code,
    string DisplayName,
    string SubjectNewsCode)
{
    public string DisplayText => $"{DisplayName} ({Code})";

    public override string ToString() => DisplayText;
}

public static class AttributionPrimaryCategoryCatalog
{
    /// <summary>
    /// List order matters: when fuzzy matching finds several options in one input, the earliest one
    /// here is chosen.
    /// </summary>
    private static readonly IReadOnlyList<AttributionPrimaryCategoryOption> CategoryOptions =
    [
        new("ACE", "Arts, Culture and Entertainment", "01000000"),
        new("CLJ", "Crime, Law and Justice", "02000000"),
        new("DIS", "Disaster and Accident", "03000000"),
        new("FIN", "Economy, Business and Finance", "04000000"),
        new("EDU", "Education", "05000000"),
        new("EVN", "Environmental Issue", "06000000"),
        new("HTH", "Health", "07000000"),
        new("HUM", "Human Interest", "08000000"),
        new("LAB", "Labour", "09000000"),
        new("LIF", "Lifestyle and Leisure", "10000000"),
        new("POL", "Politics", "11000000"),
        new("REL", "Religion and Belief", "12000000"),
        new("SCI", "Science and Technology", "13000000"),
        new("SOI", "Social Issue", "14000000"),
        new("SPO", "Sport", "15000000")
    ];

    /// <summary>
    /// Both dictionaries are built once, at type initialization; a duplicate code or a duplicate
    /// canonical name would make ToDictionary throw there.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AttributionPrimaryCategoryOption> OptionsByCode =
        CategoryOptions.ToDictionary(option => option.Code, option => option, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are canonical forms, so "Arts, Culture &amp; Entertainment" and "arts culture and
    /// entertainment" both reach ARTS CULTURE AND ENTERTAINMENT.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AttributionPrimaryCategoryOption> OptionsByDisplayName =
        CategoryOptions.ToDictionary(option => Canonicalize(option.DisplayName), option => option, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<AttributionPrimaryCategoryOption> Options => CategoryOptions;

    public static string NormalizeCode(string? value)
    {
        var normalized = NormalizeText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (OptionsByCode.TryGetValue(normalized, out var option))
        {
            return option.Code;
        }

        var matched = TryMatchDisplayName(normalized);
        if (!string.IsNullOrWhiteSpace(matched))
        {
            return matched;
        }

        // Preserve only valid-looking category codes rather than inventing a new canonical value.
        if (normalized.Length <= 3 && normalized.All(char.IsLetter))
        {
            // An unlisted value such as "xyz" comes back as "XYZ", while "topic" (five letters) or
            // "A1" (not all letters) yields empty.
            return normalized.ToUpperInvariant();
        }

        return string.Empty;
    }

    public static string GetDisplayName(string? code)
    {
        var normalized = NormalizeText(code);
        var canonical = NormalizeCode(code);
        if (string.IsNullOrWhiteSpace(canonical))
        {
            // With no canonical code, the whitespace-collapsed input is returned rather than
            // empty, so "Some   topic" displays as "Some topic".
            return normalized;
        }

        // An accepted but unlisted code such as "XYZ" has no option, so the code itself is shown.
        return OptionsByCode.TryGetValue(canonical, out var option)
            ? option.DisplayName
            : canonical;
    }

    public static string GetDisplayText(string? code)
    {
        var normalized = NormalizeText(code);
        var canonical = NormalizeCode(code);
        if (string.IsNullOrWhiteSpace(canonical))
        {
            return normalized;
        }

        return OptionsByCode.TryGetValue(canonical, out var option)
            ? option.DisplayText
            : canonical;
    }

    public static string? GetSubjectNewsCode(string? code)
    {
        var canonical = NormalizeCode(code);
        if (string.IsNullOrWhiteSpace(canonical))
        {
            // Null rather than empty means no subject code, and accepted unlisted codes get null
            // too.
            return null;
        }

        return OptionsByCode.TryGetValue(canonical, out var option)
            ? option.SubjectNewsCode
            : null;
    }

    private static string? TryMatchDisplayName(string normalized)
    {
        var canonicalInput = Canonicalize(normalized);
        if (OptionsByDisplayName.TryGetValue(canonicalInput, out var direct))
        {
            return direct.Code;
        }

        // The first option in list order wins when the input contains a canonical name anywhere
        // inside it, or a code as a whole word.
        foreach (var option in CategoryOptions)
        {
            // The name test is a substring test, so "mental healthcare" yields HTH. The code test
            // splits on spaces after hyphens have become spaces, so "sci-fi" becomes SCI FI and
            // yields SCI.
            if (canonicalInput.Contains(Canonicalize(option.DisplayName), StringComparison.OrdinalIgnoreCase) ||
                canonicalInput.Split(' ').Contains(option.Code, StringComparer.OrdinalIgnoreCase))
            {
                return option.Code;
            }
        }

        return null;
    }

    private static string NormalizeText(string? value)
    {
        // A null separator array splits on any whitespace, so tabs and runs of spaces collapse to
        // single spaces.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(' ', value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static string Canonicalize(string value)
    {
        var normalized = NormalizeText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Ampersands become "and", commas and parentheses are dropped and hyphens become spaces
        // before upper-casing, so punctuation differences do not block a match.
        return normalized
            .Replace("&", "and", StringComparison.OrdinalIgnoreCase)
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .Replace("(", string.Empty, StringComparison.Ordinal)
            .Replace(")", string.Empty, StringComparison.Ordinal)
            .Replace("-", " ", StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
    }
}

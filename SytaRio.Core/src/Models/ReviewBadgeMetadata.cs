/*
 * Converts review badge codes between free text and one canonical form. Normalize accepts only the
 * four known codes, after trimming and upper-casing. Parse splits a stored value and keeps only
 * accepted codes. Format writes a set back as a semicolon-joined string.
 */
using System.Linq;

namespace SytaRio.Core.Models;

/// <summary>
/// Application-owned review markers, persisted as app metadata under a single tag key.
/// The codes are PO, PC, PI, and RN; parsing and formatting keep them exact-code and
/// in a stable order.
/// </summary>
public static class ReviewBadgeMetadata
{
    public const string AppMetadataTagKey = "ReviewBadges";
    public const string PossibleOutOfFocusIssue = "PO";
    public const string PossibleCorrectableCompositionIssue = "PC";
    public const string PossibleInvalidCompositionIssue = "PI";
    public const string RetouchSuggested = "RN";

    /// <summary>
    /// The order of this array sets the order of Format's output.
    /// </summary>
    private static readonly string[] OrderedCodes =
        [PossibleOutOfFocusIssue, PossibleCorrectableCompositionIssue, PossibleInvalidCompositionIssue, RetouchSuggested];

    public static IReadOnlyList<string> Codes => OrderedCodes;

    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var normalized = code.Trim().ToUpperInvariant();
        // For example, " pc " gives "PC", and "XX" gives null.
        return OrderedCodes.Contains(normalized, StringComparer.Ordinal) ? normalized : null;
    }

    public static HashSet<string> Parse(string? value)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(value)) return result;
        // With these separators, "po, rn|PC" parses to {PO, RN, PC}, and unknown codes are
        // dropped.
        var parts = value.Split([';', ',', ' ', '|'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            var normalized = Normalize(part);
            if (normalized != null) result.Add(normalized);
        }
        return result;
    }

    public static string Format(IEnumerable<string> codes)
    {
        var set = new HashSet<string>(codes.Select(Normalize).OfType<string>(), StringComparer.Ordinal);
        // Walking OrderedCodes gives a fixed order with no duplicates, and no valid codes give an
        // empty string.
        return string.Join(';', OrderedCodes.Where(set.Contains));
    }
}

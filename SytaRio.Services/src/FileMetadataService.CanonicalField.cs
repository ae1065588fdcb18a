/*
 * Reduces a metadata tag's text to one canonical string so that equal values compare equal. It
 * trims the text, applies NFC normalisation and unifies line endings, then applies per-tag rules
 * for lists and dates.
 */
using System.Linq;
using System.Text;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    internal static string? CanonicalFieldValue(string tagKey, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var s = value.Trim().Normalize(NormalizationForm.FormC);
        // CRLF is replaced before any lone CR, so "a\r\nb" becomes "a\nb" rather than gaining two
        // newlines.
        if (s.Contains('\r'))
            s = s.Replace("\r\n", "\n").Replace('\r', '\n');

        switch (tagKey)
        {
            case "Keywords":
            case "XPKeywords":
                // Duplicates that differ only by case keep their first spelling, and sorting makes
                // source order irrelevant.
                var keywords = SplitMultiValueText(s)
                    .Select(static keyword => keyword.Normalize(NormalizationForm.FormC))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(static keyword => keyword, StringComparer.OrdinalIgnoreCase)!
                    .ToList();
                return keywords.Count > 0 ? string.Join("; ", keywords) : null;

            case "Byline":
            case "SupplementalCategories":
            case "SubjectReference":
                // Unlike keywords, these keep their source order and duplicates, and only empty
                // entries are dropped, so "a;; b" becomes "a; b".
                var parts = s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                return parts.Count > 0 ? string.Join("; ", parts) : null;

            case "Category":
                return s;

            case "DateTime" or "DateTimeOriginal" or "CreatedDateTime" or "ReleaseDateTime" or "DateTimeDigitized":
                // If the date normaliser returns null, the trimmed text is kept unchanged.
                return CanonicalDate(s);

            default:
                return s;
        }
    }

    /// <summary>A date in the one form every reader's text of it normalises to.</summary>
    private static string CanonicalDate(string s) => NormalizeMetadataDateTimeForXmp(s) ?? s;
}

/*
 * Maps a GPU adapter name and an optional compatibility string to a vendor label. It matches whole
 * words in uppercase and checks vendors in a fixed order, so the first match wins and anything
 * unmatched is "Other".
 */
using System.Linq;

namespace SytaRio.Services.SystemDiagnostics.Utilities;

internal static class GpuVendorClassifier
{
    public static string Classify(string name, string? adapterCompatibility = null)
    {
        string value = $"{adapterCompatibility} {name}".ToUpperInvariant();

        if (ContainsWord(value, "NVIDIA")) return "NVIDIA";
        // "ADVANCED MICRO DEVICES" is matched as a plain substring; the others need word
        // boundaries, so "INTELLIGENT" does not count as INTEL.
        if (ContainsWord(value, "AMD") || ContainsWord(value, "ATI") || ContainsWord(value, "RADEON") || value.Contains("ADVANCED MICRO DEVICES", System.StringComparison.Ordinal)) return "AMD";
        if (ContainsWord(value, "INTEL")) return "Intel";
        if (ContainsWord(value, "APPLE")) return "Apple";
        if (ContainsWord(value, "MICROSOFT")) return "Microsoft";

        return "Other";
    }

    private static bool ContainsWord(string haystack, string token)
    {
        int index = 0;
        while ((index = haystack.IndexOf(token, index, System.StringComparison.Ordinal)) >= 0)
        {
            // Any non-letter, non-digit character is a boundary, so "AMD-" counts as a match.
            bool wordStart = index == 0 || !char.IsLetterOrDigit(haystack[index - 1]);
            int end = index + token.Length;
            bool wordEnd = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
            if (wordStart && wordEnd)
            {
                return true;
            }
            // Resumes one character past a rejected hit so that later occurrences are still
            // checked.
            index++;
        }
        return false;
    }
}

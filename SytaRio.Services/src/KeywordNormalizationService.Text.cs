using System.Text.RegularExpressions;

namespace SytaRio.Services;

public sealed partial class KeywordNormalizationService
{
    /// <summary>
    /// The one keyword form every stage compares by: lower-case, runs of whitespace collapsed to
    /// one space, and whitespace or punctuation trimmed from both ends, so " Blue  Sky!" becomes
    /// "blue sky". Inner punctuation ("t-shirt", "rock'n'roll") stays. Null or blank gives "".
    /// </summary>
    public static string NormalizeKeywordText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var start = 0;
        var end = text.Length - 1;
        while (start <= end && IsOuterTrimChar(text[start]))
        {
            start++;
        }

        while (end >= start && IsOuterTrimChar(text[end]))
        {
            end--;
        }

        if (start > end)
        {
            return string.Empty;
        }

        return WhitespaceRun().Replace(text[start..(end + 1)], " ").ToLowerInvariant();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRun();
}

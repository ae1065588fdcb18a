/*
 * Turns a file path into context fragments taken from its name. The extension is dropped, and runs
 * of whitespace, underscores and hyphens become single spaces. The whole normalized phrase is
 * offered first at confidence 0.78, then each remaining word at 0.72. Values are rejected when
 * they match a camera-style sequence pattern, appear in the ignore list, or contain no letter. One
 * case-insensitive set shared by both stages stops a word equal to the whole phrase from being
 * added twice.
 */
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class FileNameContextService : IFileNameContextService
{
    private static readonly Regex SeparatorRegex = new(@"[\s_\-]+", RegexOptions.Compiled);
    /// <summary>
    /// Anchored at both ends, so only a whole value like "IMG_0042" matches. Because the optional
    /// separator class includes whitespace, a normalized phrase like "IMG 0042" still matches.
    /// </summary>
    private static readonly Regex SequenceSuffixRegex = new(@"^(?:img|dsc|pxl|mvimg|wa|imgp|pano)[\s_\-]*\d+$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Catches 2–6 letters followed directly by three or more digits, e.g. "abc123", even without a
    /// known prefix.
    /// </summary>
    private static readonly Regex CameraSequenceRegex = new(@"^[a-z]{2,6}\d{3,}$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The phrase check compares the whole phrase against this list, so "final copy" survives as a
    /// phrase while both of its words are dropped.
    /// </summary>
    private static readonly HashSet<string> IgnoredTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "copy",
        "edited",
        "edit",
        "export",
        "final",
        "image",
        "images",
        "img",
        "jpeg",
        "jpg",
        "heic",
        "png",
        "raw",
        "scan",
        "shot",
        "snapshot",
        "untitled",
        "version",
        "v2",
        "v3"
    };

    public Task<IReadOnlyList<ContextFragment>> ExtractAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ct.ThrowIfCancellationRequested();

        var stem = Path.GetFileNameWithoutExtension(filePath);
        // A name such as ".hidden" has an empty stem, which yields an empty list.
        if (string.IsNullOrWhiteSpace(stem))
            return Task.FromResult<IReadOnlyList<ContextFragment>>([]);

        var fragments = new List<ContextFragment>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddFragment(string text, double confidence)
        {
            if (!seen.Add(text))
                return;

            fragments.Add(new ContextFragment
            {
                Source = ContextSourceType.FileName,
                Text = text,
                Weight = 0,
                Confidence = confidence
            });
        }

        var normalizedPhrase = NormalizePhrase(stem);
        if (IsMeaningfulPhrase(normalizedPhrase))
            AddFragment(normalizedPhrase, 0.78);

        foreach (var token in SplitTokens(stem))
        {
            if (!IsMeaningfulToken(token))
                continue;

            // With stem "beach", the word equals the phrase already added, so only the 0.78
            // fragment remains.
            if (!seen.Add(token))
                continue;

            fragments.Add(new ContextFragment
            {
                Source = ContextSourceType.FileName,
                Text = token,
                Weight = 0,
                Confidence = 0.72
            });
        }

        return Task.FromResult<IReadOnlyList<ContextFragment>>(fragments);
    }

    private static IEnumerable<string> SplitTokens(string value)
    {
        // The separators are already collapsed to single spaces, so splitting on a space yields
        // the words.
        return NormalizePhrase(value)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static token => token.Trim());
    }

    private static string NormalizePhrase(string value)
    {
        return SeparatorRegex.Replace(value.Trim(), " ");
    }

    private static bool IsMeaningfulPhrase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (SequenceSuffixRegex.IsMatch(value))
            return false;

        if (CameraSequenceRegex.IsMatch(value))
            return false;

        if (IgnoredTokens.Contains(value.Trim()))
            return false;

        // A purely numeric phrase like "2024" fails here, while "trip 2024" passes.
        return value.Any(char.IsLetter) && value.Any(c => !char.IsDigit(c));
    }

    private static bool IsMeaningfulToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var token = value.Trim();
        // Single characters such as "a" are dropped before the list and pattern checks.
        if (token.Length < 2)
            return false;

        if (IgnoredTokens.Contains(token))
            return false;

        if (SequenceSuffixRegex.IsMatch(token))
            return false;

        if (CameraSequenceRegex.IsMatch(token))
            return false;

        return token.Any(char.IsLetter) && token.Any(c => !char.IsDigit(c));
    }
}

/*
 * Deduplicates and prunes context fragments. Useful fragments are first ranked by weight,
 * confidence, source priority and text, then walked in that order, so the first fragment kept for
 * a piece of content is the strongest form of it. Each candidate is canonicalized and dropped if
 * its canonical text matches one already kept, or if a kept fragment from the same source already
 * covers it. The result holds the original fragment objects in ranking order.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System.Text.RegularExpressions;

namespace SytaRio.Services;

/// <summary>
/// Merges context fragments after safety filtering and before prompt building.
/// </summary>
public sealed class ContextMergeService : IContextMergeService
{
    /// <summary>
    /// Collapses each whitespace run, including tabs and newlines, to one space during
    /// canonicalization.
    /// </summary>
    private static readonly Regex MultiSpaceRegex = new("\\s+", RegexOptions.Compiled);
    /// <summary>
    /// Stripped only from the ends of a value, so inner punctuation stays, while "Paris!" and
    /// "(Paris)" both canonicalize to "paris".
    /// </summary>
    private static readonly char[] EdgeTrimChars =
    {
        ',', '.', ';', ':', '-', '!', '?', '"', '\'', '(', ')', '[', ']', '{', '}'
    };

    /// <inheritdoc />
    public Task<IReadOnlyList<ContextFragment>> MergeAsync(
        IReadOnlyList<ContextFragment> fragments,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fragments);
        ct.ThrowIfCancellationRequested();

        if (fragments.Count == 0)
            return Task.FromResult<IReadOnlyList<ContextFragment>>(Array.Empty<ContextFragment>());

        // Order decides which fragment survives: later fragments are tested against earlier kept
        // ones, so a heavier fragment beats a lighter duplicate, with confidence, then source
        // priority, then case-insensitive text breaking ties.
        List<ContextFragment> ordered = fragments
            .Where(fragment => fragment.HasUsefulContent)
            .OrderByDescending(fragment => fragment.Weight)
            .ThenByDescending(fragment => fragment.Confidence)
            .ThenBy(fragment => GetSourceOrder(fragment.Source))
            .ThenBy(fragment => fragment.Text, StringComparer.OrdinalIgnoreCase)
            .ToList();

        List<(ContextFragment Fragment, string Canonical)> merged = new();

        foreach (ContextFragment fragment in ordered)
        {
            string canonical = Canonicalize(fragment.Text);
            // Text made only of whitespace and edge punctuation canonicalizes to empty and is
            // skipped.
            if (string.IsNullOrWhiteSpace(canonical))
                continue;

            // This exact-match check spans all sources, unlike the redundancy check below, which
            // compares only within one source.
            bool duplicateExists = merged.Any(existing =>
                string.Equals(existing.Canonical, canonical, StringComparison.OrdinalIgnoreCase));
            if (duplicateExists)
                continue;

            bool redundantWithStrongerSameSource = IsRedundantAgainstMerged(fragment, canonical, merged);
            if (redundantWithStrongerSameSource)
                continue;

            merged.Add((fragment, canonical));
        }

        return Task.FromResult<IReadOnlyList<ContextFragment>>(
            merged.Select(entry => entry.Fragment).ToArray());
    }

    /// <summary>
    /// True when a kept fragment of the same source covers the candidate, either by containing it
    /// as a whole phrase or, for a one-word candidate, as one of its space-separated words.
    /// </summary>
    private static bool IsRedundantAgainstMerged(
        ContextFragment candidate,
        string candidateCanonical,
        IReadOnlyList<(ContextFragment Fragment, string Canonical)> merged)
    {
        foreach ((ContextFragment mergedFragment, string mergedCanonical) in merged)
        {
            if (candidate.Source != mergedFragment.Source)
                continue;

            // Prefer longer semantic form, e.g. near Paris over Paris.
            if (ContainsWholePhrase(mergedCanonical, candidateCanonical))
                return true;

            if (IsSingleToken(candidateCanonical) && ContainsWholeToken(mergedCanonical, candidateCanonical))
                return true;

            // Applies only when both values start with "near " and name the same remainder.
            if (TryGetGeoBase(mergedCanonical, out string? mergedBase)
                && TryGetGeoBase(candidateCanonical, out string? candidateBase)
                && string.Equals(mergedBase, candidateBase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lower values sort first, so user text outranks OCR and the rest, and unlisted sources sort
    /// last.
    /// </summary>
    private static int GetSourceOrder(ContextSourceType source) => source switch
    {
        ContextSourceType.User => 0,
        ContextSourceType.Ocr => 1,
        ContextSourceType.Barcode => 2,
        ContextSourceType.Vision => 3,
        ContextSourceType.Stars => 4,
        ContextSourceType.Location => 5,
        ContextSourceType.Exif => 6,
        _ => 7
    };

    private static bool TryGetGeoBase(string value, out string? baseValue)
    {
        baseValue = value;

        if (value.StartsWith("near ", StringComparison.OrdinalIgnoreCase))
        {
            baseValue = value[5..].Trim();
            return true;
        }

        return false;
    }

    private static bool ContainsWholePhrase(string fullText, string phrase)
    {
        // A phrase at least as long as the text cannot be strictly contained in it, so equal texts
        // are left to the duplicate check.
        if (fullText.Length <= phrase.Length)
            return false;

        // The phrase must sit on word boundaries, so "art" does not match inside "party".
        return Regex.IsMatch(
            fullText,
            $@"(?<!\w){Regex.Escape(phrase)}(?!\w)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static bool ContainsWholeToken(string fullText, string token)
    {
        return fullText.Split(
                ' ',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(part => string.Equals(part, token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Canonical text has only single spaces, so no space means one word.
    /// </summary>
    private static bool IsSingleToken(string value) => value.IndexOf(' ') < 0;

    /// <summary>
    /// Example: "  Near   Paris. " is trimmed to "Near   Paris.", loses the edge period, collapses
    /// to "Near Paris" and returns "near paris".
    /// </summary>
    private static string Canonicalize(string value)
    {
        string canonical = value.Trim();
        if (canonical.Length == 0)
            return string.Empty;

        canonical = canonical.Trim(EdgeTrimChars);
        canonical = MultiSpaceRegex.Replace(canonical, " ");
        return canonical.ToLowerInvariant();
    }
}

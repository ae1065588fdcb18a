/*
 * Cleans a list of generated keywords into a capped, lowercased, de-duplicated list and reports
 * what was removed. Sanitize streams raw strings through ExpandCandidates, which splits on
 * separators and optionally into words, and then through NormalizeDisplayKeyword, which rejects
 * markers, structured-field debris and long phrases. CanonicalizeKeyword and StemToken then build
 * a comparison key, and HasNearDuplicate checks it against the keys already kept. When too few
 * survive, words from the title and headline pass through the same steps and share the seen sets,
 * so nothing already kept or seen returns. The counts gathered along the way land in a
 * KeywordSanitizationResult.
 */
using System.Text.RegularExpressions;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class KeywordSanitizer
{
    /// <summary>
    /// Strips any run of list bullets or numbering from the start, so "1. - sunset" and "2) beach"
    /// become "sunset" and "beach".
    /// </summary>
    private static readonly Regex LeadingMarkerRegex = new(@"^(?:[-*]\s*|\d+[\.\)]\s*)+", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches anything other than letters, decimal digits, whitespace and hyphens; callers replace
    /// such runs with a space before comparing words.
    /// </summary>
    private static readonly Regex NonCanonicalCharsRegex = new(@"[^\p{L}\p{Nd}\s-]+", RegexOptions.Compiled);
    /// <summary>
    /// Catches field labels as a structured response writes them, such as "title": or keywords:, at
    /// the start or after a space, bracket, brace, comma or parenthesis, with optional quotes; any
    /// match rejects the whole candidate.
    /// </summary>
    private static readonly Regex StructuredFieldArtifactRegex = new(
        @"(?ix)
        (?:^|[\s\[{,(])
        [""'`]*\s*
        (title|headline|description|keywords?|categories|category|primarycategorycode|primarycategory|supplementalcategories|json)
        \s*[""'`]*\s*:\s*",
        RegexOptions.Compiled);
    private static readonly Regex JsonFenceRegex = new(@"(?i)```(?:json)?", RegexOptions.Compiled);

    /// <summary>
    /// Stripped from both ends of each candidate and fallback word, so punctuation left over from
    /// lists, quotes or brackets does not produce a separate key.
    /// </summary>
    private static readonly char[] TrimChars =
    {
        ' ', '\t', '\r', '\n', ',', ';', '.', ':', '!', '?', '"', '\'', '`', '(', ')', '[', ']', '{', '}', '<', '>', '|', '#'
    };

    /// <summary>
    /// Canonical keys that are dropped as noise; this check runs after the exact-duplicate check
    /// and ignores case.
    /// </summary>
    private static readonly HashSet<string> NoiseKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "keyword",
        "keywords",
        "none",
        "n/a",
        "null",
        "title",
        "headline",
        "description",
        "json",
        "category",
        "categories",
        "primarycategory",
        "primarycategorycode",
        "supplementalcategories",
        "tag",
        "tags"
    };

    /// <summary>
    /// Field names that mark a candidate as leftover structure when one is the first word or when
    /// two or more appear anywhere.
    /// </summary>
    private static readonly HashSet<string> ArtifactTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "title",
        "headline",
        "description",
        "keyword",
        "keywords",
        "category",
        "categories",
        "primarycategory",
        "primarycategorycode",
        "supplementalcategories",
        "json"
    };

    /// <summary>
    /// Used only to skip title and headline words in the fallback.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a",
        "an",
        "and",
        "at",
        "by",
        "for",
        "from",
        "in",
        "into",
        "of",
        "on",
        "or",
        "the",
        "to",
        "with"
    };

    /// <summary>
    /// Keeps at most EffectiveKeywordsCount keywords, in input order. Each candidate is
    /// deduplicated first on its lowercased display form and then on its stemmed canonical form, so
    /// "mountains" after "mountain" counts as a near duplicate, not an exact one. A string that
    /// fails normalization or is a noise word counts as noise.
    /// </summary>
    public KeywordSanitizationResult Sanitize(
        IEnumerable<string>? keywords,
        AttributionPromptSettings settings,
        string? title = null,
        string? headline = null)
    {
        var inputCount = keywords is null ? 0 : keywords.Count();
        var targetCount = settings.EffectiveKeywordsCount;
        // The title and headline fallback starts only below this floor: a target of 25 gives a
        // floor of 10, and a target of 5 gives 5.
        var minimumCount = Math.Min(10, targetCount);
        var sanitized = new List<string>(targetCount);
        var seenCanonical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenDisplay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var removedNoiseCount = 0;
        var removedExactDuplicateCount = 0;
        var removedNearDuplicateCount = 0;

        foreach (var candidate in ExpandCandidates(keywords, settings.SingleWordKeywordsOnly))
        {
            if (sanitized.Count >= targetCount)
            {
                break;
            }

            var normalized = NormalizeDisplayKeyword(candidate);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                removedNoiseCount++;
                continue;
            }

            var exactKey = normalized.ToLowerInvariant();
            // The display key is recorded before the noise and near-duplicate checks, so a
            // rejected string is also blocked from coming back through the fallback, and a
            // repeated noise word counts as an exact duplicate.
            if (!seenDisplay.Add(exactKey))
            {
                removedExactDuplicateCount++;
                continue;
            }

            var canonical = CanonicalizeKeyword(exactKey);
            if (string.IsNullOrWhiteSpace(canonical) || NoiseKeywords.Contains(canonical))
            {
                removedNoiseCount++;
                continue;
            }

            if (HasNearDuplicate(canonical, seenCanonical))
            {
                removedNearDuplicateCount++;
                continue;
            }

            seenCanonical.Add(canonical);
            sanitized.Add(exactKey);
        }

        var enrichedFromText = false;
        // The fallback applies the same filters except the noise-word check and updates none of
        // the removal counters; only EnrichedFromText records that it added anything.
        if (sanitized.Count < minimumCount)
        {
            foreach (var candidate in BuildFallbackKeywords(title, headline, settings.SingleWordKeywordsOnly))
            {
                if (sanitized.Count >= targetCount)
                {
                    break;
                }

                var normalized = NormalizeDisplayKeyword(candidate);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                var exactKey = normalized.ToLowerInvariant();
                if (!seenDisplay.Add(exactKey))
                {
                    continue;
                }

                var canonical = CanonicalizeKeyword(exactKey);
                if (string.IsNullOrWhiteSpace(canonical) || HasNearDuplicate(canonical, seenCanonical))
                {
                    continue;
                }

                seenCanonical.Add(canonical);
                sanitized.Add(exactKey);
                enrichedFromText = true;
            }
        }

        return new KeywordSanitizationResult
        {
            Keywords = sanitized,
            InputCount = inputCount,
            OutputCount = sanitized.Count,
            RemovedNoiseCount = removedNoiseCount,
            RemovedExactDuplicateCount = removedExactDuplicateCount,
            RemovedNearDuplicateCount = removedNearDuplicateCount,
            EnrichedFromText = enrichedFromText
        };
    }

    /// <summary>
    /// Lazily splits each raw entry on commas, semicolons and line breaks and trims punctuation
    /// from each piece. In single-word mode each piece is further split on spaces, so "blue sky,
    /// sea" yields "blue", "sky" and "sea"; otherwise whole phrases are yielded.
    /// </summary>
    private static IEnumerable<string> ExpandCandidates(IEnumerable<string>? keywords, bool singleWordOnly)
    {
        if (keywords is null)
        {
            yield break;
        }

        foreach (var raw in keywords)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var parts = raw.Split([',', ';', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var item = part.Trim().Trim(TrimChars);
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }

                if (singleWordOnly)
                {
                    var words = item.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    foreach (var word in words)
                    {
                        yield return word;
                    }
                }
                else
                {
                    yield return item;
                }
            }
        }
    }

    private static IEnumerable<string> BuildFallbackKeywords(string? title, string? headline, bool singleWordOnly)
    {
        var sources = new[] { title, headline };
        foreach (var source in sources)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            var normalized = NormalizeDisplayKeyword(source);

            // In phrase mode the whole title or headline is offered first when it passes as a
            // keyword, then its words of at least three letters that are not stop words.
            if (!singleWordOnly && !string.IsNullOrWhiteSpace(normalized))
            {
                yield return normalized;
            }

            // A null separator splits on any whitespace; words shorter than three characters after
            // trimming, such as "a" or "of", are skipped along with the listed stop words.
            var words = source.Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawWord in words)
            {
                var word = rawWord.Trim(TrimChars);
                if (word.Length < 3 || StopWords.Contains(word))
                {
                    continue;
                }

                yield return word;
            }
        }
    }

    /// <summary>
    /// Returns the cleaned display form, or an empty string to signal rejection. The artifact test
    /// runs on the raw text and again after cleanup, because trimming and collapsing whitespace can
    /// expose a field label at the start.
    /// </summary>
    private static string NormalizeDisplayKeyword(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        if (LooksLikeStructuredArtifact(candidate))
        {
            return string.Empty;
        }

        var normalized = LeadingMarkerRegex.Replace(candidate.Trim(), string.Empty);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Rejected when AttributionMetadataDraft.ContainsOnlyKeywordLettersAndSpaces returns
        // false; the same check repeats after trimming because the text has changed by then.
        if (!AttributionMetadataDraft.ContainsOnlyKeywordLettersAndSpaces(normalized))
        {
            return string.Empty;
        }

        normalized = normalized.Trim(TrimChars);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        normalized = normalized.Trim('"', '\'').Trim();
        normalized = WhitespaceRegex.Replace(normalized, " ");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (!AttributionMetadataDraft.ContainsOnlyKeywordLettersAndSpaces(normalized))
        {
            return string.Empty;
        }

        if (LooksLikeStructuredArtifact(normalized))
        {
            return string.Empty;
        }

        // Phrases longer than six words are rejected, for example a sentence-length title offered
        // by the fallback.
        var wordCount = normalized.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Length;
        if (wordCount > 6)
        {
            return string.Empty;
        }

        return normalized;
    }

    /// <summary>
    /// Builds the comparison key: non-word characters and hyphens become spaces, spaces collapse,
    /// and each word is stemmed, so "snow-capped peaks" becomes "snow capp peak".
    /// </summary>
    private static string CanonicalizeKeyword(string keyword)
    {
        var canonical = NonCanonicalCharsRegex.Replace(keyword.ToLowerInvariant(), " ");
        canonical = canonical.Replace('-', ' ');
        canonical = WhitespaceRegex.Replace(canonical, " ").Trim();
        if (string.IsNullOrWhiteSpace(canonical))
        {
            return string.Empty;
        }

        var words = canonical
            .Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(StemToken)
            .Where(word => !string.IsNullOrWhiteSpace(word));
        return string.Join(" ", words);
    }

    private static bool LooksLikeStructuredArtifact(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (JsonFenceRegex.IsMatch(value) || StructuredFieldArtifactRegex.IsMatch(value))
        {
            return true;
        }

        // Any brace or bracket is treated as leftover structure, even if no field label is
        // present.
        if (value.Contains('{') ||
            value.Contains('}') ||
            value.Contains('[') ||
            value.Contains(']'))
        {
            return true;
        }

        var canonical = NonCanonicalCharsRegex.Replace(value.ToLowerInvariant(), " ");
        canonical = WhitespaceRegex.Replace(canonical, " ").Trim();
        if (string.IsNullOrWhiteSpace(canonical))
        {
            return false;
        }

        var words = canonical.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return false;
        }

        // A leading field name, as in "keywords beach", rejects the value; elsewhere it takes two,
        // so "best title description" is rejected but "book title" is kept.
        if (ArtifactTokens.Contains(words[0]))
        {
            return true;
        }

        var artifactHits = words.Count(word => ArtifactTokens.Contains(word));
        return artifactHits >= 2;
    }

    /// <summary>
    /// Rough suffix stripping used only for comparison; the kept keyword is never stemmed. Words of
    /// four characters or fewer stay as they are, and at most one rule applies: "mountains" gives
    /// "mountain", "painted" gives "paint", "running" gives "runn", and "boxes", too short for the
    /// "es" rule, gives "boxe".
    /// </summary>
    private static string StemToken(string token)
    {
        if (token.Length <= 4)
        {
            return token;
        }

        // Removes only the last two letters, so "italian" becomes "itali".
        if (token.EndsWith("ian", StringComparison.OrdinalIgnoreCase) && token.Length > 6)
        {
            return token[..^2];
        }

        if (token.EndsWith("ing", StringComparison.OrdinalIgnoreCase) && token.Length > 6)
        {
            return token[..^3];
        }

        if (token.EndsWith("ed", StringComparison.OrdinalIgnoreCase) && token.Length > 5)
        {
            return token[..^2];
        }

        if (token.EndsWith("es", StringComparison.OrdinalIgnoreCase) && token.Length > 5)
        {
            return token[..^2];
        }

        if (token.EndsWith('s') && token.Length > 4)
        {
            return token[..^1];
        }

        return token;
    }

    /// <summary>
    /// Compares the candidate key with every kept key and stops at the first match. A match is an
    /// equal key, keys that become equal once spaces are removed ("sun set" and "sunset"),
    /// containment when either key has several words, or a shared prefix between single words that
    /// are both at least five characters long ("photo" and "photograph").
    /// </summary>
    private static bool HasNearDuplicate(string candidateCanonical, IEnumerable<string> existingCanonicals)
    {
        foreach (var existing in existingCanonicals)
        {
            if (string.Equals(candidateCanonical, existing, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var candidateCompact = candidateCanonical.Replace(" ", string.Empty, StringComparison.Ordinal);
            var existingCompact = existing.Replace(" ", string.Empty, StringComparison.Ordinal);
            if (candidateCompact.Equals(existingCompact, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var candidateHasSpace = candidateCanonical.Contains(' ');
            var existingHasSpace = existing.Contains(' ');
            if (candidateHasSpace || existingHasSpace)
            {
                // Containment is plain substring matching, so "art" also matches "smart phone".
                if (candidateCanonical.Contains(existing, StringComparison.OrdinalIgnoreCase) ||
                    existing.Contains(candidateCanonical, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (candidateCanonical.Length >= 5 && existing.Length >= 5 &&
                     (candidateCanonical.StartsWith(existing, StringComparison.OrdinalIgnoreCase) ||
                      existing.StartsWith(candidateCanonical, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Outcome of one Sanitize call: the kept keywords, lowercased, together with the counts gathered
/// along the way. Summary formats those counts as a single line of space-separated key=value pairs.
/// </summary>
public sealed class KeywordSanitizationResult
{
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Counts raw entries before splitting, so it can be smaller than the number of candidates
    /// examined.
    /// </summary>
    public int InputCount { get; init; }
    public int OutputCount { get; init; }
    public int RemovedNoiseCount { get; init; }
    public int RemovedExactDuplicateCount { get; init; }
    public int RemovedNearDuplicateCount { get; init; }
    public bool EnrichedFromText { get; init; }
    public string Summary =>
        $"input={InputCount} output={OutputCount} removedNoise={RemovedNoiseCount} " +
        $"removedExactDuplicates={RemovedExactDuplicateCount} removedNearDuplicates={RemovedNearDuplicateCount} " +
        $"enrichedFromText={EnrichedFromText}";
}

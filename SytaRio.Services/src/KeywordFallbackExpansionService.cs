/*
 * Generates extra fallback keyword candidates when the selected keywords fall short of a target
 * count. ExpandAsync turns the shortfall into a budget and builds a case-insensitive set of
 * keywords already present. It also builds an ordered seed list: selected keywords by score, then
 * existing candidates by position. For each seed it adds the single words, then multi-word
 * phrases, then broader related terms, and finally tops up from a fixed generic list. Every text
 * passes through NormalizeKeyword, so duplicates are compared in normalized form, and AddCandidate
 * alone enforces the budget, the dedup and the decaying weight. The work runs synchronously and a
 * completed task is returned.
 */
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class KeywordFallbackExpansionService : IKeywordFallbackExpansionService
{
    /// <summary>
    /// Matches runs of anything other than letters, decimal digits, whitespace or hyphens;
    /// replacing them with a space splits words at punctuation instead of gluing them together.
    /// Hyphens are already turned into spaces before this runs.
    /// </summary>
    private static readonly Regex NonKeywordCharsRegex = new(
        "[^\\p{L}\\p{Nd}\\s-]+",
        RegexOptions.Compiled);

    /// <summary>
    /// Collapses whitespace runs to one space so a later split on ' ' yields clean tokens.
    /// </summary>
    private static readonly Regex WhitespaceRegex = new(
        "\\s+",
        RegexOptions.Compiled);

    /// <summary>
    /// Uses the default case-sensitive comparer, which works only because tokens are lowercased
    /// before IsMeaningfulToken checks them.
    /// </summary>
    private static readonly HashSet<string> StopWords = new()
    {
        "a",
        "an",
        "the",
        "and",
        "or",
        "of",
        "to",
        "in",
        "on",
        "at",
        "for",
        "by",
        "with",
        "from",
        "into",
        "onto",
        "over",
        "under",
        "through",
        "across"
    };

    /// <summary>
    /// Filler and medium words dropped like stop words. Singularizing runs first, so "Stunning
    /// Photos of Sunsets" becomes "stunning photo of sunset" and then just "sunset".
    /// </summary>
    private static readonly HashSet<string> MeaninglessWords = new()
    {
        "amazing",
        "awesome",
        "beautiful",
        "beauty",
        "best",
        "cool",
        "creative",
        "epic",
        "fantastic",
        "good",
        "great",
        "image",
        "nice",
        "photo",
        "photograph",
        "photography",
        "picture",
        "stock",
        "stunning",
        "wonderful"
    };

    /// <summary>
    /// Keys are singular because lookups use singularized, lowercased tokens; each mapped term is
    /// normalized again before it is added.
    /// </summary>
    private static readonly Dictionary<string, string[]> GeneralizationMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cat"] = ["animal", "pet", "feline"],
        ["dog"] = ["animal", "pet", "canine"],
        ["bird"] = ["animal", "wildlife", "avian"],
        ["horse"] = ["animal", "equine", "pet"],
        ["cow"] = ["animal", "livestock", "farm"],
        ["sheep"] = ["animal", "livestock", "farm"],
        ["mountain"] = ["nature", "landscape", "peak", "outdoor"],
        ["hill"] = ["nature", "landscape", "outdoor"],
        ["road"] = ["travel", "transportation", "route"],
        ["highway"] = ["travel", "transportation", "road"],
        ["beach"] = ["nature", "coast", "outdoor"],
        ["sea"] = ["nature", "water", "ocean"],
        ["ocean"] = ["nature", "water", "sea"],
        ["lake"] = ["nature", "water", "outdoor"],
        ["river"] = ["nature", "water", "outdoor"],
        ["tree"] = ["nature", "outdoor", "plant"],
        ["forest"] = ["nature", "outdoor", "woodland"],
        ["flower"] = ["nature", "plant", "botanical"],
        ["sky"] = ["nature", "outdoor", "weather"],
        ["cloud"] = ["nature", "sky", "weather"],
        ["sun"] = ["nature", "outdoor", "daylight"],
        ["sunset"] = ["nature", "sky", "evening"],
        ["sunrise"] = ["nature", "sky", "morning"],
        ["portrait"] = ["people", "person", "human"],
        ["person"] = ["people", "human", "portrait"],
        ["man"] = ["people", "person", "human"],
        ["woman"] = ["people", "person", "human"],
        ["child"] = ["people", "person", "human"],
        ["building"] = ["architecture", "urban", "structure"],
        ["house"] = ["architecture", "home", "building"],
        ["city"] = ["urban", "architecture", "downtown"],
        ["car"] = ["vehicle", "transportation", "travel"],
        ["truck"] = ["vehicle", "transportation", "travel"],
        ["train"] = ["vehicle", "transportation", "travel"],
        ["airplane"] = ["vehicle", "transportation", "travel"],
        ["plane"] = ["vehicle", "transportation", "travel"]
    };

    /// <summary>
    /// Tokens that trigger the nature category group in ExpandFromHeuristics; several entries, such
    /// as "grass" or "valley", have no entry in GeneralizationMap and are caught only here.
    /// </summary>
    private static readonly HashSet<string> NatureTokens = new()
    {
        "beach",
        "cloud",
        "coast",
        "flower",
        "forest",
        "grass",
        "hill",
        "lake",
        "landscape",
        "mountain",
        "nature",
        "ocean",
        "river",
        "rock",
        "sea",
        "sky",
        "sun",
        "sunrise",
        "sunset",
        "tree",
        "valley",
        "water",
        "weather",
        "woodland"
    };

    /// <summary>
    /// Any overlap with this set adds the animal category group.
    /// </summary>
    private static readonly HashSet<string> AnimalTokens = new()
    {
        "animal",
        "bird",
        "canine",
        "cat",
        "cow",
        "dog",
        "equine",
        "feline",
        "horse",
        "livestock",
        "pet",
        "sheep",
        "wildlife"
    };

    /// <summary>
    /// Any overlap with this set adds the travel category group.
    /// </summary>
    private static readonly HashSet<string> TravelTokens = new()
    {
        "airplane",
        "bridge",
        "car",
        "city",
        "downtown",
        "highway",
        "journey",
        "path",
        "plane",
        "road",
        "route",
        "street",
        "track",
        "train",
        "transportation",
        "travel",
        "truck",
        "vehicle"
    };

    /// <summary>
    /// Any overlap with this set adds the indoor category group.
    /// </summary>
    private static readonly HashSet<string> IndoorTokens = new()
    {
        "apartment",
        "bedroom",
        "building",
        "hall",
        "home",
        "house",
        "indoor",
        "interior",
        "kitchen",
        "room"
    };

    /// <summary>
    /// Used in this order only when the seeds leave the budget unfilled; entries already seen are
    /// skipped.
    /// </summary>
    private static readonly string[] GenericFallbackKeywords =
    [
        "outdoor",
        "nature",
        "landscape",
        "scenery",
        "daylight",
        "weather",
        "environment",
        "season",
        "destination",
        "adventure",
        "panorama",
        "horizon",
        "wildlife",
        "transportation",
        "urban",
        "rural",
        "interior",
        "architecture",
        "tourism"
    ];

    /// <summary>
    /// Caps normalized keywords and n-grams at four words; the budget is always kept between 12 and
    /// 48.
    /// </summary>
    private const int MaxPhraseWords = 4;
    private const int MinExpansionCount = 12;
    private const int MaxExpansionCount = 48;

    private readonly ILogger<KeywordFallbackExpansionService> _logger;

    public KeywordFallbackExpansionService(ILogger<KeywordFallbackExpansionService> logger)
    {
        _logger = logger;
    }

    public Task<IReadOnlyList<KeywordCandidate>> ExpandAsync(
        IReadOnlyList<KeywordCandidate> existingCandidates,
        IReadOnlyList<KeywordScore> selectedKeywords,
        int targetCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(existingCandidates);
        ArgumentNullException.ThrowIfNull(selectedKeywords);

        // Target is clamped to 5..49; once the selection already reaches it, nothing is generated.
        var resolvedTargetCount = Math.Clamp(targetCount, 5, 49);
        if (selectedKeywords.Count >= resolvedTargetCount)
        {
            return Task.FromResult<IReadOnlyList<KeywordCandidate>>(Array.Empty<KeywordCandidate>());
        }

        var missingCount = resolvedTargetCount - selectedKeywords.Count;
        // Budget is three per missing keyword within [12, 48]: target 20 with 5 selected gives 15
        // missing and a budget of 45; target 30 with 28 selected gives max(12, 6) = 12; target 100
        // clamps to 49 and, with none selected, 147 caps at 48.
        var expansionBudget = Math.Min(
            MaxExpansionCount,
            Math.Max(MinExpansionCount, missingCount * 3));

        var expansions = new List<KeywordCandidate>(expansionBudget);
        // The seen set is built before any expansion so nothing already present is proposed, and
        // AddCandidate adds to it so expansions never repeat each other.
        var seenKeywords = BuildSeenKeywordSet(existingCandidates, selectedKeywords);
        var seedKeywords = BuildSeedKeywords(existingCandidates, selectedKeywords);

        foreach (var seedKeyword in seedKeywords)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tokens = TokenizeKeyword(seedKeyword);
            if (tokens.Count == 0)
            {
                continue;
            }

            // Single tokens go first, then phrases, then generalizations, so within a seed the
            // literal words get the earlier positions and higher weights.
            foreach (var token in tokens)
            {
                AddCandidate(expansions, seenKeywords, token, expansionBudget, "token");
            }

            foreach (var phrase in BuildNgrams(tokens))
            {
                AddCandidate(expansions, seenKeywords, phrase, expansionBudget, "ngram");
            }

            foreach (var related in ExpandFromHeuristics(tokens))
            {
                AddCandidate(expansions, seenKeywords, related, expansionBudget, "generalization");
            }

            // AddCandidate already ignores additions past the limit; this break just stops
            // processing further seeds.
            if (expansions.Count >= expansionBudget)
            {
                break;
            }
        }

        if (expansions.Count < expansionBudget)
        {
            foreach (var generic in GenericFallbackKeywords)
            {
                cancellationToken.ThrowIfCancellationRequested();
                AddCandidate(expansions, seenKeywords, generic, expansionBudget, "generic-fallback");

                if (expansions.Count >= expansionBudget)
                {
                    break;
                }
            }
        }

        // MissingCount is the shortfall, not the budget, so ExpansionCount can legitimately exceed
        // it.
        _logger.LogInformation(
            "Keyword fallback expansion completed. ExistingCount={ExistingCount} SelectedCount={SelectedCount} MissingCount={MissingCount} ExpansionCount={ExpansionCount}",
            existingCandidates.Count,
            selectedKeywords.Count,
            missingCount,
            expansions.Count);

        return Task.FromResult<IReadOnlyList<KeywordCandidate>>(expansions);
    }

    /// <summary>
    /// Both NormalizedText and EffectiveText of each candidate are recorded, so a match on either
    /// form blocks re-adding it.
    /// </summary>
    private static HashSet<string> BuildSeenKeywordSet(
        IReadOnlyList<KeywordCandidate> existingCandidates,
        IReadOnlyList<KeywordScore> selectedKeywords)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in existingCandidates)
        {
            var normalized = NormalizeKeyword(candidate.NormalizedText);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                seen.Add(normalized);
            }

            normalized = NormalizeKeyword(candidate.EffectiveText);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                seen.Add(normalized);
            }
        }

        foreach (var keyword in selectedKeywords)
        {
            var normalized = NormalizeKeyword(keyword.Keyword);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                seen.Add(normalized);
            }
        }

        return seen;
    }

    /// <summary>
    /// Selected keywords come first, by descending FinalScore with case-insensitive keyword order
    /// breaking ties, so the strongest keywords expand first and claim the highest weights.
    /// Existing candidates follow by Position, then EffectiveText. Repeated seeds are kept, but
    /// they only yield entries already seen.
    /// </summary>
    private static IReadOnlyList<string> BuildSeedKeywords(
        IReadOnlyList<KeywordCandidate> existingCandidates,
        IReadOnlyList<KeywordScore> selectedKeywords)
    {
        var seeds = new List<string>(selectedKeywords.Count + existingCandidates.Count);

        foreach (var selected in selectedKeywords
                     .OrderByDescending(item => item.FinalScore)
                     .ThenBy(item => item.Keyword, StringComparer.OrdinalIgnoreCase))
        {
            var normalized = NormalizeKeyword(selected.Keyword);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                seeds.Add(normalized);
            }
        }

        foreach (var candidate in existingCandidates
                     .OrderBy(item => item.Position)
                     .ThenBy(item => item.EffectiveText, StringComparer.OrdinalIgnoreCase))
        {
            var normalized = NormalizeKeyword(candidate.NormalizedText);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                // An empty normalized form falls back to the effective text.
                normalized = NormalizeKeyword(candidate.EffectiveText);
            }

            if (!string.IsNullOrWhiteSpace(normalized))
            {
                seeds.Add(normalized);
            }
        }

        return seeds;
    }

    /// <summary>
    /// Combines direct lookups in GeneralizationMap with category groups triggered by any overlap
    /// with the category token sets. Results may contain duplicates, which AddCandidate removes.
    /// For tokens "dog" and "beach" the map gives animal, pet, canine, nature, coast and outdoor,
    /// and both the nature and animal groups are appended.
    /// </summary>
    private static IEnumerable<string> ExpandFromHeuristics(IReadOnlyList<string> tokens)
    {
        var results = new List<string>();
        // Distinct tokens avoid looking up the same word twice; the overlap checks use this set's
        // case-insensitive comparer.
        var distinctTokens = tokens.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var token in distinctTokens)
        {
            if (GeneralizationMap.TryGetValue(token, out var mapped))
            {
                foreach (var item in mapped)
                {
                    var normalized = NormalizeKeyword(item);
                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        results.Add(normalized);
                    }
                }
            }
        }

        var hasNature = distinctTokens.Overlaps(NatureTokens);
        var hasAnimal = distinctTokens.Overlaps(AnimalTokens);
        var hasTravel = distinctTokens.Overlaps(TravelTokens);
        var hasIndoor = distinctTokens.Overlaps(IndoorTokens);

        // Category terms are added unnormalized here; AddCandidate normalizes them.
        if (hasNature)
        {
            results.AddRange(["nature", "outdoor", "landscape", "scenery"]);
        }

        if (hasAnimal)
        {
            results.AddRange(["animal", "wildlife", "pet"]);
        }

        if (hasTravel)
        {
            results.AddRange(["travel", "transportation", "route"]);
        }

        if (hasIndoor)
        {
            results.AddRange(["indoor", "interior", "home"]);
        }

        return results;
    }

    /// <summary>
    /// Builds contiguous phrases from two up to min(4, count) words, shorter ones first. Tokens a,
    /// b, c give "a b", "b c" and "a b c"; four tokens, the most TokenizeKeyword returns, give six
    /// phrases.
    /// </summary>
    private static IEnumerable<string> BuildNgrams(IReadOnlyList<string> tokens)
    {
        if (tokens.Count <= 1)
        {
            return [];
        }

        var results = new List<string>();
        var maxWords = Math.Min(MaxPhraseWords, tokens.Count);

        for (var size = 2; size <= maxWords; size++)
        {
            for (var start = 0; start + size <= tokens.Count; start++)
            {
                var phrase = string.Join(" ", tokens.Skip(start).Take(size));
                results.Add(phrase);
            }
        }

        return results;
    }

    /// <summary>
    /// Returns the meaningful, singularized words of a keyword, or an empty list when nothing
    /// survives normalization.
    /// </summary>
    private static List<string> TokenizeKeyword(string keyword)
    {
        var normalized = NormalizeKeyword(keyword);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return [];
        }

        return normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(IsMeaningfulToken)
            .ToList();
    }

    /// <summary>
    /// Lowercases the text, turns '&amp;' and '-' into spaces, replaces other punctuation,
    /// singularizes each word and drops stop, filler and one-character words. "Black-and-White"
    /// becomes "black white". Only the first four surviving words are kept, so "red old wooden farm
    /// barn" becomes "red old wooden farm".
    /// </summary>
    private static string NormalizeKeyword(string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return string.Empty;
        }

        var value = keyword.ToLowerInvariant();
        value = value.Replace('&', ' ');
        value = value.Replace('-', ' ');
        value = NonKeywordCharsRegex.Replace(value, " ");
        value = WhitespaceRegex.Replace(value, " ").Trim();

        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var tokens = value
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SingularizeToken)
            .Where(IsMeaningfulToken)
            .Take(MaxPhraseWords)
            .ToArray();

        return tokens.Length == 0 ? string.Empty : string.Join(" ", tokens);
    }

    /// <summary>
    /// Suffix heuristics where the first matching rule wins, and tokens of three characters or
    /// fewer are returned unchanged. Examples: "berries" becomes "berry", "leaves" becomes "leaf",
    /// "glasses" becomes "glass", "boxes" becomes "box" and "houses" becomes "house". "grass",
    /// "cactus" and "analysis" stay as they are.
    /// </summary>
    private static string SingularizeToken(string token)
    {
        if (token.Length <= 3)
        {
            return token;
        }

        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 4)
        {
            return token[..^3] + "y";
        }

        if (token.EndsWith("ves", StringComparison.OrdinalIgnoreCase) && token.Length > 4)
        {
            return token[..^3] + "f";
        }

        if ((token.EndsWith("sses", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("xes", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("zes", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("ches", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("shes", StringComparison.OrdinalIgnoreCase)) &&
            token.Length > 4)
        {
            return token[..^2];
        }

        // Plain trailing 's' is stripped unless the word ends in "ss", "us" or "is".
        if (token.EndsWith('s') &&
            !token.EndsWith("ss", StringComparison.OrdinalIgnoreCase) &&
            !token.EndsWith("us", StringComparison.OrdinalIgnoreCase) &&
            !token.EndsWith("is", StringComparison.OrdinalIgnoreCase))
        {
            return token[..^1];
        }

        return token;
    }

    /// <summary>
    /// Rejects blanks, single characters such as stray letters or digits, stop words and filler
    /// words.
    /// </summary>
    private static bool IsMeaningfulToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (token.Length <= 1)
        {
            return false;
        }

        return !StopWords.Contains(token) && !MeaninglessWords.Contains(token);
    }

    /// <summary>
    /// The checks run in a fixed order: budget, normalization, word count, then dedup. seen.Add
    /// both tests for and records the keyword, so the check must stay last to avoid marking
    /// keywords that were rejected.
    /// </summary>
    private static void AddCandidate(
        List<KeywordCandidate> target,
        ISet<string> seen,
        string keyword,
        int limit,
        string note)
    {
        if (target.Count >= limit)
        {
            return;
        }

        var normalized = NormalizeKeyword(keyword);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        var wordCount = normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Length;

        // NormalizeKeyword already keeps at most four words, so this mainly guards phrase input.
        if (wordCount == 0 || wordCount > MaxPhraseWords)
        {
            return;
        }

        if (!seen.Add(normalized))
        {
            return;
        }

        // Weight decays by 0.01 per candidate already added, from 0.35 down to a floor of 0.05:
        // the first gets 0.35, the tenth-indexed 0.25, and index 30 onward 0.05.
        var fallbackWeight = Math.Clamp(0.35d - (target.Count * 0.01d), 0.05d, 0.35d);

        // Position is the list index this entry takes, since it is read before the add.
        target.Add(new KeywordCandidate
        {
            Text = normalized,
            NormalizedText = normalized,
            Keyword = normalized,
            Source = "fallback-expansion",
            InitialWeight = fallbackWeight,
            Position = target.Count,
            IsFallback = true,
            GenerationScore = fallbackWeight,
            Notes = note
        });
    }
}

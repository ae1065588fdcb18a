/*
 * Builds a scored keyword list for an image from caller-supplied keywords. Each keyword is
 * normalized (lowercased, punctuation removed, plurals roughly singularized, stop and filler words
 * dropped). The normalized keywords are then expanded with their own tokens, multi-word n-grams,
 * mapped related terms, category terms and, if still short, a generic fallback list, up to a
 * candidate limit. The candidates go to the CLIP service in one call. The scored results are
 * deduplicated by sorted-token form and sorted into accepted, deferred and below-threshold groups
 * by their overlap with already accepted phrases and by the similarity threshold. The later groups
 * fill any open slots before the list is ordered by score and trimmed to the clamped target;
 * single-word mode limits candidates and results to single words.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace SytaRio.Services;

/// <summary>
/// Expands, scores and refines keywords for an image using local rules and CLIP similarity.
/// </summary>
public sealed class KeywordProcessingService : IKeywordProcessingService
{
    /// <summary>
    /// Default target, and the upper bound both ProcessKeywordsAsync and SelectFinalKeywords clamp
    /// the target to; the lower bound is 5.
    /// </summary>
    private const int DefaultTargetCount = 49;
    /// <summary>
    /// Cap on how many candidates go to CLIP in one call; ExpandCandidateKeywords uses the smaller
    /// of this and max(target + 20, 24).
    /// </summary>
    private const int MaxTemporaryCandidates = 60;
    /// <summary>
    /// Longest phrase in words: NormalizeKeyword keeps at most four meaningful tokens, BuildNgrams
    /// stops at four-word windows and AddCandidate rejects anything longer.
    /// </summary>
    private const int MaxPhraseWords = 4;
    /// <summary>
    /// A similarity below this puts a keyword in the below-threshold group, which is used only to
    /// fill slots left open by accepted and deferred keywords.
    /// </summary>
    private const float DefaultClipThreshold = 0.15f;

    /// <summary>
    /// Matches runs of anything other than Unicode letters, decimal digits, whitespace and hyphens;
    /// each run becomes a space, so punctuation separates words instead of joining them.
    /// </summary>
    private static readonly Regex NonKeywordCharsRegex = new(@"[^\p{L}\p{Nd}\s-]+", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Uses the default case-sensitive comparer, so lookups depend on NormalizeKeyword lowercasing
    /// tokens first.
    /// </summary>
    private static readonly HashSet<string> StopWords = new()
    {
        "a", "an", "the", "and", "or", "of", "to", "in", "on", "at", "for", "by", "with", "from", "into", "onto",
        "over", "under", "through", "across"
    };
    /// <summary>
    /// Dropped by IsMeaningfulToken just like stop words, so these never reach CLIP or the output.
    /// </summary>
    private static readonly HashSet<string> MeaninglessWords = new()
    {
        "amazing", "awesome", "beautiful", "beauty", "best", "cool", "creative", "epic", "fantastic", "good", "great",
        "image", "nice", "photo", "photograph", "photography", "picture", "stock", "stunning", "wonderful"
    };
    /// <summary>
    /// Keys match case-insensitively; for example the token "dog" adds "animal", "pet" and "canine"
    /// as candidates.
    /// </summary>
    private static readonly Dictionary<string, string[]> ExpansionMap = new(StringComparer.OrdinalIgnoreCase)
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
    /// When a keyword's tokens overlap this set or one of the three sets below,
    /// ExpandFromHeuristics adds that category's terms.
    /// </summary>
    private static readonly HashSet<string> NatureTokens = new()
    {
        "beach", "cloud", "coast", "flower", "forest", "grass", "hill", "lake", "landscape", "mountain", "nature",
        "ocean", "river", "rock", "sea", "sky", "sun", "sunrise", "sunset", "tree", "valley", "water", "weather", "woodland"
    };
    private static readonly HashSet<string> AnimalTokens = new()
    {
        "animal", "bird", "canine", "cat", "cow", "dog", "equine", "feline", "horse", "livestock", "pet", "sheep", "wildlife"
    };
    private static readonly HashSet<string> TravelTokens = new()
    {
        "airplane", "bridge", "car", "city", "downtown", "highway", "journey", "path", "plane", "road", "route",
        "street", "track", "train", "transportation", "travel", "truck", "vehicle"
    };
    private static readonly HashSet<string> IndoorTokens = new()
    {
        "apartment", "bedroom", "building", "hall", "home", "house", "indoor", "interior", "kitchen", "room"
    };
    /// <summary>
    /// Normalized and appended in this order only while candidates are below their limit, so
    /// earlier entries are used first.
    /// </summary>
    private static readonly string[] GenericFallbackKeywords =
    [
        "outdoor", "nature", "landscape", "travel", "scenery", "daylight", "weather", "environment", "background", "view", "detail", "closeup",
        "composition", "scene", "season", "destination", "exploration", "adventure", "panorama", "horizon", "wildlife",
        "transportation", "urban", "rural", "interior", "architecture", "tourism", "environmental", "natural", "tranquil"
    ];

    /// <summary>
    /// Provides the similarity scores that SelectFinalKeywords ranks.
    /// </summary>
    private readonly IClipService clipService;
    private readonly ILogger<KeywordProcessingService> logger;

    public KeywordProcessingService(IClipService clipService, ILogger<KeywordProcessingService> logger)
    {
        this.clipService = clipService;
        this.logger = logger;
    }

    /// <summary>
    /// Convenience overload: phrases allowed, no cancellation.
    /// </summary>
    public Task<List<KeywordScore>> ProcessKeywordsAsync(string imagePath, List<string> initialKeywords, int targetCount = DefaultTargetCount)
    {
        return this.ProcessKeywordsAsync(imagePath, initialKeywords, targetCount, singleWordOnly: false, CancellationToken.None);
    }

    public async Task<List<KeywordScore>> ProcessKeywordsAsync(
        string imagePath,
        List<string> initialKeywords,
        int targetCount,
        bool singleWordOnly,
        CancellationToken ct = default)
    {
        // Throws for a null, empty or whitespace path and for a null keyword list; a list that is
        // empty or holds only null entries does not throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        ArgumentNullException.ThrowIfNull(initialKeywords);

        // For example, 3 becomes 5 and 100 becomes 49.
        var finalTargetCount = Math.Clamp(targetCount, 5, DefaultTargetCount);

        var normalizedInitialKeywords = NormalizeInitialKeywords(initialKeywords, singleWordOnly);
        var candidateKeywords = ExpandCandidateKeywords(normalizedInitialKeywords, finalTargetCount, singleWordOnly);
        // Keeps the CLIP service from being called with an empty list.
        if (candidateKeywords.Count == 0)
        {
            this.logger.LogInformation(
                "Keyword pipeline produced no candidates for {ImagePath}. InitialKeywordCount={InitialKeywordCount}",
                imagePath,
                initialKeywords.Count);
            return [];
        }

        // This is the only asynchronous step; its result is a list of keyword and similarity
        // pairs.
        var scoredCandidates = await this.clipService.ScoreKeywordsAsync(imagePath, candidateKeywords, ct).ConfigureAwait(false);
        var selectedKeywords = SelectFinalKeywords(scoredCandidates, finalTargetCount, singleWordOnly);
        this.logger.LogInformation(
            "Keyword pipeline processed {ImagePath}. Initial={InitialCount} Normalized={NormalizedCount} Candidates={CandidateCount} Scored={ScoredCount} Final={FinalCount}",
            imagePath,
            initialKeywords.Count,
            normalizedInitialKeywords.Count,
            candidateKeywords.Count,
            scoredCandidates.Count,
            selectedKeywords.Count);

        return selectedKeywords;
    }

    /// <summary>
    /// Null or blank entries produce no variants. The case-insensitive set keeps the first spelling
    /// of each variant, and int.MaxValue means this stage has no count cap.
    /// </summary>
    private static List<string> NormalizeInitialKeywords(IEnumerable<string> initialKeywords, bool singleWordOnly)
    {
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in initialKeywords)
        {
            var variants = NormalizeKeyword(raw, singleWordOnly);
            foreach (var variant in variants)
            {
                AddCandidate(normalized, seen, variant, int.MaxValue);
            }
        }

        return normalized;
    }

    private static List<string> ExpandCandidateKeywords(
        IReadOnlyList<string> normalizedInitialKeywords,
        int targetCount,
        bool singleWordOnly)
    {
        // Examples: target 5 gives max(25, 24) = 25; target 30 gives 50; target 49 gives 69,
        // capped to 60.
        var candidateLimit = Math.Min(MaxTemporaryCandidates, Math.Max(targetCount + 20, 24));
        var candidates = new List<string>(candidateLimit);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Initial keywords go in first, so derived terms can never push them past the cap.
        foreach (var keyword in normalizedInitialKeywords)
        {
            AddCandidate(candidates, seen, keyword, candidateLimit);
        }

        // In single-word mode each keyword is already one token, so re-adding the token is dropped
        // as a duplicate and only the heuristic terms are new.
        foreach (var keyword in normalizedInitialKeywords)
        {
            var tokens = TokenizeKeyword(keyword);
            foreach (var token in tokens)
            {
                AddCandidate(candidates, seen, token, candidateLimit);
            }

            if (!singleWordOnly)
            {
                foreach (var phrase in BuildNgrams(tokens))
                {
                    AddCandidate(candidates, seen, phrase, candidateLimit);
                }
            }

            foreach (var expanded in ExpandFromHeuristics(tokens, singleWordOnly))
            {
                AddCandidate(candidates, seen, expanded, candidateLimit);
            }

            // Stops the loop early because AddCandidate would reject every further item.
            if (candidates.Count >= candidateLimit)
            {
                break;
            }
        }

        // Fallback terms fill up to the limit, so sparse input still gives CLIP a full list.
        if (candidates.Count < candidateLimit)
        {
            foreach (var fallback in GenericFallbackKeywords)
            {
                foreach (var normalized in NormalizeKeyword(fallback, singleWordOnly))
                {
                    AddCandidate(candidates, seen, normalized, candidateLimit);
                }

                if (candidates.Count >= candidateLimit)
                {
                    break;
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// The token set removes repeated tokens, so each expands once. Duplicates in the returned list
    /// are left for AddCandidate to drop. In phrase mode a category adds one word; in single-word
    /// mode NormalizeKeyword splits the category string into several single-word terms.
    /// </summary>
    private static IEnumerable<string> ExpandFromHeuristics(IReadOnlyList<string> tokens, bool singleWordOnly)
    {
        var expanded = new List<string>();
        var tokenSet = tokens.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var token in tokenSet)
        {
            if (!ExpansionMap.TryGetValue(token, out var mapped))
            {
                continue;
            }

            foreach (var item in mapped)
            {
                expanded.AddRange(NormalizeKeyword(item, singleWordOnly));
            }
        }

        if (tokenSet.Overlaps(NatureTokens))
        {
            expanded.AddRange(NormalizeKeyword(singleWordOnly ? "nature outdoor landscape scenery" : "nature", singleWordOnly));
        }

        if (tokenSet.Overlaps(AnimalTokens))
        {
            expanded.AddRange(NormalizeKeyword(singleWordOnly ? "animal wildlife pet" : "animal", singleWordOnly));
        }

        if (tokenSet.Overlaps(TravelTokens))
        {
            expanded.AddRange(NormalizeKeyword(singleWordOnly ? "travel transportation route" : "travel", singleWordOnly));
        }

        if (tokenSet.Overlaps(IndoorTokens))
        {
            expanded.AddRange(NormalizeKeyword(singleWordOnly ? "indoor interior home" : "indoor", singleWordOnly));
        }

        return expanded;
    }

    /// <summary>
    /// Builds contiguous windows of two to four tokens; [a, b, c] yields "a b", "b c", "a b c". The
    /// longest window equals the keyword itself and is dropped as a duplicate.
    /// </summary>
    private static IEnumerable<string> BuildNgrams(IReadOnlyList<string> tokens)
    {
        if (tokens.Count <= 1)
        {
            return [];
        }

        var results = new List<string>();
        var maxLength = Math.Min(MaxPhraseWords, tokens.Count);
        for (var size = 2; size <= maxLength; size++)
        {
            for (var start = 0; start + size <= tokens.Count; start++)
            {
                results.Add(string.Join(" ", tokens.Skip(start).Take(size)));
            }
        }

        return results;
    }

    /// <summary>
    /// Scores are split into three lists: ranked (accepted and above threshold), deferred
    /// (overlapping an accepted phrase) and belowThreshold. Deferred, then belowThreshold, fill the
    /// open slots before the final sort.
    /// </summary>
    private static List<KeywordScore> SelectFinalKeywords(
        IReadOnlyList<(string Keyword, float Similarity)> scoredCandidates,
        int targetCount,
        bool singleWordOnly)
    {
        var clampedTargetCount = Math.Clamp(targetCount, 5, DefaultTargetCount);
        // With a target of 10 this is 10; with 49 it is 20.
        var minimumTargetCount = Math.Min(20, clampedTargetCount);
        var ranked = new List<KeywordScore>(clampedTargetCount);
        var deferred = new List<KeywordScore>();
        var belowThreshold = new List<KeywordScore>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in scoredCandidates)
        {
            // Only the first variant is kept, so in single-word mode a returned phrase reduces to
            // its first meaningful token.
            var cleaned = NormalizeKeyword(candidate.Keyword, singleWordOnly).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                continue;
            }

            // Sorting tokens makes "sky blue" and "blue sky" collide, and only the first one
            // scored is kept.
            var canonical = CanonicalizeKeyword(cleaned);
            if (!seen.Add(canonical))
            {
                continue;
            }

            var score = new KeywordScore
            {
                Keyword = cleaned,
                ClipScore = candidate.Similarity
            };
            // Compared only against keywords already in ranked, so the input order of
            // scoredCandidates affects the decision. A Skip is dropped even when its score is
            // high.
            var redundancyDecision = ClassifyRedundancy(score.Keyword, ranked);
            if (redundancyDecision == RedundancyDecision.Skip)
            {
                continue;
            }
            // Checked after redundancy, so a low-scoring keyword that would be deferred goes to
            // belowThreshold instead.
            if (candidate.Similarity < DefaultClipThreshold)
            {
                belowThreshold.Add(score);
                continue;
            }
            if (redundancyDecision == RedundancyDecision.Defer)
            {
                deferred.Add(score);
                continue;
            }

            ranked.Add(score);
        }

        AppendUntilLimit(ranked, deferred, clampedTargetCount);
        if (ranked.Count < minimumTargetCount)
        {
            // Below-threshold keywords are used only when deferred ones leave ranked short.
            AppendUntilLimit(ranked, belowThreshold, clampedTargetCount);
        }

        if (ranked.Count < clampedTargetCount)
        {
            // Fills any slots that are still open; AppendUntilLimit skips entries it has already
            // added.
            AppendUntilLimit(ranked, belowThreshold, clampedTargetCount);
        }

        // Appended groups join the same ordering, so fillers can sort above earlier entries; equal
        // scores are ordered alphabetically.
        return ranked
            .OrderByDescending(item => item.ClipScore)
            .ThenBy(item => item.Keyword, StringComparer.OrdinalIgnoreCase)
            .Take(clampedTargetCount)
            .ToList();
    }

    /// <summary>
    /// Contains uses KeywordScore equality, which always matches the same instance, so running
    /// twice with one source never adds an entry twice.
    /// </summary>
    private static void AppendUntilLimit(List<KeywordScore> target, IReadOnlyList<KeywordScore> source, int limit)
    {
        foreach (var candidate in source)
        {
            if (target.Count >= limit)
            {
                break;
            }

            if (target.Contains(candidate))
            {
                continue;
            }

            target.Add(candidate);
        }
    }

    /// <summary>
    /// Returns the first decision reached against an existing keyword, and Accept if none matches.
    /// The checks run in order.
    /// </summary>
    private static RedundancyDecision ClassifyRedundancy(string candidate, IReadOnlyList<KeywordScore> selected)
    {
        var candidateTokens = TokenizeKeyword(candidate);
        if (candidateTokens.Count == 0)
        {
            // A keyword with no meaningful tokens is dropped.
            return RedundancyDecision.Skip;
        }

        foreach (var existing in selected)
        {
            var existingTokens = TokenizeKeyword(existing.Keyword);
            if (existingTokens.Count == 0)
            {
                continue;
            }

            var overlap = candidateTokens.Intersect(existingTokens, StringComparer.OrdinalIgnoreCase).Count();
            if (overlap == 0)
            {
                continue;
            }

            var overlapRatio = overlap / (float)Math.Min(candidateTokens.Count, existingTokens.Count);
            // A single word that is part of an accepted phrase is deferred, for example "sky"
            // after "blue sky". Any overlap for a one-token candidate means containment.
            if (candidateTokens.Count == 1 && existingTokens.Contains(candidateTokens[0], StringComparer.OrdinalIgnoreCase))
            {
                return RedundancyDecision.Defer;
            }

            // The reverse case is allowed: "blue sky" after "sky" moves on to the next existing
            // keyword.
            if (existingTokens.Count == 1 && candidateTokens.Contains(existingTokens[0], StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Both keywords have at least two tokens here. If the shorter is fully covered, a
            // longer candidate is accepted at once without checking the rest: "mountain lake view"
            // after "mountain lake" is accepted, and the reverse order is deferred.
            if (overlap == Math.Min(candidateTokens.Count, existingTokens.Count))
            {
                return candidateTokens.Count > existingTokens.Count
                    ? RedundancyDecision.Accept
                    : candidateTokens.Count < existingTokens.Count
                        ? RedundancyDecision.Defer
                        : RedundancyDecision.Skip;
            }

            // Partial overlap defers when the shared share reaches (n-1)/n of the shorter length
            // n: any shared word when n is 2, two of three when n is 3.
            if (candidateTokens.Count > 1 && existingTokens.Count > 1 && overlapRatio >= (Math.Min(candidateTokens.Count, existingTokens.Count) - 1f) / Math.Min(candidateTokens.Count, existingTokens.Count))
            {
                return RedundancyDecision.Defer;
            }
        }

        return RedundancyDecision.Accept;
    }

    /// <summary>
    /// Example: "Snowy Mountains &amp; Lakes!" becomes "snowy mountain lake"; in single-word mode,
    /// "The Red Cars" becomes ["red", "car"].
    /// </summary>
    private static IEnumerable<string> NormalizeKeyword(string keyword, bool singleWordOnly)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return [];
        }

        var text = keyword.ToLowerInvariant();
        // Ampersands and hyphens become spaces before stripping, so "sea-side" splits into two
        // words.
        text = text.Replace('&', ' ');
        text = text.Replace('-', ' ');
        text = NonKeywordCharsRegex.Replace(text, " ");
        text = WhitespaceRegex.Replace(text, " ").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Take runs after filtering, so dropped stop words do not count toward the four-token
        // limit.
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SingularizeToken)
            .Where(IsMeaningfulToken)
            .Take(MaxPhraseWords)
            .ToArray();
        if (tokens.Length == 0)
        {
            return [];
        }

        if (singleWordOnly)
        {
            return tokens.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        return [string.Join(" ", tokens)];
    }

    /// <summary>
    /// A suffix-based approximation. Tokens of three characters or fewer pass unchanged, for
    /// example "bus".
    /// </summary>
    private static string SingularizeToken(string token)
    {
        if (token.Length <= 3)
        {
            return token;
        }

        // "berries" becomes "berry".
        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 4)
        {
            return token[..^3] + "y";
        }

        // "leaves" becomes "leaf".
        if (token.EndsWith("ves", StringComparison.OrdinalIgnoreCase) && token.Length > 4)
        {
            return token[..^3] + "f";
        }

        // Removes "es": "boxes" becomes "box" and "beaches" becomes "beach".
        if ((token.EndsWith("ses", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("xes", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("zes", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("ches", StringComparison.OrdinalIgnoreCase) ||
             token.EndsWith("shes", StringComparison.OrdinalIgnoreCase)) &&
            token.Length > 4)
        {
            return token[..^2];
        }

        // Removes a final "s" unless the word ends in "ss", "us" or "is", so "glass", "cactus" and
        // "tennis" stay as they are.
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
    /// Rejects blank and one-character tokens as well as listed stop and filler words.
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

        if (StopWords.Contains(token) || MeaninglessWords.Contains(token))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Neither lowercases nor singularizes, so it expects text that NormalizeKeyword has already
    /// produced.
    /// </summary>
    private static List<string> TokenizeKeyword(string keyword)
    {
        return keyword.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(IsMeaningfulToken)
            .ToList();
    }

    /// <summary>
    /// If no token survives filtering, the keyword itself is the key.
    /// </summary>
    private static string CanonicalizeKeyword(string keyword)
    {
        var tokens = TokenizeKeyword(keyword)
            .OrderBy(token => token, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return tokens.Length == 0 ? keyword : string.Join(" ", tokens);
    }

    /// <summary>
    /// Rejects the candidate when the list is full, when it is blank after trimming, or when it has
    /// more than four words. Duplicates are found through the caller's set, and the first spelling
    /// wins.
    /// </summary>
    private static void AddCandidate(
        List<string> target,
        ISet<string> seen,
        string keyword,
        int limit)
    {
        if (target.Count >= limit || string.IsNullOrWhiteSpace(keyword))
        {
            return;
        }

        var candidate = keyword.Trim();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return;
        }

        var wordCount = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        if (wordCount == 0 || wordCount > MaxPhraseWords)
        {
            return;
        }

        if (seen.Add(candidate))
        {
            target.Add(candidate);
        }
    }

    /// <summary>
    /// Accept adds to ranked, Defer waits until ranked is built, and Skip drops the candidate.
    /// </summary>
    private enum RedundancyDecision
    {
        Accept,
        Defer,
        Skip
    }
}

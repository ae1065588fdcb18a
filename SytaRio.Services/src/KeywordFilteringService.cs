/*
 * Reduces a list of scored keywords to an accepted subset, using a JSON settings file and two word
 * lists read from a keyword filtering directory. FilterAsync normalizes and ranks the input by a
 * base score, then walks it greedily from the top. It drops candidates that are too long, below
 * the threshold, contain meta words or look like junk, and it rejects or penalizes phrases that
 * overlap ones already accepted. Each resource file is cached per path and re-read only when its
 * last write time changes. The result keeps ranked order, and targetCount is only logged.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class KeywordFilteringService : IKeywordFilteringService
{
    private const string AiPromptsDirectoryName = "AiPrompts";
    private const string KeywordFilteringDirectoryName = "KeywordFiltering";
    private const string SettingsFileName = "settings.json";
    private const string JunkWordsFileName = "junk-words.txt";
    private const string MetaWordsFileName = "meta-words.txt";

    private readonly ILogger<KeywordFilteringService> _logger;
    private readonly string _configRoot;
    /// <summary>
    /// Keys compare case-insensitively, and an entry is reused only while the file's last-write
    /// ticks equal the stored ones.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedTextFile> _textFileCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, CachedJsonFile<KeywordFilteringConfig>> _jsonFileCache = new(StringComparer.OrdinalIgnoreCase);

    public KeywordFilteringService(ILogger<KeywordFilteringService> logger)
    {
        _logger = logger;
        // The root is resolved once per instance, but the files under it are checked for changes
        // on every call.
        _configRoot = Path.Combine(
            AiContentDirectory.Resolve(AiPromptsDirectoryName),
            KeywordFilteringDirectoryName);
    }

    public async Task<IReadOnlyList<KeywordScore>> FilterAsync(
        IReadOnlyList<KeywordScore> scoredKeywords,
        int targetCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scoredKeywords);

        // Returning here happens before any file is touched, so an empty input never fails on
        // missing or empty resources.
        if (scoredKeywords.Count == 0)
        {
            return [];
        }

        // A missing file throws FileNotFoundException, and a blank word list throws
        // InvalidOperationException, so the filter fails rather than running without its
        // resources.
        var config = await ReadConfigAsync(
            Path.Combine(_configRoot, SettingsFileName),
            cancellationToken).ConfigureAwait(false);
        var junkWords = await ReadWordSetAsync(
            Path.Combine(_configRoot, JunkWordsFileName),
            cancellationToken).ConfigureAwait(false);
        var metaWords = await ReadWordSetAsync(
            Path.Combine(_configRoot, MetaWordsFileName),
            cancellationToken).ConfigureAwait(false);

        // Order matters because acceptance is greedy: higher scores are accepted first and later
        // candidates are judged against them. Ties fall back to the normalized keyword so the walk
        // is deterministic, and blank or unnormalizable keywords drop out here.
        var ranked = scoredKeywords
            .Select(PrepareKeyword)
            .Where(static item => item is not null)
            .Select(static item => item!)
            .OrderByDescending(static item => item.BaseScore)
            .ThenBy(static item => item.Score.Keyword, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // acceptedCandidates keeps the tokens that EvaluateDiversity compares against, while
        // accepted is the output list.
        var acceptedCandidates = new List<PreparedKeyword>(ranked.Count);
        var accepted = new List<KeywordScore>(ranked.Count);

        foreach (var candidate in ranked)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // With the default MaxPhraseWords of 4, a five-token phrase is skipped regardless of
            // score.
            if (candidate.Tokens.Length == 0 ||
                candidate.Tokens.Length > config.MaxPhraseWords ||
                candidate.BaseScore < config.ScoreThreshold)
            {
                continue;
            }

            if (ShouldRejectAsMeta(candidate, metaWords))
            {
                continue;
            }

            if (ShouldRejectAsJunk(candidate, junkWords, metaWords))
            {
                continue;
            }

            var diversityDecision = EvaluateDiversity(candidate, acceptedCandidates, config);
            if (diversityDecision.Reject)
            {
                continue;
            }

            // Only the penalty can push the score under the threshold here, since the base was
            // already checked. Example: base 0.62 minus penalty 0.14 gives 0.48, below the default
            // 0.50, so it is dropped.
            var finalScore = Math.Clamp(candidate.BaseScore - diversityDecision.Penalty, 0f, 1f);
            if (finalScore < config.ScoreThreshold)
            {
                continue;
            }

            var acceptedScore = CreateAcceptedScore(
                candidate.Score,
                diversityDecision.Penalty,
                finalScore);
            var acceptedCandidate = candidate with
            {
                Score = acceptedScore,
                BaseScore = finalScore
            };

            acceptedCandidates.Add(acceptedCandidate);
            accepted.Add(acceptedScore);
        }

        _logger.LogInformation(
            "Keyword filtering completed. InputCount={InputCount} AcceptedCount={AcceptedCount} TargetCount={TargetCount} Threshold={Threshold}",
            scoredKeywords.Count,
            accepted.Count,
            targetCount,
            config.ScoreThreshold);

        return accepted;
    }

    /// <summary>
    /// Returns null for keywords that are blank before or after normalization, and copies the score
    /// so the output carries the normalized text.
    /// </summary>
    private static PreparedKeyword? PrepareKeyword(KeywordScore score)
    {
        if (string.IsNullOrWhiteSpace(score.Keyword))
        {
            return null;
        }

        var normalizedKeyword = KeywordNormalizationService.NormalizeKeywordText(score.Keyword);
        if (string.IsNullOrWhiteSpace(normalizedKeyword))
        {
            return null;
        }

        var tokens = normalizedKeyword
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return null;
        }

        return new PreparedKeyword(
            new KeywordScore
            {
                Keyword = normalizedKeyword,
                ClipScore = score.ClipScore,
                RuleScore = score.RuleScore,
                RuleScoreAdjustment = score.RuleScoreAdjustment,
                DiversityPenalty = score.DiversityPenalty,
                FinalScore = score.FinalScore,
                ConfidenceLevel = score.ConfidenceLevel,
                Accepted = score.Accepted,
                Reason = score.Reason
            },
            normalizedKeyword,
            tokens,
            ResolveBaseScore(score));
    }

    /// <summary>
    /// A positive FinalScore wins. Otherwise the component sum is used when positive, else
    /// ClipScore, and each result is clamped to 0..1. Example: clip 0.4, rule 0.3, adjustment 0.05
    /// and penalty 0.1 give 0.65.
    /// </summary>
    private static float ResolveBaseScore(KeywordScore score)
    {
        if (score.FinalScore > 0f)
        {
            return Math.Clamp(score.FinalScore, 0f, 1f);
        }

        var pragmatic = score.ClipScore + score.RuleScore + score.RuleScoreAdjustment - score.DiversityPenalty;
        if (pragmatic > 0f)
        {
            return Math.Clamp(pragmatic, 0f, 1f);
        }

        return Math.Clamp(score.ClipScore, 0f, 1f);
    }

    /// <summary>
    /// A single token found in the meta set rejects the whole phrase.
    /// </summary>
    private static bool ShouldRejectAsMeta(
        PreparedKeyword candidate,
        ISet<string> metaWords)
    {
        return candidate.Tokens.Any(metaWords.Contains);
    }

    /// <summary>
    /// A phrase is junk if it is one junk or meta word, made up only of such words, or starts or
    /// ends with a junk word. So "the red car" fails when "the" is junk, but "red the car" passes.
    /// </summary>
    private static bool ShouldRejectAsJunk(
        PreparedKeyword candidate,
        ISet<string> junkWords,
        ISet<string> metaWords)
    {
        if (candidate.Tokens.Length == 1)
        {
            return junkWords.Contains(candidate.Tokens[0]) || metaWords.Contains(candidate.Tokens[0]);
        }

        if (candidate.Tokens.All(token => junkWords.Contains(token) || metaWords.Contains(token)))
        {
            return true;
        }

        return junkWords.Contains(candidate.Tokens[0]) ||
               junkWords.Contains(candidate.Tokens[^1]);
    }

    /// <summary>
    /// Penalties from different accepted phrases do not add up; the largest applies. An exact
    /// normalized match, or containing an accepted phrase of two or more tokens, rejects outright.
    /// </summary>
    private static DiversityDecision EvaluateDiversity(
        PreparedKeyword candidate,
        IReadOnlyList<PreparedKeyword> accepted,
        KeywordFilteringConfig config)
    {
        var penalty = 0f;

        foreach (var existing in accepted)
        {
            if (string.Equals(
                candidate.NormalizedKeyword,
                existing.NormalizedKeyword,
                StringComparison.OrdinalIgnoreCase))
            {
                return new DiversityDecision(0f, true);
            }

            // Intersect works on distinct tokens, so word order is ignored and repeated tokens
            // count once. This is why "car red" against accepted "red car" ends up in the
            // near-duplicate branch rather than being rejected.
            var overlap = candidate.Tokens.Intersect(existing.Tokens, StringComparer.OrdinalIgnoreCase).Count();
            if (overlap == 0)
            {
                continue;
            }

            var minTokenCount = Math.Min(candidate.Tokens.Length, existing.Tokens.Length);
            var candidateContainsExisting =
                candidate.Tokens.Length > existing.Tokens.Length && overlap == existing.Tokens.Length;
            var existingContainsCandidate =
                existing.Tokens.Length > candidate.Tokens.Length && overlap == candidate.Tokens.Length;

            if (candidateContainsExisting)
            {
                // Example: with "red car" accepted, "big red car" is rejected. With only "car"
                // accepted, it gets SingleAnchorLongPhrasePenalty, 0.14 by default.
                if (existing.Tokens.Length >= 2)
                {
                    return new DiversityDecision(0f, true);
                }

                penalty = Math.Max(
                    penalty,
                    candidate.Tokens.Length >= 3
                        ? config.SingleAnchorLongPhrasePenalty
                        : config.SingleAnchorPhrasePenalty);
            }
            else if (existingContainsCandidate)
            {
                // Example: with "big red car" accepted, "red car" gets GenericBackoffPenalty, 0.06
                // by default.
                penalty = Math.Max(penalty, config.GenericBackoffPenalty);
            }
            else if (candidate.Tokens.Length > 1 &&
                     existing.Tokens.Length > 1 &&
                     minTokenCount >= 3 &&
                     overlap >= minTokenCount - 1)
            {
                // Reached when both phrases have at least three tokens and share all but at most
                // one of the shorter phrase's tokens. Example: "fast red sports car" against "slow
                // red sports car" gives minTokenCount 4 and overlap 3.
                penalty = Math.Max(penalty, config.NearDuplicatePhrasePenalty);
            }
        }

        return new DiversityDecision(penalty, false);
    }

    /// <summary>
    /// The penalty is formatted with up to three decimals, so 0.14 appends "diversity penalty 0.14"
    /// after any existing reason.
    /// </summary>
    private static string BuildAcceptedReason(string existingReason, float diversityPenalty)
    {
        if (diversityPenalty <= 0f)
        {
            return existingReason;
        }

        var diversityReason = $"diversity penalty {diversityPenalty:0.###}";
        if (string.IsNullOrWhiteSpace(existingReason))
        {
            return diversityReason;
        }

        return existingReason + "; " + diversityReason;
    }

    private static KeywordScore CreateAcceptedScore(
        KeywordScore source,
        float diversityPenalty,
        float finalScore)
    {
        // Confidence is reclassified from the penalized final score, not copied from the input.
        return new KeywordScore
        {
            Keyword = source.Keyword,
            ClipScore = source.ClipScore,
            RuleScore = source.RuleScore,
            RuleScoreAdjustment = source.RuleScoreAdjustment,
            DiversityPenalty = diversityPenalty,
            FinalScore = finalScore,
            ConfidenceLevel = KeywordScoringService.ClassifyConfidence(finalScore),
            Accepted = true,
            Reason = BuildAcceptedReason(source.Reason, diversityPenalty)
        };
    }

    /// <summary>
    /// Each entry goes through the same normalization as keywords so set lookups match candidate
    /// tokens. Blank lines and lines starting with '#' are skipped.
    /// </summary>
    private async Task<HashSet<string>> ReadWordSetAsync(string path, CancellationToken cancellationToken)
    {
        var lines = await ReadRequiredTextAsync(path, cancellationToken).ConfigureAwait(false);
        return lines
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static line => line.Trim())
            .Where(static line => line.Length > 0 && !line.StartsWith('#'))
            .Select(KeywordNormalizationService.NormalizeKeywordText)
            .Where(static line => !string.IsNullOrWhiteSpace(line))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Content is trimmed before caching. A blank file throws without being cached, so the next
    /// call reads it again.
    /// </summary>
    private async Task<string> ReadRequiredTextAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Keyword filtering resource file was not found: '{path}'.", path);
        }

        var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
        if (_textFileCache.TryGetValue(path, out var cached) &&
            cached.LastWriteTicks == lastWriteTicks)
        {
            return cached.Content;
        }

        var content = (await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)).Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException($"Keyword filtering resource is empty: '{path}'.");
        }

        _textFileCache[path] = new CachedTextFile(lastWriteTicks, content);
        return content;
    }

    /// <summary>
    /// Properties absent from the JSON keep their initializer defaults, and a literal null document
    /// yields a config made entirely of defaults.
    /// </summary>
    private async Task<KeywordFilteringConfig> ReadConfigAsync(
        string path,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Keyword filtering resource file was not found: '{path}'.", path);
        }

        var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
        if (_jsonFileCache.TryGetValue(path, out var cached) &&
            cached.LastWriteTicks == lastWriteTicks)
        {
            return cached.Value;
        }

        // The stream is disposed asynchronously once deserialization finishes.
        await using var stream = File.OpenRead(path);
        var value = await JsonSerializer.DeserializeAsync<KeywordFilteringConfig>(
            stream,
            cancellationToken: cancellationToken).ConfigureAwait(false) ?? new KeywordFilteringConfig();
        _jsonFileCache[path] = new CachedJsonFile<KeywordFilteringConfig>(lastWriteTicks, value);
        return value;
    }

    /// <summary>
    /// BaseScore is the value used for ranking and threshold checks, and Score holds the normalized
    /// copy that becomes output.
    /// </summary>
    private sealed record PreparedKeyword(
        KeywordScore Score,
        string NormalizedKeyword,
        string[] Tokens,
        float BaseScore);

    private sealed record DiversityDecision(float Penalty, bool Reject);

    private sealed record CachedTextFile(long LastWriteTicks, string Content);

    private sealed record CachedJsonFile<T>(long LastWriteTicks, T Value);

    /// <summary>
    /// Each initializer is the value used when settings.json leaves that property out.
    /// </summary>
    private sealed class KeywordFilteringConfig
    {
        public float ScoreThreshold { get; init; } = 0.50f;

        public float SingleAnchorPhrasePenalty { get; init; } = 0.08f;

        public float SingleAnchorLongPhrasePenalty { get; init; } = 0.14f;

        public float GenericBackoffPenalty { get; init; } = 0.06f;

        public float NearDuplicatePhrasePenalty { get; init; } = 0.10f;

        public int MaxPhraseWords { get; init; } = 4;
    }
}

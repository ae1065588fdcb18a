/*
 * Scores how good a generated keyword set is, using thresholds read from a JSON settings file and
 * a list of generic words, both kept in files under a resolved prompts directory. AnalyzeAsync
 * loads both files through a path-keyed cache that is refreshed when a file's last-write time
 * changes. It then computes densities and ratios over the keywords, and each one that crosses its
 * threshold adds an issue and a suggestion. Five of the metrics are blended into a weighted
 * confidence, which is reduced by the density of structured-output artifacts and then mapped to a
 * quality level. The cache is the only state shared between calls, and a missing resource file
 * makes every call throw.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Settings-driven keyword quality analyzer.
/// </summary>
public sealed class KeywordQualityAnalyzer : IKeywordQualityAnalyzer
{
    /// <summary>
    /// Matches a triple backtick, a quote followed by optional whitespace and a colon, or one of
    /// the label words when bounded on the left by the start, whitespace, a quote, bracket or comma
    /// and on the right by similar characters or the end; so "json" and "Title: sunset" match,
    /// while "subtitle" does not because the 'b' before "title" is not an allowed boundary.
    /// </summary>
    private static readonly Regex StructuredArtifactRegex = new(
        "```|\"\\s*:|(?:^|[\\s\"'`\\{\\[\\(\\],;])(?:title|headline|description|keyword|keywords|category|categories|json)(?:[\\s\"'`\\}\\]\\),;:]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Catches label words the regex misses because of their boundaries: "title-description" fails
    /// the regex since '-' is not a boundary character, but tokenizing yields two label tokens and
    /// flags it.
    /// </summary>
    private static readonly HashSet<string> StructuredArtifactTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "title",
        "headline",
        "description",
        "keyword",
        "keywords",
        "category",
        "categories",
        "json"
    };

    private const string AiPromptsDirectoryName = "AiPrompts";
    private const string QualityDirectoryName = "QualityAnalysis";
    private const string KeywordSettingsFileName = "keyword-settings.json";
    private const string GenericKeywordsFileName = "generic-keywords.txt";

    /// <summary>
    /// Fixed once in the constructor, so a change in where the prompts directory resolves is only
    /// seen by a new instance.
    /// </summary>
    private readonly string _qualityRoot;
    /// <summary>
    /// Keyed by full path, ignoring case; each entry holds the trimmed file text plus the write
    /// time it was read at.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedTextFile> _fileCache = new(StringComparer.OrdinalIgnoreCase);

    public KeywordQualityAnalyzer()
    {
        _qualityRoot = ResolveQualityDirectory();
    }

    /// <inheritdoc />
    public async Task<KeywordQualityAnalysisResult> AnalyzeAsync(
        QualityAnalysisRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();

        // Both files are looked up on every call, but unchanged files come from the cache; a
        // missing file throws FileNotFoundException here.
        var settings = await LoadSettingsAsync(ct).ConfigureAwait(false);
        var genericKeywords = await LoadWordListAsync(GenericKeywordsFileName, ct).ConfigureAwait(false);

        // A null keyword list is treated as empty, so every metric below runs and returns its
        // empty-input value.
        var keywords = request.Keywords ?? Array.Empty<KeywordScore>();

        var duplicateDensity = ConfidenceScoringService.CalculateDuplicateDensity(keywords);
        var diversity = ConfidenceScoringService.CalculateKeywordDiversity(keywords);
        var clipConfidence = ConfidenceScoringService.CalculateClipConfidence(keywords);
        var genericDensity = CalculateGenericKeywordDensity(keywords, genericKeywords);
        var dominantTokenRatio = CalculateDominantTokenRatio(keywords);
        var countQuality = CalculateCountQuality(keywords.Count, request.TargetKeywordCount, settings);
        // Every metric is computed up front because the checks below and the final weighted score
        // share them.
        var structuredArtifactAnalysis = AnalyzeStructuredArtifacts(keywords);

        var issues = new List<QualityIssue>();
        var suggestions = new List<string>();

        // With a target of 30 and coverage 0.60, ceil(18) is 18, so 17 survivors is flagged; fewer
        // than the minimum (16 by default) is flagged even when no target is set.
        if (keywords.Count < settings.MinimumSurvivingKeywords ||
            (request.TargetKeywordCount > 0 &&
             keywords.Count < Math.Ceiling(request.TargetKeywordCount * settings.MinimumTargetCoverage)))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.InsufficientKeywords,
                Message = $"Only {keywords.Count} final keywords survived quality filtering.",
                Severity = QualityLevel.Fair,
                RelatedField = "Keywords"
            });
            suggestions.Add("Retry generation or add a stronger subject/context hint to increase keyword coverage.");
        }

        // At or above the severe threshold (0.18 by default) the issue is rated Poor, otherwise
        // Fair.
        if (duplicateDensity >= settings.DuplicateDensityThreshold)
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.DuplicateKeywords,
                Message = $"Keyword duplicate density is high ({duplicateDensity:P0}).",
                Severity = duplicateDensity >= settings.SevereDuplicateDensityThreshold ? QualityLevel.Poor : QualityLevel.Fair,
                RelatedField = "Keywords"
            });
            suggestions.Add("Review repeated keywords during moderation or retry with a more specific hint.");
        }

        if (genericDensity >= settings.GenericKeywordDensityThreshold)
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.GenericKeywords,
                Message = $"Too many generic keywords were detected ({genericDensity:P0}).",
                Severity = QualityLevel.Fair,
                RelatedField = "Keywords"
            });
            suggestions.Add("Prefer more concrete objects, actions, and scene details over generic adjectives.");
        }

        if (clipConfidence <= settings.LowClipConfidenceThreshold)
        {
            // GetClipSignal falls back to the final score for keywords without a clip score; at
            // most five non-blank examples go into the message.
            var examples = keywords
                .Where(keyword => GetClipSignal(keyword) <= settings.LowClipKeywordThreshold)
                .Select(keyword => keyword.Keyword)
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .Take(5)
                .ToArray();
            var examplesText = examples.Length == 0
                ? string.Empty
                : $" Examples: {string.Join(", ", examples)}.";

            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.VisualIrrelevance,
                Message = $"Average keyword-image relevance is low ({clipConfidence:F2}).{examplesText}",
                Severity = clipConfidence <= settings.VeryLowClipConfidenceThreshold ? QualityLevel.Poor : QualityLevel.Fair,
                RelatedField = "Keywords"
            });
            suggestions.Add("Retry with a more grounded prompt hint if the image contains a clear subject or place.");
        }

        // Either condition alone raises this issue, and it reuses the GenericKeywords issue type
        // rather than a separate one.
        if (diversity <= settings.LowDiversityThreshold || dominantTokenRatio >= settings.OverRepetitionThreshold)
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.GenericKeywords,
                Message = $"Keyword diversity is low ({diversity:F2}) and repetition is elevated.",
                Severity = QualityLevel.Fair,
                RelatedField = "Keywords"
            });
            suggestions.Add("A more specific style or object hint may improve keyword variety.");
        }

        // With a target of 30 and the default 1.18, ceil(35.4) is 36, so 37 keywords is flagged;
        // an empty set never is.
        if (keywords.Count > 0 &&
            request.TargetKeywordCount > 0 &&
            keywords.Count > Math.Ceiling(request.TargetKeywordCount * settings.OverKeywordingThreshold))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.OverKeywording,
                Message = $"Final keyword count ({keywords.Count}) significantly exceeds the requested target ({request.TargetKeywordCount}).",
                Severity = QualityLevel.Acceptable,
                RelatedField = "Keywords"
            });
            suggestions.Add("Trim the keyword set during moderation if it looks bloated or repetitive.");
        }

        if (structuredArtifactAnalysis.Count > 0)
        {
            var examplesText = structuredArtifactAnalysis.Examples.Length == 0
                ? string.Empty
                : $" Examples: {string.Join(", ", structuredArtifactAnalysis.Examples)}.";
            // Severity uses the density of flagged keywords, not their count, so one bad keyword
            // among many may stay Fair.
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.InvalidOutput,
                Message = $"Keyword set contains structured-output artifacts or invalid characters ({structuredArtifactAnalysis.Count} keyword{(structuredArtifactAnalysis.Count == 1 ? string.Empty : "s")}, {structuredArtifactAnalysis.Density:P0}).{examplesText}",
                Severity = structuredArtifactAnalysis.Density >= settings.SevereStructuredArtifactDensityThreshold
                    ? QualityLevel.Poor
                    : QualityLevel.Fair,
                RelatedField = "Keywords"
            });
            suggestions.Add("Discard and regenerate results when keywords contain labels like title, description, categories, JSON fragments, or non-letter symbols.");
        }

        // The weights add up to 1.0, so inputs in the 0..1 range give a result in that range;
        // duplicate and generic densities are inverted so lower density scores higher.
        var confidenceContribution =
            clipConfidence * 0.34 +
            diversity * 0.24 +
            (1d - duplicateDensity) * 0.18 +
            (1d - genericDensity) * 0.14 +
            countQuality * 0.10;

        // Clamped in case any of the inputs falls outside 0..1.
        confidenceContribution = Clamp01(confidenceContribution);
        // Artifacts scale the score down: density 0.2 times 1.45 gives 0.29, so the score is
        // multiplied by 0.71; a density above about 0.69 makes the factor negative and the clamp
        // yields 0.
        confidenceContribution = Clamp01(
            confidenceContribution * (1d - (structuredArtifactAnalysis.Density * settings.StructuredArtifactConfidencePenaltyMultiplier)));
        // The level is derived from the unrounded score; only the returned number is rounded to
        // three places.
        var qualityLevel = ConfidenceScoringService.MapQualityLevel(confidenceContribution);

        return new KeywordQualityAnalysisResult
        {
            QualityLevel = qualityLevel,
            Issues = issues,
            Suggestions = suggestions
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            ConfidenceContribution = Math.Round(confidenceContribution, 3, MidpointRounding.AwayFromZero)
        };
    }

    private async Task<KeywordQualityAnalysisSettings> LoadSettingsAsync(CancellationToken ct)
    {
        var path = Path.Combine(_qualityRoot, KeywordSettingsFileName);
        var json = await ReadRequiredTextAsync(path, ct).ConfigureAwait(false);
        // Uses default serializer options, so property names must match exactly; properties absent
        // from the JSON keep the initializer defaults, and a literal null falls back to all
        // defaults. Because the text is trimmed, an empty or whitespace-only file throws
        // JsonException.
        return JsonSerializer.Deserialize<KeywordQualityAnalysisSettings>(json) ?? new KeywordQualityAnalysisSettings();
    }

    private async Task<HashSet<string>> LoadWordListAsync(string fileName, CancellationToken ct)
    {
        var path = Path.Combine(_qualityRoot, fileName);
        var content = await ReadRequiredTextAsync(path, ct).ConfigureAwait(false);
        // One entry per line with blank lines skipped; the set ignores case, matching the
        // lowercased keywords produced by NormalizeKeyword.
        return content
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private async Task<string> ReadRequiredTextAsync(string path, CancellationToken ct)
    {
        // Existence is checked before the cache, so a deleted file throws instead of returning
        // stale cached text.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Quality-analysis resource file was not found: '{path}'.", path);
        }

        var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;

        // A cached entry is reused only while the file's last-write ticks are unchanged.
        if (_fileCache.TryGetValue(path, out var cached) && cached.LastWriteTicks == lastWriteTicks)
            return cached.Content;

        var content = (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)).Trim();
        // Concurrent callers may both read the file and store the result; the later write simply
        // replaces the entry.
        _fileCache[path] = new CachedTextFile(lastWriteTicks, content);
        return content;
    }

    /// <summary>
    /// Fraction of keywords whose whole normalized text is in the generic list, for example 3 of 25
    /// gives 0.12, which meets the default threshold of 0.12.
    /// </summary>
    private static double CalculateGenericKeywordDensity(
        IReadOnlyList<KeywordScore> keywords,
        IReadOnlySet<string> genericKeywords)
    {
        if (keywords == null || keywords.Count == 0 || genericKeywords == null || genericKeywords.Count == 0)
        {
            return 0d;
        }

        var genericCount = 0;
        foreach (var keyword in keywords)
        {
            var normalized = NormalizeKeyword(keyword.Keyword);
            if (!string.IsNullOrWhiteSpace(normalized) && genericKeywords.Contains(normalized))
            {
                genericCount++;
            }
        }

        return Clamp01((double)genericCount / keywords.Count);
    }

    /// <summary>
    /// Flags keywords that look like structured-output labels or fragments, or that contain
    /// characters the keyword rule rejects, returning the flagged count, their share of all
    /// keywords and up to five distinct examples.
    /// </summary>
    private static StructuredArtifactAnalysisResult AnalyzeStructuredArtifacts(IReadOnlyList<KeywordScore> keywords)
    {
        if (keywords == null || keywords.Count == 0)
        {
            return new StructuredArtifactAnalysisResult(0, 0d, Array.Empty<string>());
        }

        var examples = new List<string>();
        foreach (var keyword in keywords)
        {
            var text = keyword.Keyword?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            if (LooksLikeStructuredArtifactKeyword(text) || ContainsInvalidKeywordCharacters(text))
            {
                examples.Add(text);
            }
        }

        // The denominator includes blank keywords, which are never flagged, so 2 flagged among 20
        // entries gives 0.10 even if some entries are blank.
        var density = examples.Count == 0
            ? 0d
            : Clamp01((double)examples.Count / keywords.Count);

        return new StructuredArtifactAnalysisResult(
            examples.Count,
            density,
            examples
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToArray());
    }

    /// <summary>
    /// Share of all tokens taken by the most frequent token: "red car", "red door" and "red sky"
    /// yield six tokens with "red" three times, giving 0.5.
    /// </summary>
    private static double CalculateDominantTokenRatio(IReadOnlyList<KeywordScore> keywords)
    {
        if (keywords == null || keywords.Count == 0)
        {
            return 0d;
        }

        var frequency = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var totalTokens = 0;

        foreach (var keyword in keywords)
        {
            // Tokens shorter than three characters are ignored by ExtractTokens, so they count
            // toward neither the numerator nor the denominator.
            foreach (var token in ExtractTokens(keyword.Keyword))
            {
                totalTokens++;
                frequency[token] = frequency.TryGetValue(token, out var count) ? count + 1 : 1;
            }
        }

        if (totalTokens == 0 || frequency.Count == 0)
        {
            return 0d;
        }

        var dominant = frequency.Values.Max();
        return Clamp01((double)dominant / totalTokens);
    }

    /// <summary>
    /// Piecewise score for how close the count is to the target. With defaults and a target of 30:
    /// 12 gives ratio 0.4 and 0.367; 24 gives 0.8 and 0.85; 33 gives 1.1 and 0.90; 40 exceeds 1.18
    /// and gets 0.62. The score jumps from 0.55 to 0.70 at the coverage threshold and drops from
    /// 0.82 to 0.62 past the over-keywording threshold.
    /// </summary>
    private static double CalculateCountQuality(
        int actualCount,
        int targetCount,
        KeywordQualityAnalysisSettings settings)
    {
        if (actualCount <= 0)
        {
            return 0d;
        }

        // Without a target, only the minimum survivor count decides between the two fixed scores.
        if (targetCount <= 0)
        {
            return actualCount >= settings.MinimumSurvivingKeywords ? 0.75 : 0.40;
        }

        var ratio = (double)actualCount / targetCount;
        if (ratio < settings.MinimumTargetCoverage)
        {
            return Clamp01(ratio / settings.MinimumTargetCoverage * 0.55);
        }

        if (ratio <= 1.0)
        {
            return Clamp01(0.70 + ((ratio - settings.MinimumTargetCoverage) / (1.0 - settings.MinimumTargetCoverage) * 0.30));
        }

        if (ratio <= settings.OverKeywordingThreshold)
        {
            return Clamp01(1.0 - ((ratio - 1.0) / (settings.OverKeywordingThreshold - 1.0) * 0.18));
        }

        return 0.62;
    }

    private static string NormalizeKeyword(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // A null separator splits on any whitespace, so runs of spaces, tabs or newlines collapse
        // to single spaces before lowercasing.
        return string.Join(" ", value
                .Split(null as char[], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Trim()
            .ToLowerInvariant();
    }

    /// <summary>
    /// Yields lowercased runs of letters or digits at least three characters long, split at any
    /// other character: "AI-generated, 4k photo" yields "generated" and "photo". The buffer is
    /// sized to the whole input and reused by resetting the length after each token.
    /// </summary>
    private static IEnumerable<string> ExtractTokens(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        var buffer = new char[value.Length];
        var length = 0;

        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                buffer[length++] = char.ToLowerInvariant(character);
                continue;
            }

            // Consecutive separators produce no empty tokens.
            if (length == 0)
            {
                continue;
            }

            if (length > 2)
            {
                yield return new string(buffer, 0, length);
            }

            length = 0;
        }

        // Emits the last token when the text ends in a letter or digit.
        if (length > 2)
        {
            yield return new string(buffer, 0, length);
        }
    }

    private static bool LooksLikeStructuredArtifactKeyword(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (StructuredArtifactRegex.IsMatch(value))
        {
            return true;
        }

        // Braces or brackets anywhere mark the keyword, even when no label word is present.
        if (value.IndexOf('{') >= 0 ||
            value.IndexOf('}') >= 0 ||
            value.IndexOf('[') >= 0 ||
            value.IndexOf(']') >= 0)
        {
            return true;
        }

        // Two label tokens are needed, so a real keyword containing a single word such as "title"
        // is not flagged at this step.
        var artifactTokenCount = 0;
        foreach (var token in ExtractTokens(value))
        {
            if (StructuredArtifactTokens.Contains(token))
            {
                artifactTokenCount++;
                if (artifactTokenCount >= 2)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool ContainsInvalidKeywordCharacters(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The trimmed text is checked, so leading or trailing whitespace alone never counts as an
        // invalid character.
        return !AttributionMetadataDraft.ContainsOnlyKeywordLettersAndSpaces(value.Trim());
    }

    private static double Clamp01(double value)
    {
        // NaN and infinity map to 0, so a division by zero upstream lowers the score instead of
        // propagating.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0d;
        }

        return Math.Clamp(value, 0d, 1d);
    }

    private static double GetClipSignal(KeywordScore keyword)
    {
        // A clip score of zero or less is treated as missing, and the final score stands in for
        // it.
        return keyword.ClipScore > 0f
            ? Clamp01(keyword.ClipScore)
            : Clamp01(keyword.FinalScore);
    }

    private static string ResolveQualityDirectory()
    {
        return Path.Combine(AiContentDirectory.Resolve(AiPromptsDirectoryName), QualityDirectoryName);
    }

    private sealed record CachedTextFile(long LastWriteTicks, string Content);

    /// <summary>
    /// Each default applies when the settings file leaves that property out.
    /// </summary>
    private sealed class KeywordQualityAnalysisSettings
    {
        public int MinimumSurvivingKeywords { get; init; } = 16;

        public double MinimumTargetCoverage { get; init; } = 0.60;

        public double DuplicateDensityThreshold { get; init; } = 0.08;

        public double SevereDuplicateDensityThreshold { get; init; } = 0.18;

        public double GenericKeywordDensityThreshold { get; init; } = 0.12;

        public double LowDiversityThreshold { get; init; } = 0.52;

        public double OverRepetitionThreshold { get; init; } = 0.22;

        public double LowClipConfidenceThreshold { get; init; } = 0.42;

        public double VeryLowClipConfidenceThreshold { get; init; } = 0.28;

        public double LowClipKeywordThreshold { get; init; } = 0.32;

        public double OverKeywordingThreshold { get; init; } = 1.18;

        public double StructuredArtifactDensityThreshold { get; init; } = 0.06;

        public double SevereStructuredArtifactDensityThreshold { get; init; } = 0.12;

        public double StructuredArtifactConfidencePenaltyMultiplier { get; init; } = 1.45;
    }

    /// <summary>
    /// Count is the number of flagged keywords, Density is their share of all keywords, and
    /// Examples holds at most five distinct texts.
    /// </summary>
    private sealed record StructuredArtifactAnalysisResult(
        int Count,
        double Density,
        string[] Examples);
}

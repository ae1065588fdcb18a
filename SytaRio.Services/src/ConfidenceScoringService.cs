/*
 * Rates generated metadata and keywords on a 0–1 confidence scale and maps the overall score to a
 * quality level. ScoreAsync computes separate signals from the request: keyword clip scores,
 * duplicates, diversity, count coverage, metadata completeness, title, description and agreement
 * with supplied context. It blends them into keyword and field components, then into an overall
 * score. Upstream analysis results replace those two components whenever their contribution is
 * positive. Every value passes through Clamp01, so NaN or infinite inputs count as 0. The only
 * shared state is the read-only stop-word set.
 */
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class ConfidenceScoringService : IConfidenceScoringService
{
    /// <summary>
    /// Case-insensitive. ExtractTokens drops these words as well as any token of two characters or
    /// fewer, so they never count toward diversity, repetition or context overlap.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "at", "by", "for", "from", "in", "is", "of", "on", "or", "the", "to", "with"
    };

    /// <summary>
    /// The work runs synchronously and a completed task is returned. Cancellation is checked once,
    /// before any scoring.
    /// </summary>
    public Task<ConfidenceResult> ScoreAsync(
        QualityAnalysisRequest request,
        KeywordQualityAnalysisResult keywordAnalysis,
        MetadataFieldQualityAnalysisResult metadataAnalysis,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(keywordAnalysis);
        ArgumentNullException.ThrowIfNull(metadataAnalysis);
        ct.ThrowIfCancellationRequested();

        var clipConfidence = CalculateClipConfidence(request.Keywords);
        var duplicateDensity = CalculateDuplicateDensity(request.Keywords);
        var keywordDiversity = CalculateKeywordDiversity(request.Keywords);
        var keywordCountCoverage = CalculateKeywordCountCoverage(request.Keywords.Count, request.TargetKeywordCount);
        var metadataCompleteness = CalculateMetadataCompleteness(request.Metadata);
        var contextConsistency = CalculateContextConsistency(request);

        var titleConfidence = CalculateTitleConfidence(request.Metadata.Title);
        var descriptionConfidence = CalculateDescriptionConfidence(request.Metadata.Description, contextConsistency);

        // A zero or negative upstream contribution falls back to the local blend, whose weights
        // sum to 1. For example, clip 0.8, diversity 0.6, duplicate density 0.1 and coverage 1
        // give 0.336 + 0.156 + 0.162 + 0.14 = 0.794.
        var keywordComponent = keywordAnalysis.ConfidenceContribution > 0
            ? Clamp01(keywordAnalysis.ConfidenceContribution)
            : WeightedAverage(
                (clipConfidence, 0.42),
                (keywordDiversity, 0.26),
                (1d - duplicateDensity, 0.18),
                (keywordCountCoverage, 0.14));

        // The fallback weights also sum to 1. Title and description therefore feed the overall
        // score both directly and through this component.
        var fieldComponent = metadataAnalysis.ConfidenceContribution > 0
            ? Clamp01(metadataAnalysis.ConfidenceContribution)
            : WeightedAverage(
                (titleConfidence, 0.36),
                (descriptionConfidence, 0.34),
                (metadataCompleteness, 0.30));

        // The weights sum to 1.00. The keyword component carries the most weight, and the field
        // component the least.
        var overallConfidence = WeightedAverage(
            (keywordComponent, 0.29),
            (titleConfidence, 0.12),
            (descriptionConfidence, 0.16),
            (clipConfidence, 0.16),
            (metadataCompleteness, 0.11),
            (contextConsistency, 0.10),
            (fieldComponent, 0.06));

        // The quality level is taken from the unrounded overall value. A displayed 0.880 can
        // therefore still map to Strong if the raw value was 0.8795.
        return Task.FromResult(new ConfidenceResult
        {
            OverallConfidence = Round(overallConfidence),
            KeywordConfidence = Round(keywordComponent),
            DescriptionConfidence = Round(descriptionConfidence),
            TitleConfidence = Round(titleConfidence),
            ClipConfidence = Round(clipConfidence),
            QualityLevel = MapQualityLevel(overallConfidence)
        });
    }

    /// <summary>
    /// Each threshold is an inclusive lower bound: 0.72 maps to Strong and 0.7199 to Acceptable.
    /// NaN clamps to 0 and becomes Risky.
    /// </summary>
    internal static QualityLevel MapQualityLevel(double value)
    {
        var boundedValue = Clamp01(value);
        return boundedValue switch
        {
            >= 0.88d => QualityLevel.Excellent,
            >= 0.72d => QualityLevel.Strong,
            >= 0.54d => QualityLevel.Acceptable,
            >= 0.34d => QualityLevel.Weak,
            _ => QualityLevel.Risky
        };
    }

    internal static double CalculateClipConfidence(IReadOnlyList<KeywordScore> keywords)
    {
        if (keywords is null || keywords.Count == 0)
        {
            return 0d;
        }

        double sum = 0d;
        var count = 0;
        foreach (var keyword in keywords)
        {
            // A non-positive ClipScore falls back to FinalScore for that keyword. The result is
            // the plain mean of the clamped per-keyword scores.
            var score = keyword.ClipScore > 0 ? keyword.ClipScore : keyword.FinalScore;
            sum += Clamp01(score);
            count++;
        }

        return count == 0 ? 0d : sum / count;
    }

    /// <summary>
    /// Lists with one keyword or none return 0, since no duplicate is possible.
    /// </summary>
    internal static double CalculateDuplicateDensity(IReadOnlyList<KeywordScore> keywords)
    {
        if (keywords is null || keywords.Count <= 1)
        {
            return 0d;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var duplicates = 0;
        foreach (var keyword in keywords)
        {
            var normalized = NormalizeKeyword(keyword.Keyword);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            if (!seen.Add(normalized))
            {
                duplicates++;
            }
        }

        // The first occurrence of a keyword is never counted, and blank keywords still count in
        // the denominator. For example, "Sky", "sky ", "tree", "  " gives 1 duplicate out of 4,
        // which is 0.25.
        return Clamp01((double)duplicates / keywords.Count);
    }

    internal static double CalculateKeywordDiversity(IReadOnlyList<KeywordScore> keywords)
    {
        if (keywords is null || keywords.Count == 0)
        {
            return 0d;
        }

        var normalizedKeywords = keywords
            .Select(keyword => NormalizeKeyword(keyword.Keyword))
            .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
            .ToArray();

        if (normalizedKeywords.Length == 0)
        {
            return 0d;
        }

        var uniqueCount = normalizedKeywords.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var tokenSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tokenCount = 0;
        foreach (var keyword in normalizedKeywords)
        {
            foreach (var token in ExtractTokens(keyword))
            {
                tokenSet.Add(token);
                tokenCount++;
            }
        }

        var uniqueRatio = (double)uniqueCount / normalizedKeywords.Length;
        // The token ratio is doubled and capped, so it saturates once half the tokens are unique.
        // For example, "red car", "blue car" and "car" give 3 unique tokens out of 5: 0.6 × 2 =
        // 1.2, which caps to 1.
        var tokenDiversityRatio = tokenCount == 0 ? 0d : Clamp01((double)tokenSet.Count / tokenCount * 2d);
        return Clamp01(uniqueRatio * 0.55d + tokenDiversityRatio * 0.45d);
    }

    /// <summary>
    /// A count above the target caps at 1 and is not penalised. A target of zero or less yields 0
    /// rather than dividing by zero.
    /// </summary>
    internal static double CalculateKeywordCountCoverage(int actualKeywordCount, int targetKeywordCount)
    {
        if (actualKeywordCount <= 0 || targetKeywordCount <= 0)
        {
            return 0d;
        }

        return Clamp01((double)actualKeywordCount / targetKeywordCount);
    }

    /// <summary>
    /// Only presence is checked, not quality. The weights sum to 1, so a metadata object with only
    /// a description scores 0.26.
    /// </summary>
    internal static double CalculateMetadataCompleteness(FinalMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var titlePresence = string.IsNullOrWhiteSpace(metadata.Title) ? 0d : 1d;
        var headlinePresence = string.IsNullOrWhiteSpace(metadata.Headline) ? 0d : 1d;
        var descriptionPresence = string.IsNullOrWhiteSpace(metadata.Description) ? 0d : 1d;
        var categoryPresence = string.IsNullOrWhiteSpace(metadata.PrimaryCategory) ? 0d : 1d;
        var supplementalCategoryPresence = metadata.SupplementalCategories.Count > 0 ? 1d : 0d;
        var keywordPresence = metadata.Keywords.Count > 0 ? 1d : 0d;

        return WeightedAverage(
            (titlePresence, 0.20),
            (headlinePresence, 0.12),
            (descriptionPresence, 0.26),
            (categoryPresence, 0.17),
            (supplementalCategoryPresence, 0.08),
            (keywordPresence, 0.17));
    }

    /// <summary>
    /// Length is measured after whitespace runs are collapsed. The bands are: under 8 characters
    /// 0.28, 8–15 characters 0.52, 16–140 characters 0.82, and over 140 characters 0.55.
    /// </summary>
    internal static double CalculateTitleConfidence(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return 0d;
        }

        var normalizedTitle = NormalizeText(title);
        if (normalizedTitle.Length < 8)
        {
            return 0.28d;
        }

        if (normalizedTitle.Length < 16)
        {
            return 0.52d;
        }

        if (normalizedTitle.Length > 140)
        {
            return 0.55d;
        }

        return 0.82d;
    }

    /// <summary>
    /// For example, a 100-character description with no repetition and context consistency 0.65
    /// scores 0.86 × 0.78 + 0.65 × 0.22 = 0.8138.
    /// </summary>
    internal static double CalculateDescriptionConfidence(string description, double contextConsistency)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return 0d;
        }

        var normalized = NormalizeText(description);
        double lengthConfidence = normalized.Length switch
        {
            < 24 => 0.30d,
            < 60 => 0.58d,
            < 320 => 0.86d,
            < 700 => 0.74d,
            _ => 0.62d
        };

        var repetitionPenalty = CalculateTextRepetitionPenalty(normalized);
        // Even full repetition removes at most 45% of the length part, and context always
        // contributes up to 0.22 independently of it.
        return Clamp01(
            lengthConfidence * (1d - repetitionPenalty * 0.45d) * 0.78d +
            Clamp01(contextConsistency) * 0.22d);
    }

    /// <summary>
    /// Context tokens come from the user hint, both sets of final fragments and the auto-context
    /// summary. Duplicates collapse because the sets ignore case.
    /// </summary>
    internal static double CalculateContextConsistency(QualityAnalysisRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var contextTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddTokens(contextTokens, request.PromptContext?.UserHint);
        if (request.AutoContext?.FinalFragments is not null)
        {
            foreach (var fragment in request.AutoContext.FinalFragments)
            {
                AddTokens(contextTokens, fragment.Text);
            }
        }

        if (request.PromptContext?.StructuredAutoContext?.FinalFragments is not null)
        {
            foreach (var fragment in request.PromptContext.StructuredAutoContext.FinalFragments)
            {
                AddTokens(contextTokens, fragment.Text);
            }
        }

        AddTokens(contextTokens, request.PromptContext?.AutoContext?.Summary);

        // With no context to compare against, the score is a neutral 0.65 rather than a penalty.
        if (contextTokens.Count == 0)
        {
            return 0.65d;
        }

        var contentTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddTokens(contentTokens, request.Metadata.Title);
        AddTokens(contentTokens, request.Metadata.Headline);
        AddTokens(contentTokens, request.Metadata.Description);
        foreach (var keyword in request.Metadata.Keywords)
        {
            AddTokens(contentTokens, keyword);
        }

        // Context exists but the content has no usable tokens, so nothing can agree with it.
        if (contentTokens.Count == 0)
        {
            return 0d;
        }

        var overlap = contextTokens.Count(contentTokens.Contains);
        // The denominator is capped at 8, so eight matching context tokens already saturate. For
        // example, 10 context tokens with 4 overlapping give 4/8 = 0.5, and 0.42 + 0.29 = 0.71.
        // Once content exists, the floor is 0.42.
        var overlapRatio = Clamp01((double)overlap / Math.Min(contextTokens.Count, 8));
        return Clamp01(0.42d + overlapRatio * 0.58d);
    }

    /// <summary>
    /// The penalty is the share of tokens that repeat an earlier one. For example, 10 tokens with 6
    /// unique give 0.4. Texts of three tokens or fewer are never penalised.
    /// </summary>
    private static double CalculateTextRepetitionPenalty(string normalizedText)
    {
        var tokens = ExtractTokens(normalizedText).ToArray();
        if (tokens.Length <= 3)
        {
            return 0d;
        }

        var unique = tokens.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return Clamp01((double)(tokens.Length - unique) / tokens.Length);
    }

    private static string NormalizeKeyword(string value) => NormalizeText(value).ToLowerInvariant();

    /// <summary>
    /// A null separator array splits on any whitespace character. Whitespace runs collapse to
    /// single spaces, and the ends are trimmed.
    /// </summary>
    private static string NormalizeText(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(' ', value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static void AddTokens(ISet<string> target, string? value)
    {
        foreach (var token in ExtractTokens(value))
        {
            target.Add(token);
        }
    }

    /// <summary>
    /// Tokens are maximal runs of letters or digits, lowercased with the invariant culture. Any
    /// other character ends a token. As an iterator, this runs only when it is enumerated.
    /// </summary>
    private static IEnumerable<string> ExtractTokens(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        // Either branch yields a target array exactly value.Length long. Because a token cannot be
        // longer than its input, count never overruns the array.
        Span<char> buffer = stackalloc char[Math.Min(value.Length, 256)];
        var rented = value.Length > buffer.Length ? new char[value.Length] : null;
        var target = rented ?? buffer.ToArray();
        var count = 0;

        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                target[count++] = char.ToLowerInvariant(ch);
                continue;
            }

            if (count == 0)
            {
                continue;
            }

            var token = new string(target, 0, count);
            if (token.Length > 2 && !StopWords.Contains(token))
            {
                yield return token;
            }

            count = 0;
        }

        // This emits a token left open when the input ends in a letter or digit, since only a
        // separator flushes inside the loop.
        if (count == 0)
        {
            yield break;
        }

        var trailingToken = new string(target, 0, count);
        if (trailingToken.Length > 2 && !StopWords.Contains(trailingToken))
        {
            yield return trailingToken;
        }
    }

    /// <summary>
    /// The result is normalised by the total positive weight, so the weights need not sum to 1. An
    /// empty or all-zero-weight set returns 0.
    /// </summary>
    private static double WeightedAverage(params (double Value, double Weight)[] values)
    {
        if (values is null || values.Length == 0)
        {
            return 0d;
        }

        var weightedSum = 0d;
        var totalWeight = 0d;
        foreach (var (value, weight) in values)
        {
            if (weight <= 0d)
            {
                continue;
            }

            weightedSum += Clamp01(value) * weight;
            totalWeight += weight;
        }

        return totalWeight <= 0d ? 0d : Clamp01(weightedSum / totalWeight);
    }

    /// <summary>
    /// NaN and infinities map to 0 rather than to a bound, so a broken input lowers the score
    /// instead of maxing it.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0d;
        }

        return Math.Clamp(value, 0d, 1d);
    }

    private static double Clamp01(float value) => Clamp01(Convert.ToDouble(value, CultureInfo.InvariantCulture));

    /// <summary>
    /// The value is clamped first and then rounded to three decimals, with midpoints rounded away
    /// from zero.
    /// </summary>
    private static double Round(double value) => Math.Round(Clamp01(value), 3, MidpointRounding.AwayFromZero);
}

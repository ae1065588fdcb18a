/*
 * Scores the title, headline and description of a metadata record, plus how complete its
 * categories are, and combines them into one weighted confidence contribution with a quality
 * level, issues and suggestions. Each AnalyzeAsync call reloads the JSON settings and three phrase
 * lists from a quality directory that the constructor resolves once. ReadRequiredTextAsync caches
 * each file's text by path and reuses it while the file's last-write time is unchanged. The
 * per-field analyzers append to shared issue and suggestion lists. Each one starts from a base
 * score, multiplies it by fixed penalty factors and clamps the result to 0–1.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class MetadataQualityAnalyzer : IMetadataQualityAnalyzer
{
    private const string AiPromptsDirectoryName = "AiPrompts";
    private const string QualityDirectoryName = "QualityAnalysis";
    private const string MetadataSettingsFileName = "metadata-settings.json";
    private const string GenericTextPhrasesFileName = "generic-text-phrases.txt";
    private const string MetaTextMarkersFileName = "meta-text-markers.txt";
    private const string HallucinationMarkersFileName = "hallucination-markers.txt";

    private readonly string _qualityRoot;
    /// <summary>
    /// Keys are full file paths compared case-insensitively. The concurrent dictionary lets
    /// simultaneous AnalyzeAsync calls share entries; if two calls miss at once, both read the file
    /// and the last write wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedTextFile> _fileCache = new(StringComparer.OrdinalIgnoreCase);

    public MetadataQualityAnalyzer()
    {
        // Resolved only once, so moving the resource directory later requires a new analyzer
        // instance.
        _qualityRoot = ResolveQualityDirectory();
    }

    public async Task<MetadataFieldQualityAnalysisResult> AnalyzeAsync(
        QualityAnalysisRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();

        // The four loads run one after another, and any missing resource file throws
        // FileNotFoundException before any scoring happens.
        var settings = await LoadSettingsAsync(ct).ConfigureAwait(false);
        var genericPhrases = await LoadPhraseSetAsync(GenericTextPhrasesFileName, ct).ConfigureAwait(false);
        var metaMarkers = await LoadPhraseSetAsync(MetaTextMarkersFileName, ct).ConfigureAwait(false);
        var hallucinationMarkers = await LoadPhraseSetAsync(HallucinationMarkersFileName, ct).ConfigureAwait(false);

        // A null metadata object is scored as an empty record. The title and description then
        // score 0 with issues, and the headline gets its neutral 0.45.
        var metadata = request.Metadata ?? new FinalMetadata();
        var title = NormalizeText(metadata.Title);
        var headline = NormalizeText(metadata.Headline);
        var description = NormalizeText(metadata.Description);

        var issues = new List<QualityIssue>();
        var suggestions = new List<string>();

        // Call order sets the order of issues in the result: title, then headline, then
        // description. The headline check also receives the normalized title so it can detect
        // duplication.
        var titleScore = AnalyzeTitle(title, genericPhrases, metaMarkers, settings, issues, suggestions);
        var headlineScore = AnalyzeHeadline(headline, title, metaMarkers, settings, issues, suggestions);
        var descriptionScore = AnalyzeDescription(description, genericPhrases, metaMarkers, hallucinationMarkers, settings, issues, suggestions);
        var categoryCompleteness = ScoreCategoryCompleteness(metadata);

        // The weights sum to 1.0. Example: title 0.8, headline 0.84, description 0.86 and
        // categories 1.0 give 0.224 + 0.168 + 0.3612 + 0.1 = 0.8532, which is reported as 0.853.
        var contribution = Clamp01(
            titleScore * 0.28d +
            headlineScore * 0.20d +
            descriptionScore * 0.42d +
            categoryCompleteness * 0.10d);

        // The quality level is mapped from the unrounded contribution. Suggestions are
        // deduplicated ordinally, but issues are kept as produced.
        return new MetadataFieldQualityAnalysisResult
        {
            QualityLevel = ConfidenceScoringService.MapQualityLevel(contribution),
            Issues = issues,
            Suggestions = suggestions.Distinct(StringComparer.Ordinal).ToArray(),
            ConfidenceContribution = Math.Round(contribution, 3, MidpointRounding.AwayFromZero)
        };
    }

    /// <summary>
    /// An empty title returns 0 with a single issue. Otherwise the penalties stack by
    /// multiplication, so a short title that also holds a generic phrase keeps 0.58 × 0.72 = 0.4176
    /// of its base confidence.
    /// </summary>
    private static double AnalyzeTitle(
        string title,
        IReadOnlySet<string> genericPhrases,
        IReadOnlySet<string> metaMarkers,
        MetadataQualityAnalysisSettings settings,
        ICollection<QualityIssue> issues,
        ICollection<string> suggestions)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = "Title is empty or too weak to evaluate.",
                Severity = QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Title)
            });
            suggestions.Add("Provide a more specific title that names the main subject or scene.");
            return 0d;
        }

        var score = ConfidenceScoringService.CalculateTitleConfidence(title);

        if (title.Length < settings.MinTitleLength)
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = $"Title is too short ({title.Length} characters).",
                Severity = QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Title)
            });
            suggestions.Add("Use a fuller title with the main object, action, or location.");
            score *= 0.58d;
        }

        // Matching is by case-insensitive substring, so a listed phrase also matches inside longer
        // words.
        if (ContainsAny(title, genericPhrases))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = "Title uses generic filler wording.",
                Severity = QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Title)
            });
            suggestions.Add("Replace generic adjectives with more concrete subject details.");
            score *= 0.72d;
        }

        if (ContainsAny(title, metaMarkers))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.LowSignalToNoise,
                Message = "Title appears to contain meta-text or formatting leakage.",
                Severity = QualityLevel.Poor,
                RelatedField = nameof(FinalMetadata.Title)
            });
            suggestions.Add("Retry generation if the result still contains labels such as title or keywords.");
            score *= 0.35d;
        }

        return Clamp01(score);
    }

    /// <summary>
    /// A missing headline raises no issue and gets a neutral 0.45. The length bands favour 22–109
    /// characters, and each penalty below multiplies the band score.
    /// </summary>
    private static double AnalyzeHeadline(
        string headline,
        string title,
        IReadOnlySet<string> metaMarkers,
        MetadataQualityAnalysisSettings settings,
        ICollection<QualityIssue> issues,
        ICollection<string> suggestions)
    {
        if (string.IsNullOrWhiteSpace(headline))
        {
            return 0.45d;
        }

        // Arms are tested top-down, so each bound is an exclusive upper limit. For example, 10–21
        // characters gives 0.62.
        var score = headline.Length switch
        {
            < 10 => 0.38d,
            < 22 => 0.62d,
            < 110 => 0.84d,
            < 180 => 0.70d,
            _ => 0.55d
        };

        if (ContainsAny(headline, metaMarkers))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.LowSignalToNoise,
                Message = "Headline appears to contain meta-text or formatting leakage.",
                Severity = QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Headline)
            });
            suggestions.Add("Review the headline for leaked prompt labels or formatting artifacts.");
            score *= 0.42d;
        }

        // Both strings are already whitespace-normalized and compared ignoring case. A
        // 15-character headline equal to the title scores 0.62 × 0.78 = 0.4836.
        if (!string.IsNullOrWhiteSpace(title) && string.Equals(headline, title, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = "Headline duplicates the title with no additional signal.",
                Severity = QualityLevel.Info,
                RelatedField = nameof(FinalMetadata.Headline)
            });
            suggestions.Add("A short supporting headline can add context without repeating the title verbatim.");
            score *= 0.78d;
        }

        // This check is independent of the length bands. With the default minimum of 12, a
        // 9-character headline scores 0.38 × 0.76 = 0.2888.
        if (headline.Length < settings.MinHeadlineLength)
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = $"Headline is too short ({headline.Length} characters).",
                Severity = QualityLevel.Info,
                RelatedField = nameof(FinalMetadata.Headline)
            });
            score *= 0.76d;
        }

        return Clamp01(score);
    }

    /// <summary>
    /// An empty description scores 0. Otherwise the length bands peak at 90–499 characters and fall
    /// again for very long text, and each detected problem multiplies the score further.
    /// </summary>
    private static double AnalyzeDescription(
        string description,
        IReadOnlySet<string> genericPhrases,
        IReadOnlySet<string> metaMarkers,
        IReadOnlySet<string> hallucinationMarkers,
        MetadataQualityAnalysisSettings settings,
        ICollection<QualityIssue> issues,
        ICollection<string> suggestions)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = "Description is empty or missing.",
                Severity = QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Description)
            });
            suggestions.Add("Retry generation if you need a fuller descriptive caption.");
            return 0d;
        }

        var score = description.Length switch
        {
            < 40 => 0.34d,
            < 90 => 0.58d,
            < 500 => 0.86d,
            < 900 => 0.72d,
            _ => 0.58d
        };

        // The penalty is the fraction of kept tokens that repeat an earlier one. With the default
        // threshold of 0.14, 0.2 raises a Warning and scales the score by 1 − 0.2 × 0.55 = 0.89.
        // At 0.26 or more the severity becomes Poor.
        var repetitionPenalty = CalculateRepetitionPenalty(description);
        if (repetitionPenalty >= settings.RepetitionPenaltyThreshold)
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = $"Description is repetitive ({repetitionPenalty:P0} repeated-token density).",
                Severity = repetitionPenalty >= settings.SevereRepetitionPenaltyThreshold ? QualityLevel.Poor : QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Description)
            });
            suggestions.Add("Review repetitive phrases in the description or retry with a more grounded prompt.");
            score *= 1d - repetitionPenalty * 0.55d;
        }

        if (ContainsAny(description, metaMarkers))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.LowSignalToNoise,
                Message = "Description contains meta-text, labels, or prompt leakage.",
                Severity = QualityLevel.Poor,
                RelatedField = nameof(FinalMetadata.Description)
            });
            suggestions.Add("Retry generation if the description still includes prompt labels or formatting instructions.");
            score *= 0.34d;
        }

        if (ContainsAny(description, hallucinationMarkers))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.ImageMismatch,
                Message = "Description uses uncertain wording that may indicate hallucination risk.",
                Severity = QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Description)
            });
            suggestions.Add("If the scene is clear, retry with a more factual tone or review the description manually.");
            score *= 0.74d;
        }

        if (ContainsAny(description, genericPhrases))
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = "Description contains generic filler phrases.",
                Severity = QualityLevel.Warning,
                RelatedField = nameof(FinalMetadata.Description)
            });
            suggestions.Add("Prefer concrete visual details over generic stock phrasing.");
            score *= 0.80d;
        }

        // The default minimum of 48 falls inside the 40–89 band, so a 45-character description
        // with no other problems scores 0.58 × 0.72 = 0.4176.
        if (description.Length < settings.MinDescriptionLength)
        {
            issues.Add(new QualityIssue
            {
                IssueType = QualityIssueType.TooGeneric,
                Message = $"Description is too short ({description.Length} characters).",
                Severity = QualityLevel.Info,
                RelatedField = nameof(FinalMetadata.Description)
            });
            score *= 0.72d;
        }

        return Clamp01(score);
    }

    /// <summary>
    /// Properties missing from the JSON keep their initializer defaults, and a literal JSON null
    /// also yields the defaults. Default serializer options match property names case-sensitively.
    /// </summary>
    private async Task<MetadataQualityAnalysisSettings> LoadSettingsAsync(CancellationToken ct)
    {
        var path = Path.Combine(_qualityRoot, MetadataSettingsFileName);
        var json = await ReadRequiredTextAsync(path, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<MetadataQualityAnalysisSettings>(json)
               ?? new MetadataQualityAnalysisSettings();
    }

    /// <summary>
    /// One phrase per line. Entries are trimmed, blank lines are dropped, and entries differing
    /// only in case collapse into one.
    /// </summary>
    private async Task<HashSet<string>> LoadPhraseSetAsync(string fileName, CancellationToken ct)
    {
        var path = Path.Combine(_qualityRoot, fileName);
        var raw = await ReadRequiredTextAsync(path, ct).ConfigureAwait(false);
        return raw
            .Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(static item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The existence check comes first, so a missing file throws instead of caching anything. A
    /// cache hit requires an exact tick match; any rewrite of the file forces a fresh read.
    /// </summary>
    private async Task<string> ReadRequiredTextAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Metadata-quality resource file was not found: '{path}'.", path);
        }

        var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
        if (_fileCache.TryGetValue(path, out var cached) && cached.LastWriteTicks == lastWriteTicks)
        {
            return cached.Content;
        }

        // Content is trimmed before caching, so every caller, whether it hits or misses the cache,
        // sees the same trimmed text.
        var content = (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)).Trim();
        _fileCache[path] = new CachedTextFile(lastWriteTicks, content);
        return content;
    }

    /// <summary>
    /// The primary category carries 65 % of the weight. A primary category with no supplementals
    /// gives 0.65 + 0.21 = 0.86. Neither gives 0.2275 + 0.21 = 0.4375.
    /// </summary>
    private static double ScoreCategoryCompleteness(FinalMetadata metadata)
    {
        var primaryCategoryScore = !string.IsNullOrWhiteSpace(metadata.PrimaryCategory) ? 1d : 0.35d;
        var supplementalCategoryScore = metadata.SupplementalCategories.Count > 0 ? 1d : 0.60d;
        return Clamp01(primaryCategoryScore * 0.65d + supplementalCategoryScore * 0.35d);
    }

    /// <summary>
    /// Returns true on the first phrase found anywhere in the text, ignoring case. Empty text or an
    /// empty phrase set never matches.
    /// </summary>
    private static bool ContainsAny(string text, IReadOnlySet<string> phrases)
    {
        if (string.IsNullOrWhiteSpace(text) || phrases is null || phrases.Count == 0)
        {
            return false;
        }

        return phrases.Any(phrase => text.Contains(phrase, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Texts with four or fewer kept tokens are never penalized. Example: 10 tokens with 7 distinct
    /// gives (10 − 7) / 10 = 0.3.
    /// </summary>
    private static double CalculateRepetitionPenalty(string text)
    {
        var tokens = ExtractTokens(text).ToArray();
        if (tokens.Length <= 4)
        {
            return 0d;
        }

        var distinctTokenCount = tokens.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return Clamp01((tokens.Length - distinctTokenCount) / (double)tokens.Length);
    }

    /// <summary>
    /// Splits on any character that is not a letter or digit and lowercases the runs. Only runs of
    /// three or more characters are yielded, so "The cat sat on a mat" gives the, cat, sat, mat.
    /// The buffer is sized to the input because no run can be longer than it.
    /// </summary>
    private static IEnumerable<string> ExtractTokens(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        var buffer = new char[value.Length];
        var writeIndex = 0;

        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                buffer[writeIndex++] = char.ToLowerInvariant(ch);
            }
            else if (writeIndex > 0)
            {
                if (writeIndex > 2)
                {
                    yield return new string(buffer, 0, writeIndex);
                }

                writeIndex = 0;
            }
        }

        // Emits the final run when the text ends without a separator.
        if (writeIndex > 2)
        {
            yield return new string(buffer, 0, writeIndex);
        }
    }

    /// <summary>
    /// Splitting with a null separator array splits on any whitespace. Runs collapse to single
    /// spaces, so "  Red \n barn " becomes "Red barn", and all later length checks count the
    /// normalized text.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.Join(' ', value.Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>
    /// NaN and infinity become 0 instead of propagating into the weighted sum.
    /// </summary>
    private static double Clamp01(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value)
            ? 0d
            : Math.Clamp(value, 0d, 1d);
    }

    /// <summary>
    /// The quality resources live in the QualityAnalysis subfolder of whatever directory
    /// AiContentDirectory.Resolve returns for the AiPrompts name.
    /// </summary>
    private static string ResolveQualityDirectory()
    {
        var root = AiContentDirectory.Resolve(AiPromptsDirectoryName);
        return Path.Combine(root, QualityDirectoryName);
    }

    /// <summary>
    /// Stores a file's trimmed text together with the last-write ticks it was read at, which decide
    /// whether the entry is still valid.
    /// </summary>
    private sealed record CachedTextFile(long LastWriteTicks, string Content);

    /// <summary>
    /// The initializers act as defaults whenever metadata-settings.json omits a property.
    /// </summary>
    private sealed class MetadataQualityAnalysisSettings
    {
        public int MinTitleLength { get; init; } = 10;
        public int MinHeadlineLength { get; init; } = 12;
        public int MinDescriptionLength { get; init; } = 48;
        public double RepetitionPenaltyThreshold { get; init; } = 0.14d;
        public double SevereRepetitionPenaltyThreshold { get; init; } = 0.26d;
    }
}

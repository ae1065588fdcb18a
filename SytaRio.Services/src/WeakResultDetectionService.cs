/*
 * Decides whether a generated metadata result is weak enough to need review before it is applied.
 * It loads thresholds from a JSON settings file and collects trigger issues from the confidence
 * scores, the upstream quality issues and a malformed-metadata check. It then combines counts of
 * those triggers with confidence thresholds into one flag and a warning message. The only shared
 * state is the file cache, which is keyed by path and refreshed whenever the file's last write
 * time changes, so edits to the settings file take effect on the next call.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class WeakResultDetectionService : IWeakResultDetectionService
{
    private const string AiPromptsDirectoryName = "AiPrompts";
    private const string QualityDirectoryName = "QualityAnalysis";
    private const string WeakResultSettingsFileName = "weak-result-settings.json";
    private readonly string _qualityRoot;
    /// <summary>
    /// Entries are replaced rather than removed, so each path holds at most one cached version,
    /// tagged with the write time it was read at.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedTextFile> _fileCache = new(StringComparer.OrdinalIgnoreCase);

    public WeakResultDetectionService()
    {
        // The settings path is fixed once per instance, while the file's content is rechecked on
        // every call.
        _qualityRoot = ResolveQualityDirectory();
    }

    public async Task<WeakResultDetectionResult> DetectAsync(QualityAnalysisRequest request, ConfidenceResult confidence, IReadOnlyList<QualityIssue> issues, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(issues);
        ct.ThrowIfCancellationRequested();

        // Settings are reread on every call, and a missing file throws instead of falling back to
        // defaults, so detection fails outright.
        var settings = await LoadSettingsAsync(ct).ConfigureAwait(false);
        var triggers = new List<QualityIssue>();
        // A null Metadata is replaced by an empty instance so the keyword count and malformed
        // check below can read it.
        var metadata = request.Metadata ?? new FinalMetadata();

        if (confidence.OverallConfidence <= settings.VeryLowOverallConfidenceThreshold)
        {
            AddTrigger(triggers, issues, QualityIssueType.LowConfidenceDominant, "Overall confidence is very low.", "Overall");
        }

        if (confidence.ClipConfidence <= settings.LowClipConfidenceThreshold)
        {
            AddTrigger(triggers, issues, QualityIssueType.ClipMismatch, "Average CLIP-backed keyword relevance is too low.", "Keywords");
        }

        // Request keywords are used only when the metadata carries none.
        var keywordCount = metadata.Keywords.Count > 0 ? metadata.Keywords.Count : request.Keywords?.Count ?? 0;
        // For example, TargetKeywordCount 30 with coverage 0.55 gives ceiling(16.5) = 17, which
        // beats the floor of 12; a target of 10 gives 6, so 12 wins.
        var minimumKeywords = Math.Max(settings.MinimumKeywordCount, (int)Math.Ceiling(request.TargetKeywordCount * settings.MinimumTargetCoverage));
        // A count of zero never raises a deficit here, only a small nonzero count does.
        if (keywordCount > 0 && keywordCount < minimumKeywords)
        {
            AddTrigger(triggers, issues, QualityIssueType.KeywordDeficit, $"Only {keywordCount} usable keywords remain after filtering.", "Keywords");
        }

        if (HasIssue(issues, QualityIssueType.LowKeywordDiversity))
        {
            AddTrigger(triggers, issues, QualityIssueType.LowKeywordDiversity, "The keyword set still contains too much duplication.", "Keywords");
        }

        if (HasIssue(issues, QualityIssueType.MetadataLeakage))
        {
            AddTrigger(triggers, issues, QualityIssueType.MetadataLeakage, "Generated metadata contains leaked labels or formatting artifacts.", "Metadata");
        }

        if (HasIssue(issues, QualityIssueType.HallucinationRisk))
        {
            AddTrigger(triggers, issues, QualityIssueType.HallucinationRisk, "Generated text contains uncertainty markers that raise hallucination risk.", "Description");
        }

        // A generic description counts only when description confidence is also at or below its
        // threshold.
        if (HasIssue(issues, QualityIssueType.GenericDescription) && confidence.DescriptionConfidence <= settings.LowDescriptionConfidenceThreshold)
        {
            AddTrigger(triggers, issues, QualityIssueType.GenericDescription, "Generated text is too generic to trust without review.", "Description");
        }

        // This reuses MetadataLeakage, so when the input already has such an issue, AddTrigger
        // adds that same object a second time. Counts below are taken before de-duplication, so
        // that pair alone reaches the default strong-trigger minimum of 2.
        if (LooksMalformed(metadata))
        {
            AddTrigger(triggers, issues, QualityIssueType.MetadataLeakage, "Generated metadata looks malformed or incomplete.", "Metadata");
        }

        var strongTriggerCount = CountStrongTriggers(triggers);
        // Supporting issues are counted over all input issues, not only over triggers.
        var supportingIssueCount = issues.Count(issue => issue.IssueType is QualityIssueType.LowConfidenceDominant or QualityIssueType.GenericDescription);
        // Any one clause makes the result weak. With the default settings, a single ClipMismatch
        // trigger at overall 0.40 passes the low clause (0.40 <= 0.44), and three triggers of any
        // type at overall 0.50 pass the medium clause.
        var isWeak =
            HasBlockingMetaTextLeakage(issues) ||
            HasBlockingMetaTextLeakage(triggers) ||
            confidence.OverallConfidence <= settings.VeryLowOverallConfidenceThreshold ||
            strongTriggerCount >= settings.MinimumStrongTriggerCount ||
            (strongTriggerCount >= 1 && confidence.OverallConfidence <= settings.LowOverallConfidenceThreshold) ||
            (strongTriggerCount >= 1 && supportingIssueCount >= settings.MinimumSupportingIssueCount) ||
            (confidence.OverallConfidence <= settings.MediumOverallConfidenceThreshold && triggers.Count >= settings.MinimumTotalTriggerCount);

        // The message is built only for weak results and is null otherwise.
        var warningMessage = isWeak ? BuildWarningMessage(triggers, confidence) : null;
        return new WeakResultDetectionResult
        {
            IsWeakResult = isWeak,
            TriggeringIssues = triggers.DistinctBy(issue => (issue.IssueType, issue.RelatedField, issue.Message)).ToArray(),
            WarningMessage = warningMessage
        };
    }

    private async Task<WeakResultDetectionSettings> LoadSettingsAsync(CancellationToken ct)
    {
        var path = Path.Combine(_qualityRoot, WeakResultSettingsFileName);
        var json = await ReadRequiredTextAsync(path, ct).ConfigureAwait(false);
        // Default serializer options match property names case-sensitively, so keys must match the
        // PascalCase names. Omitted keys keep their initializer defaults, and a JSON null yields
        // all defaults.
        return JsonSerializer.Deserialize<WeakResultDetectionSettings>(json) ?? new WeakResultDetectionSettings();
    }

    private async Task<string> ReadRequiredTextAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Weak-result resource file was not found: '{path}'.", path);
        }

        // The timestamp is read before the content, so a write that lands between the two leaves
        // older ticks cached, and the next call rereads the file.
        var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
        if (_fileCache.TryGetValue(path, out var cached) && cached.LastWriteTicks == lastWriteTicks)
        {
            return cached.Content;
        }

        // Content is trimmed before both caching and parsing.
        var content = (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)).Trim();
        _fileCache[path] = new CachedTextFile(lastWriteTicks, content);
        return content;
    }

    private static void AddTrigger(ICollection<QualityIssue> triggers, IReadOnlyList<QualityIssue> issues, QualityIssueType preferredType, string fallbackMessage, string relatedField)
    {
        // The first upstream issue of this type wins and keeps its own message, severity and
        // field; otherwise a fallback with Weak severity is created.
        var issue = issues.FirstOrDefault(issue => issue.IssueType == preferredType) ?? new QualityIssue
        {
            IssueType = preferredType,
            Message = fallbackMessage,
            Severity = QualityLevel.Weak,
            RelatedField = relatedField
        };
        triggers.Add(issue);
    }

    private static bool HasIssue(IReadOnlyList<QualityIssue> issues, QualityIssueType issueType) => issues.Any(issue => issue.IssueType == issueType);

    private static int CountStrongTriggers(IReadOnlyList<QualityIssue> triggers)
    {
        // Every fallback created by AddTrigger has Weak severity, so it counts as strong even for
        // types outside the four named ones, such as LowKeywordDiversity.
        return triggers.Count(issue => issue.IssueType is QualityIssueType.KeywordDeficit or QualityIssueType.ClipMismatch or QualityIssueType.MetadataLeakage or QualityIssueType.HallucinationRisk || issue.Severity <= QualityLevel.Weak);
    }

    private static bool HasBlockingMetaTextLeakage(IReadOnlyList<QualityIssue> issues)
    {
        // A leakage issue blocks only when its field is empty or one of the listed names, compared
        // case-insensitively; any other field does not block on its own.
        return issues.Any(issue =>
            issue.IssueType == QualityIssueType.MetadataLeakage &&
            (string.IsNullOrWhiteSpace(issue.RelatedField) ||
             string.Equals(issue.RelatedField, "Keywords", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(issue.RelatedField, "Title", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(issue.RelatedField, "Headline", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(issue.RelatedField, "Description", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(issue.RelatedField, "Metadata", StringComparison.OrdinalIgnoreCase)));
    }

    private static bool LooksMalformed(FinalMetadata metadata)
    {
        if (metadata is null)
        {
            return true;
        }

        // Only both fields being blank counts as malformed; one blank field is accepted.
        if (string.IsNullOrWhiteSpace(metadata.Title) && string.IsNullOrWhiteSpace(metadata.Description))
        {
            return true;
        }

        // A literal '{' in either field marks the metadata as malformed.
        if (metadata.Title.Contains('{', StringComparison.Ordinal) || metadata.Description.Contains('{', StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    private static string BuildWarningMessage(IReadOnlyList<QualityIssue> triggers, ConfidenceResult confidence)
    {
        // Used only when the result is weak but no trigger was collected.
        if (triggers.Count == 0)
        {
            return "Result quality appears weak and should be reviewed before applying.";
        }

        // Labels follow trigger order, repeated labels are dropped, and at most three are kept;
        // LowConfidenceDominant and any unlisted type fall to the generic label.
        var triggerLabels = triggers
            .Select(issue => issue.IssueType switch
            {
                QualityIssueType.KeywordDeficit => "too few surviving keywords",
                QualityIssueType.ClipMismatch => "low keyword-image relevance",
                QualityIssueType.MetadataLeakage => "meta-text leakage",
                QualityIssueType.HallucinationRisk => "hallucination risk",
                QualityIssueType.LowKeywordDiversity => "duplicate-heavy keywords",
                QualityIssueType.GenericDescription => "generic text",
                _ => "low confidence signals"
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToArray();

        // F2 rounds to two decimals in the current culture, so 0.3 appears as 0.30.
        return $"Result quality appears weak ({confidence.OverallConfidence:F2}) because of {string.Join(", ", triggerLabels)}.";
    }

    private static string ResolveQualityDirectory()
    {
        // The settings file lives in the QualityAnalysis subfolder of the resolved AiPrompts
        // directory.
        return Path.Combine(AiContentDirectory.Resolve(AiPromptsDirectoryName), QualityDirectoryName);
    }

    private sealed record CachedTextFile(long LastWriteTicks, string Content);

    /// <summary>
    /// Each default applies when the JSON omits that property; the overall thresholds rise from
    /// very low 0.32 to low 0.44 to medium 0.56.
    /// </summary>
    private sealed class WeakResultDetectionSettings
    {
        public int MinimumKeywordCount { get; init; } = 12;
        public double MinimumTargetCoverage { get; init; } = 0.55;
        public double VeryLowOverallConfidenceThreshold { get; init; } = 0.32;
        public double LowOverallConfidenceThreshold { get; init; } = 0.44;
        public double MediumOverallConfidenceThreshold { get; init; } = 0.56;
        public double LowClipConfidenceThreshold { get; init; } = 0.36;
        public double LowDescriptionConfidenceThreshold { get; init; } = 0.42;
        public int MinimumStrongTriggerCount { get; init; } = 2;
        public int MinimumSupportingIssueCount { get; init; } = 2;
        public int MinimumTotalTriggerCount { get; init; } = 3;
    }
}

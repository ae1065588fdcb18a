/*
 * Data carriers for metadata quality analysis. QualityAnalysisRequest gathers the file path,
 * optional pipeline, context and generation results, the final metadata and the scored keywords.
 * KeywordQualityAnalysisResult and MetadataFieldQualityAnalysisResult each hold issues,
 * suggestions and a confidence contribution. MetadataQualityResult combines an overall level,
 * issues, suggestions, confidence scores, explainability text and a weak-result flag.
 * WeakResultDetectionResult lists the issues behind a weak verdict.
 */
namespace SytaRio.Core.Models;

public sealed class QualityIssue
{
    public QualityIssueType IssueType { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Severity defaults to Medium when it isn't set.
    /// </summary>
    public QualityLevel Severity { get; init; } = QualityLevel.Medium;
    public string? RelatedField { get; init; }
}

public sealed class ConfidenceResult
{
    public double OverallConfidence { get; init; }
    public double KeywordConfidence { get; init; }
    public double DescriptionConfidence { get; init; }
    public double TitleConfidence { get; init; }
    public double ClipConfidence { get; init; }
    /// <summary>
    /// The scores are plain doubles with no range enforced here; the level defaults to Medium.
    /// </summary>
    public QualityLevel QualityLevel { get; init; } = QualityLevel.Medium;
}

public sealed class MetadataQualityResult
{
    public QualityLevel QualityLevel { get; init; } = QualityLevel.Medium;
    public IReadOnlyList<QualityIssue> Issues { get; init; } = Array.Empty<QualityIssue>();
    public IReadOnlyList<string> Suggestions { get; init; } = Array.Empty<string>();
    public ConfidenceResult Confidence { get; init; } = new();
    public ExplainabilityResult Explainability { get; init; } = new();
    public bool IsWeakResult { get; init; }
}

public sealed class QualityAnalysisRequest
{
    public string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// The pipeline, prompt context, auto context and generation result may be null; Metadata and
    /// Keywords default to empty, non-null values.
    /// </summary>
    public KeywordPipelineResult? KeywordPipelineResult { get; init; }
    public PromptContext? PromptContext { get; init; }
    public AutoContextResult? AutoContext { get; init; }
    public AiGenerationResult? GenerationResult { get; init; }
    public FinalMetadata Metadata { get; init; } = new();
    public IReadOnlyList<KeywordScore> Keywords { get; init; } = Array.Empty<KeywordScore>();
    /// <summary>
    /// The keyword target defaults to 40 unless the caller sets another value.
    /// </summary>
    public int TargetKeywordCount { get; init; } = 40;
}

public sealed class KeywordQualityAnalysisResult
{
    public QualityLevel QualityLevel { get; init; } = QualityLevel.Medium;
    public IReadOnlyList<QualityIssue> Issues { get; init; } = Array.Empty<QualityIssue>();
    public IReadOnlyList<string> Suggestions { get; init; } = Array.Empty<string>();
    public double ConfidenceContribution { get; init; }
}

public sealed class MetadataFieldQualityAnalysisResult
{
    public QualityLevel QualityLevel { get; init; } = QualityLevel.Medium;
    public IReadOnlyList<QualityIssue> Issues { get; init; } = Array.Empty<QualityIssue>();
    public IReadOnlyList<string> Suggestions { get; init; } = Array.Empty<string>();
    public double ConfidenceContribution { get; init; }
}

public sealed class WeakResultDetectionResult
{
    public bool IsWeakResult { get; init; }
    public string? WarningMessage { get; init; }
    public IReadOnlyList<QualityIssue> TriggeringIssues { get; init; } = Array.Empty<QualityIssue>();
}

public sealed class ExplainabilityItem
{
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? RelatedField { get; init; }
}

public sealed class ExplainabilityResult
{
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<ExplainabilityItem> Items { get; init; } = Array.Empty<ExplainabilityItem>();
    /// <summary>
    /// Null unless a weak-result explanation is set.
    /// </summary>
    public string? WeakResultExplanation { get; init; }
}

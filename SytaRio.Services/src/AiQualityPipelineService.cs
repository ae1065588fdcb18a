/*
 * Scores AI-generated metadata by running keyword analysis, metadata-field analysis and confidence
 * scoring in sequence, with each later step receiving the earlier results. The issues and
 * suggestions from both analyzers are then merged, and weak-result detection and the
 * explainability builder run on the merged issues. Everything is combined into one result whose
 * quality level is the lowest of three levels, demoted to Risky when the result is weak.
 * Cancellation is checked between steps.
 */
using System.Linq;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class AiQualityPipelineService(
    IKeywordQualityAnalyzer keywordQualityAnalyzer,
    IMetadataQualityAnalyzer metadataQualityAnalyzer,
    IConfidenceScoringService confidenceScoringService,
    IWeakResultDetectionService weakResultDetectionService,
    IExplainabilityService explainabilityService) : IAiQualityPipelineService
{
    public async Task<MetadataQualityResult> AnalyzeAsync(QualityAnalysisRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        KeywordQualityAnalysisResult keywordAnalysis = await keywordQualityAnalyzer.AnalyzeAsync(request, ct).ConfigureAwait(false);
        // Stops the pipeline before the next stage when cancellation was requested but an analyzer
        // returned normally.
        ct.ThrowIfCancellationRequested();

        MetadataFieldQualityAnalysisResult metadataAnalysis = await metadataQualityAnalyzer.AnalyzeAsync(request, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        ConfidenceResult confidence = await confidenceScoringService.ScoreAsync(request, keywordAnalysis, metadataAnalysis, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Issues count as duplicates when type, related field and message all match. The first
        // occurrence is kept, and keyword issues come first.
        QualityIssue[] issues = keywordAnalysis.Issues
            .Concat(metadataAnalysis.Issues)
            .DistinctBy(static issue => (issue.IssueType, issue.RelatedField, issue.Message))
            .ToArray();

        // Suggestions are deduplicated case-insensitively, keeping the first casing seen.
        List<string> suggestions = keywordAnalysis.Suggestions
            .Concat(metadataAnalysis.Suggestions)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        WeakResultDetectionResult weakResult = await weakResultDetectionService.DetectAsync(request, confidence, issues, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        AddWeakResultSuggestions(suggestions, weakResult);

        ExplainabilityResult explainability = await explainabilityService.BuildAsync(request, confidence, issues, weakResult, ct).ConfigureAwait(false);

        return new MetadataQualityResult
        {
            QualityLevel = ResolveFinalQualityLevel(confidence, keywordAnalysis, metadataAnalysis, weakResult),
            Issues = issues,
            Suggestions = suggestions,
            Confidence = confidence,
            IsWeakResult = weakResult.IsWeakResult,
            Explainability = explainability,
        };
    }

    private static void AddWeakResultSuggestions(ICollection<string> suggestions, WeakResultDetectionResult weakResult)
    {
        if (!weakResult.IsWeakResult)
        {
            return;
        }

        suggestions.Add("Review the result in moderation before applying.");
        // Both targeted suggestions can be added, one for each group of triggering issue types.
        if (weakResult.TriggeringIssues.Any(issue => issue.IssueType is QualityIssueType.NearDuplicateOutput or QualityIssueType.UnsupportedTerm))
        {
            suggestions.Add("Retry the same model to regenerate a stronger keyword set.");
        }

        if (weakResult.TriggeringIssues.Any(issue => issue.IssueType is QualityIssueType.LeakedInstruction or QualityIssueType.StockMetadataCompliance))
        {
            suggestions.Add("Inspect title and description carefully for leaked instructions or unsupported details.");
        }
    }

    private static QualityLevel ResolveFinalQualityLevel(
        ConfidenceResult confidence,
        KeywordQualityAnalysisResult keywordAnalysis,
        MetadataFieldQualityAnalysisResult metadataAnalysis,
        WeakResultDetectionResult weakResult)
    {
        // Min compares the enum's underlying values, so the lowest-valued level among the three
        // wins.
        QualityLevel level = new[] { confidence.QualityLevel, keywordAnalysis.QualityLevel, metadataAnalysis.QualityLevel }.Min();
        if (!weakResult.IsWeakResult)
        {
            return level;
        }

        // For a weak result, a level of Good, Moderate or Weak becomes Risky, and any other level
        // is returned unchanged. For example, a minimum of Moderate with IsWeakResult true yields
        // Risky.
        return level is QualityLevel.Good or QualityLevel.Moderate or QualityLevel.Weak
            ? QualityLevel.Risky
            : level;
    }
}

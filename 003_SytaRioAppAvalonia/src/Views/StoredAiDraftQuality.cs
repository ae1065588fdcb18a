using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Re-analyses the quality of a stored AI metadata draft without calling the model, and stores a
/// quality result with a draft. The main window's weak-AI removal uses it; AiAttributionWindow
/// holds the same steps for its own window; the draft helpers are its.
/// </summary>
internal static class StoredAiDraftQuality
{
    public static async Task<MetadataQualityResult> AnalyzeAsync(
        IAiQualityPipelineService? qualityPipeline,
        IAutoContextService autoContextService,
        string filePath,
        StoredAiMetadataDraft draft,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(qualityPipeline);
        var metadata = new FinalMetadata
        {
            Title = draft.Result.Title,
            Headline = draft.Result.Headline,
            Description = draft.Result.Description,
            PrimaryCategory = draft.Result.PrimaryCategory,
            SupplementalCategories = draft.Result.SupplementalCategories,
            Keywords = draft.Result.Keywords
        };

        // A stored draft keeps only keyword strings. Each distinct non-blank keyword therefore
        // gets a fixed accepted, medium-confidence FinalScore of 0.5 and a ClipScore of 0. Nothing
        // is filtered, so the generated, filtered and final counts all equal the keyword count.
        var keywordScores = draft.Result.Keywords
            .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(keyword => new KeywordScore
            {
                Keyword = keyword,
                ClipScore = 0f,
                FinalScore = 0.5f,
                ConfidenceLevel = ConfidenceLevel.Medium,
                Accepted = true,
                Reason = "Stored AI metadata re-analysis"
            })
            .ToArray();

        // Two separate context builds: the structured result is passed as AutoContext, and the
        // other feeds the prompt context.
        var structuredAutoContext = await autoContextService.BuildResultAsync(filePath, ct).ConfigureAwait(false);
        var autoContext = await autoContextService.BuildAsync(filePath, ct).ConfigureAwait(false);
        var promptContext = AiAttributionWindow.BuildStoredDraftPromptContext(filePath, draft, autoContext, structuredAutoContext);
        var generationResult = AiAttributionWindow.CreateStoredDraftGenerationResult(draft, metadata);

        // Insufficient when fewer distinct keywords exist than the target. For example, 35
        // keywords against a target of 40 gives IsInsufficient true. Keywords differing only in
        // case count once.
        return await qualityPipeline.AnalyzeAsync(new QualityAnalysisRequest
        {
            FilePath = filePath,
            Metadata = metadata,
            Keywords = keywordScores,
            KeywordPipelineResult = new KeywordPipelineResult
            {
                GeneratedCount = keywordScores.Length,
                FilteredCount = keywordScores.Length,
                FinalCount = keywordScores.Length,
                FinalKeywords = keywordScores,
                DebugInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["targetCount"] = AiAttributionWindow.ResolveStoredDraftTargetKeywordCount(draft).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["source"] = "stored-ai-draft-reanalysis"
                },
                IsInsufficient = keywordScores.Length < AiAttributionWindow.ResolveStoredDraftTargetKeywordCount(draft)
            },
            PromptContext = promptContext,
            AutoContext = structuredAutoContext,
            GenerationResult = generationResult,
            TargetKeywordCount = AiAttributionWindow.ResolveStoredDraftTargetKeywordCount(draft)
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies every draft field and replaces only QualityResult, leaving the source draft
    /// unchanged.
    /// </summary>
    public static StoredAiMetadataDraft WithQualityResult(
        StoredAiMetadataDraft draft,
        MetadataQualityResult? qualityResult) =>
        AiAttributionWindow.CreateStoredDraftWithQualityResult(draft, qualityResult);
}

using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Re-analyses the quality of a stored AI metadata draft without calling the model, and stores a
/// quality result with a draft. The main window's weak-AI removal uses it; AiAttributionWindow
/// holds the same steps as private members of its own.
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
        var promptContext = BuildStoredDraftPromptContext(filePath, draft, autoContext, structuredAutoContext);
        var generationResult = CreateStoredDraftGenerationResult(draft, metadata);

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
                    ["targetCount"] = ResolveStoredDraftTargetKeywordCount(draft).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["source"] = "stored-ai-draft-reanalysis"
                },
                IsInsufficient = keywordScores.Length < ResolveStoredDraftTargetKeywordCount(draft)
            },
            PromptContext = promptContext,
            AutoContext = structuredAutoContext,
            GenerationResult = generationResult,
            TargetKeywordCount = ResolveStoredDraftTargetKeywordCount(draft)
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies every draft field and replaces only QualityResult, leaving the source draft
    /// unchanged.
    /// </summary>
    public static StoredAiMetadataDraft WithQualityResult(
        StoredAiMetadataDraft draft,
        MetadataQualityResult? qualityResult)
    {
        return new StoredAiMetadataDraft
        {
            Version = draft.Version,
            Prompt = draft.Prompt,
            Result = draft.Result,
            RawRequest = draft.RawRequest,
            RawResponse = draft.RawResponse,
            ParsedStructuredOutput = draft.ParsedStructuredOutput,
            GeneratedAtUtc = draft.GeneratedAtUtc,
            ErrorMessage = draft.ErrorMessage,
            ErrorOccurredAtUtc = draft.ErrorOccurredAtUtc,
            QualityResult = qualityResult,
        };
    }

    private static PromptContext BuildStoredDraftPromptContext(
        string filePath,
        StoredAiMetadataDraft draft,
        PromptAutoContext autoContext,
        AutoContextResult? structuredAutoContext)
    {
        var fileInfo = new FileInfo(filePath);
        return new PromptContext
        {
            ImageInfo = new PromptImageInfo
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
                Extension = Path.GetExtension(filePath),
                MediaKind = ResolvePromptMediaKind(filePath),
                FileSizeBytes = fileInfo.Exists ? fileInfo.Length : null,
            },
            AutoContext = autoContext,
            StructuredAutoContext = structuredAutoContext,
            UserHint = BuildStoredDraftUserHint(draft.Prompt),
            AiMode = draft.Prompt.AiMode,
        };
    }

    /// <summary>
    /// Rebuilds a generation result from a stored draft without calling the model. Blank keywords
    /// are dropped before Select, so Position counts only the kept keywords.
    /// </summary>
    private static AiGenerationResult CreateStoredDraftGenerationResult(
        StoredAiMetadataDraft draft,
        FinalMetadata metadata)
    {
        return new AiGenerationResult
        {
            Prompt = draft.RawRequest,
            RawResponse = draft.RawResponse,
            ParsedStructuredOutput = draft.ParsedStructuredOutput,
            Metadata = metadata,
            KeywordCandidates = draft.Result.Keywords
                .Where(static keyword => !string.IsNullOrWhiteSpace(keyword))
                .Select(static (keyword, index) => new KeywordCandidate
                {
                    Text = keyword,
                    NormalizedText = keyword.Trim().ToLowerInvariant(),
                    Source = "stored-draft",
                    InitialWeight = 1.0,
                    Position = index,
                    Keyword = keyword,
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// A positive stored count is clamped to 5..49, so 3 becomes 5 and 60 becomes 49. Zero or a
    /// negative count falls back to 40.
    /// </summary>
    private static int ResolveStoredDraftTargetKeywordCount(StoredAiMetadataDraft draft)
        => draft.Prompt.KeywordsCount > 0
            ? Math.Clamp(draft.Prompt.KeywordsCount, 5, 49)
            : 40;

    private static string? BuildStoredDraftUserHint(StoredAiMetadataPrompt? prompt)
    {
        if (prompt is null)
        {
            return null;
        }

        var parts = new[]
        {
            NormalizeOptionalText(prompt.PlaceHint),
            NormalizeOptionalText(prompt.ObjectHint),
            NormalizeOptionalText(prompt.PromptHint),
        }
        .Where(static part => !string.IsNullOrWhiteSpace(part))
        .ToArray();

        // Non-empty hints are joined in the order place, object, prompt; for example, "Rome" and
        // "fountain" give "Rome. fountain".
        return parts.Length == 0 ? null : string.Join(". ", parts);
    }

    private static string ResolvePromptMediaKind(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return "image";
        }

        // Any extension outside this fixed video list, including an unknown one, is treated as an
        // image.
        return extension.TrimStart('.').ToLowerInvariant() switch
        {
            "mp4" => "video",
            "mov" => "video",
            "avi" => "video",
            "mkv" => "video",
            "wmv" => "video",
            "webm" => "video",
            _ => "image",
        };
    }

    private static string? NormalizeOptionalText(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

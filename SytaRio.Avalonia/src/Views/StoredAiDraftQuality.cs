using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Re-analyses the quality of a stored AI metadata draft without calling the model, and stores a
/// quality result with a draft. The main window's weak-AI removal uses it; AiAttributionWindow
/// does the work for its own window too.
/// </summary>
internal static class StoredAiDraftQuality
{
    public static Task<MetadataQualityResult> AnalyzeAsync(
        IAiQualityPipelineService? qualityPipeline,
        IAutoContextService autoContextService,
        string filePath,
        StoredAiMetadataDraft draft,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(qualityPipeline);
        return AiAttributionWindow.AnalyzeStoredAiDraftQualityAsync(qualityPipeline, autoContextService, filePath, draft, ct);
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

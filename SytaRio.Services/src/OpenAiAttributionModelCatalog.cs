using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// The OpenAI models that can attribute photos: chat-completions models that accept images. The
/// OpenAI model listing reports no modalities, so models are recognised by their id (fine-tuned
/// "ft:" ids by their base model).
/// </summary>
public static class OpenAiAttributionModelCatalog
{
    private static readonly string[] VisionFamilies =
    [
        "gpt-4o", "chatgpt-4o", "gpt-4-turbo", "gpt-4.1", "gpt-4.5", "gpt-5", "o1", "o3", "o4"
    ];

    /// <summary>Families without image input, and ids served by other endpoints than chat.</summary>
    private static readonly string[] ExcludedIds = ["o1-mini", "o1-preview", "o3-mini"];

    private static readonly string[] ExcludedParts =
    [
        "audio", "realtime", "transcribe", "tts", "search", "embedding", "image", "codex", "deep-research", "-pro"
    ];

    public static bool IsSupported(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
            return false;

        var id = modelId.Trim().ToLowerInvariant();
        if (id.StartsWith("ft:", StringComparison.Ordinal))
            id = id[3..];

        if (ExcludedIds.Any(excluded => id == excluded || id.StartsWith(excluded + "-", StringComparison.Ordinal)))
            return false;

        if (ExcludedParts.Any(part => id.Contains(part, StringComparison.Ordinal)))
            return false;

        return VisionFamilies.Any(family => id == family
                                            || id.StartsWith(family + "-", StringComparison.Ordinal)
                                            || id.StartsWith(family + ":", StringComparison.Ordinal)
                                            || (family.Length > 2 && id.StartsWith(family + ".", StringComparison.Ordinal)));
    }

    public static IReadOnlyList<AiModelCatalogEntry> Filter(IEnumerable<AiModelCatalogEntry>? models)
    {
        if (models is null)
            return Array.Empty<AiModelCatalogEntry>();

        return models.Where(model => model is not null && IsSupported(model.ModelId)).ToList();
    }
}

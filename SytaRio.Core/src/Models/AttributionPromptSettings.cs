/*
 * Describes how AI metadata prompts are configured and how one AI result is stored. Settings
 * counts are clamped to fixed ranges by the Effective properties, so out-of-range inputs still
 * give usable values. StoredAiMetadataDraft keeps a result together with the prompt values behind
 * it, the raw request and response, an optional error and an optional quality result.
 * StoredAiMetadataPrompt records those prompt values as given, without clamping.
 */
namespace SytaRio.Core.Models;

using System.Text.Json.Serialization;

public sealed class AttributionPromptSettings
{
    /// <summary>
    /// Ranges for the clamped settings; each Default value lies inside its range.
    /// </summary>
    public const int DefaultKeywordsCount = 40;
    public const int MinKeywordsCount = 5;
    public const int MaxKeywordsCount = 49;
    public const int DefaultMaxTokens = 4800;
    public const int MinMaxTokens = 128;
    public const int MaxMaxTokens = 8192;
    public const int DefaultModelRetryRequests = 2;
    public const int MinModelRetryRequests = 0;
    public const int MaxModelRetryRequests = 5;
    public const int DefaultKeywordTopUpRequests = 0;
    public const int MinKeywordTopUpRequests = 0;
    public const int MaxKeywordTopUpRequests = 5;

    /// <summary>
    /// Number of keyword top-up requests; <see cref="EffectiveKeywordTopUpRequests"/> clamps it
    /// to the 0-5 range.
    /// </summary>
    public int KeywordTopUpRequests { get; init; } = DefaultKeywordTopUpRequests;

    public bool SingleWordKeywordsOnly { get; init; }
    public AiMode AiMode { get; init; }
    public int KeywordsCount { get; init; } = DefaultKeywordsCount;
    public int MaxTokens { get; init; } = DefaultMaxTokens;
    public int ModelRetryRequests { get; init; } = DefaultModelRetryRequests;
    public string Language { get; init; } = "English";
    public AttributionPromptStyle Style { get; init; }
    public AttributionPromptTone Tone { get; init; }
    public string? RequiredKeywords { get; init; }
    public string? ExcludedKeywords { get; init; }
    public string? PlaceHint { get; init; }
    public string? ObjectHint { get; init; }
    public string? PromptHint { get; init; }
    public string? ContextHint { get; init; }
    public bool ContextHintIsAuthoritative { get; init; }

    /// <summary>
    /// Examples: KeywordsCount 60 gives 49 and 0 gives 5; MaxTokens 10000 gives 8192;
    /// ModelRetryRequests 2 gives three attempts, while -1 clamps to 0 and gives a single attempt.
    /// </summary>
    public int EffectiveKeywordsCount => Math.Clamp(KeywordsCount, MinKeywordsCount, MaxKeywordsCount);
    public int EffectiveMaxTokens => Math.Clamp(MaxTokens, MinMaxTokens, MaxMaxTokens);
    public int EffectiveModelRetryRequests => Math.Clamp(ModelRetryRequests, MinModelRetryRequests, MaxModelRetryRequests);
    /// <summary>
    /// Counts the first call plus its retries, so it runs from 1 to 6.
    /// </summary>
    public int EffectiveModelAttemptCount => 1 + EffectiveModelRetryRequests;
    public int EffectiveKeywordTopUpRequests => Math.Clamp(KeywordTopUpRequests, MinKeywordTopUpRequests, MaxKeywordTopUpRequests);
}

/// <summary>
/// The prompt settings as they were when one specific AI call ran.
/// </summary>
public sealed class StoredAiMetadataPrompt
{
    /// <summary>
    /// Defaults mirror AttributionPromptSettings, so fields absent from the JSON read back as those
    /// defaults.
    /// </summary>
    [JsonPropertyName("aiMode")]
    public AiMode AiMode { get; init; }

    [JsonPropertyName("keywordsCount")]
    public int KeywordsCount { get; init; } = AttributionPromptSettings.DefaultKeywordsCount;

    [JsonPropertyName("maxTokens")]
    public int MaxTokens { get; init; } = AttributionPromptSettings.DefaultMaxTokens;

    [JsonPropertyName("modelRetryRequests")]
    public int ModelRetryRequests { get; init; } = AttributionPromptSettings.DefaultModelRetryRequests;

    /// <summary>
    /// Defaults to 0, the same value as DefaultKeywordTopUpRequests.
    /// </summary>
    [JsonPropertyName("keywordTopUpRequests")]
    public int KeywordTopUpRequests { get; init; }

    [JsonPropertyName("singleWordKeywordsOnly")]
    public bool SingleWordKeywordsOnly { get; init; }

    [JsonPropertyName("placeHint")]
    public string? PlaceHint { get; init; }

    [JsonPropertyName("objectHint")]
    public string? ObjectHint { get; init; }

    [JsonPropertyName("promptHint")]
    public string? PromptHint { get; init; }
}

/// <summary>
/// One AI metadata result together with the prompt settings and the raw request and response
/// that produced it.
/// </summary>
public sealed class StoredAiMetadataDraft
{
    /// <summary>
    /// Defaults to 4 when the JSON has no version field.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 4;

    [JsonPropertyName("prompt")]
    public StoredAiMetadataPrompt Prompt { get; init; } = new();

    [JsonPropertyName("result")]
    public AttributionMetadataDraft Result { get; init; } = new();

    /// <summary>
    /// Whether <see cref="RawResponse"/> was parsed as structured output.
    /// </summary>
    [JsonPropertyName("parsedStructuredOutput")]
    public bool ParsedStructuredOutput { get; init; }

    [JsonPropertyName("rawRequest")]
    public string RawRequest { get; init; } = string.Empty;

    [JsonPropertyName("rawResponse")]
    public string RawResponse { get; init; } = string.Empty;

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; init; }

    [JsonPropertyName("errorOccurredAtUtc")]
    public DateTime? ErrorOccurredAtUtc { get; init; }

    /// <summary>
    /// Set when the object is built, so a stored draft lacking this field reads back with the time
    /// it was loaded.
    /// </summary>
    [JsonPropertyName("generatedAtUtc")]
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Null when no quality result was recorded.
    /// </summary>
    [JsonPropertyName("qualityResult")]
    public MetadataQualityResult? QualityResult { get; init; }

    /// <summary>
    /// Whether an <see cref="ErrorMessage"/> was recorded for this result.
    /// </summary>
    [JsonIgnore]
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
}

/// <summary>
/// By default moderation, skipping files that already have metadata, and writing to the file are
/// on, while overwriting, draft-only storage and automatic requeue of failed items are off.
/// </summary>
public sealed class AttributionExecutionSettings
{
    public bool OverwriteExistingMetadata { get; init; }
    public bool ModerateBeforeApplying { get; init; } = true;
    public bool StoreDraftOnly { get; init; }
    public bool AutoRequeueFailedItems { get; init; }
    public bool SkipAlreadyFilledFiles { get; init; } = true;
    public bool WriteToFile { get; init; } = true;
}

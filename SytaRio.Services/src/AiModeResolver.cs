/*
 * Turns an AI mode and the user's prompt settings into an AiModeResolution. The resolution carries
 * a prompt detail level, a model routing policy, a copy of the settings adjusted for the mode, and
 * fixed character and item budgets for building prompts. Both overloads fall back to Standard for
 * an undefined mode. Fast and Quality push the token, retry and top-up numbers down or up.
 * Standard passes the settings' effective values through, and CloneSettings then clamps every path
 * to the same ranges.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class AiModeResolver : IAiModeResolver
{
    /// <summary>
    /// Fast lowers the token budget to at most FastMaxTokensCap and Quality raises it to at least
    /// QualityMinMaxTokens; CloneSettings still clamps either result to 128–8192.
    /// </summary>
    private const int FastMaxTokensCap = 2048;
    private const int QualityMinMaxTokens = 6144;

    /// <summary>
    /// Only the mode comes from the caller here; every other setting takes its default from a fresh
    /// AttributionPromptSettings.
    /// </summary>
    public AiModeResolution Resolve(AiMode mode)
        => Resolve(new AttributionPromptSettings { AiMode = NormalizeMode(mode) });

    public AiModeResolution Resolve(AttributionPromptSettings settings)
    {
        // A null argument is replaced with defaults instead of throwing, so the method resolves
        // using whatever mode the default object carries.
        settings ??= new AttributionPromptSettings();
        var effectiveMode = NormalizeMode(settings.AiMode);

        // Example with an effective max of 4000 tokens: Fast gives min(4000, 2048) = 2048, Quality
        // gives max(4000, 6144) = 6144, and Standard keeps 4000. Because the mode is already
        // normalized, the discard arm handles Standard.
        return effectiveMode switch
        {
            AiMode.Fast => new AiModeResolution
            {
                Mode = effectiveMode,
                PromptDetailLevel = AiPromptDetailLevel.Compact,
                ModelRoutingPolicy = AiModelRoutingPolicy.Primary,
                EffectivePromptSettings = CloneSettings(
                    settings,
                    effectiveMode,
                    maxTokens: Math.Min(settings.EffectiveMaxTokens, FastMaxTokensCap),
                    modelRetryRequests: 0,
                    keywordTopUpRequests: 0),
                MaxGlobalContextCharacters = 2500,
                MaxUserHintCharacters = 400,
                MaxSummaryCharacters = 400,
                MaxMetadataItemsPerBucket = 4,
                MaxMetadataValueCharacters = 120
            },
            AiMode.Quality => new AiModeResolution
            {
                Mode = effectiveMode,
                PromptDetailLevel = AiPromptDetailLevel.Detailed,
                ModelRoutingPolicy = AiModelRoutingPolicy.PreferStrongerReviewModel,
                EffectivePromptSettings = CloneSettings(
                    settings,
                    effectiveMode,
                    maxTokens: Math.Max(settings.EffectiveMaxTokens, QualityMinMaxTokens),
                    modelRetryRequests: Math.Max(settings.EffectiveModelRetryRequests, 1),
                    keywordTopUpRequests: Math.Max(settings.EffectiveKeywordTopUpRequests, 1)),
                MaxGlobalContextCharacters = 16000,
                MaxUserHintCharacters = 1800,
                MaxSummaryCharacters = 1600,
                MaxMetadataItemsPerBucket = 20,
                MaxMetadataValueCharacters = 400
            },
            _ => new AiModeResolution
            {
                Mode = AiMode.Standard,
                PromptDetailLevel = AiPromptDetailLevel.Standard,
                ModelRoutingPolicy = AiModelRoutingPolicy.Primary,
                EffectivePromptSettings = CloneSettings(
                    settings,
                    AiMode.Standard,
                    settings.EffectiveMaxTokens,
                    settings.EffectiveModelRetryRequests,
                    settings.EffectiveKeywordTopUpRequests),
                MaxGlobalContextCharacters = 6000,
                MaxUserHintCharacters = 1200,
                MaxSummaryCharacters = 1200,
                MaxMetadataItemsPerBucket = 12,
                MaxMetadataValueCharacters = 240
            }
        };
    }

    /// <summary>
    /// Builds a new settings object rather than changing the caller's. Retries and top-ups are
    /// clamped to 0–5, so a Quality request asking for 9 retries gives max(9, 1) = 9 and then 5.
    /// Blank text fields become null, and Language falls back to "English".
    /// </summary>
    private static AttributionPromptSettings CloneSettings(
        AttributionPromptSettings settings,
        AiMode mode,
        int maxTokens,
        int modelRetryRequests,
        int keywordTopUpRequests)
        => new()
        {
            KeywordsCount = settings.EffectiveKeywordsCount,
            MaxTokens = Math.Clamp(maxTokens, 128, 8192),
            ModelRetryRequests = Math.Clamp(modelRetryRequests, 0, 5),
            KeywordTopUpRequests = Math.Clamp(keywordTopUpRequests, 0, 5),
            SingleWordKeywordsOnly = settings.SingleWordKeywordsOnly,
            Language = NormalizeOptionalText(settings.Language) ?? "English",
            AiMode = mode,
            Style = settings.Style,
            Tone = settings.Tone,
            RequiredKeywords = NormalizeOptionalText(settings.RequiredKeywords),
            ExcludedKeywords = NormalizeOptionalText(settings.ExcludedKeywords),
            PlaceHint = NormalizeOptionalText(settings.PlaceHint),
            ObjectHint = NormalizeOptionalText(settings.ObjectHint),
            PromptHint = NormalizeOptionalText(settings.PromptHint),
            ContextHint = NormalizeOptionalText(settings.ContextHint),
            ContextHintIsAuthoritative = settings.ContextHintIsAuthoritative
        };

    /// <summary>
    /// Catches integers cast to AiMode that match no declared member.
    /// </summary>
    private static AiMode NormalizeMode(AiMode mode)
        => Enum.IsDefined(mode) ? mode : AiMode.Standard;

    /// <summary>
    /// Whitespace-only text becomes null, so later code only needs a null test.
    /// </summary>
    private static string? NormalizeOptionalText(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

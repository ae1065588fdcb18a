/*
 * Outcome of resolving an AI mode: its detail level, routing policy, effective prompt settings and
 * size caps on prompt inputs.
 */
namespace SytaRio.Core.Models;

public sealed class AiModeResolution
{
    public AiMode Mode { get; init; }
    public AiPromptDetailLevel PromptDetailLevel { get; init; }
    public AiModelRoutingPolicy ModelRoutingPolicy { get; init; }
    public AttributionPromptSettings EffectivePromptSettings { get; init; } = new();
    /// <summary>
    /// Only the LocalPreferredAllowCloudFallback policy allows cloud fallback; every other policy
    /// gives false.
    /// </summary>
    public bool AllowsCloudFallback => ModelRoutingPolicy == AiModelRoutingPolicy.LocalPreferredAllowCloudFallback;

    public int MaxGlobalContextCharacters { get; init; } = 6000;
    public int MaxUserHintCharacters { get; init; } = 1200;
    public int MaxSummaryCharacters { get; init; } = 1200;
    public int MaxMetadataItemsPerBucket { get; init; } = 12;
    public int MaxMetadataValueCharacters { get; init; } = 240;
}

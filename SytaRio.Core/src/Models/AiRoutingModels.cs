/*
 * Input and output of provider routing. A request carries provider, local and prompt settings plus
 * optional complexity and confidence scores. A decision names the chosen provider, an optional
 * fallback, the effective prompt settings and the reason.
 */
namespace SytaRio.Core.Models;

public sealed class AiRoutingRequest
{
    public required AiProviderSettings ProviderSettings { get; init; }
    public required LocalLlmSettings LocalSettings { get; init; }
    public required AttributionPromptSettings PromptSettings { get; init; }
    public double? ComplexityScore { get; init; }
    public double? ConfidenceScore { get; init; }
    public bool AllowCloudFallback { get; init; } = true;
}

public sealed class AiRoutingDecision
{
    public required AiRoutingProvider SelectedProvider { get; init; }
    public AiRoutingProvider? FallbackProvider { get; init; }
    public required AttributionPromptSettings EffectivePromptSettings { get; init; }
    public AiMode Mode { get; init; }
    public bool AllowsCloudFallback { get; init; }
    public string Reason { get; init; } = string.Empty;
}

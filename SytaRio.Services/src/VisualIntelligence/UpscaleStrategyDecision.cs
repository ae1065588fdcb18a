/*
 * Describes the result of picking an upscale strategy: the processing profile and model to use,
 * which protection passes to enable, and the reasons and warnings behind that choice.
 */
using SytaRio.AI.Abstractions;
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public sealed class UpscaleStrategyDecision
{
    /// <summary>
    /// With no initializers, an instance means the conservative fallback profile at full neural
    /// strength, with extra sharpening allowed and empty reason and warning lists.
    /// </summary>
    public UpscaleProcessingProfile SelectedProfile { get; init; } =
        UpscaleProcessingProfile.ConservativeFallback;
    public bool PreserveNaturalBlur { get; init; }
    public bool EnableClassicalReference { get; init; }
    public bool EnableArtifactProtection { get; init; }
    public bool EnableFaceRestoration { get; init; }
    public bool EnableTextProtection { get; init; }
    public bool EnableDenoiseProtection { get; init; }
    public string SelectedModelId { get; init; } = string.Empty;
    public double NeuralStrength { get; init; } = 1.0;
    public bool AllowAdditionalSharpening { get; init; } = true;
    public int RecommendedOverlap { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/*
 * Records one frame's part in an integration: whether it is included or why not, its transform,
 * normalization and weight.
 */
namespace SytaRio.Core.Models;

public sealed class AstroIntegrationFrame
{
    public string RelativePath { get; init; } = string.Empty;
    public string ContentSha256 { get; init; } = string.Empty;
    public bool HashPending { get; init; }
    public bool Included { get; init; }
    public AstroExclusionReason ExclusionReason { get; init; }
    /// <summary>
    /// Unset values default to the identity transform and a multiplier of 1.0, not zero.
    /// </summary>
    public AstroTransform Transform { get; init; } = AstroTransform.Identity;
    public double NormalizationMultiplicative { get; init; } = 1.0;
    public double NormalizationAdditive { get; init; }
    public double Weight { get; init; }
}

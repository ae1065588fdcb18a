using System;

namespace SytaRio.Astro.Weights;

/// <summary>
/// How far the model's reading of a frame may tilt the weight the frame is kept at: λ,
/// clamped to [0, <see cref="Maximum"/>]; a value that is not finite counts as 0.
///
/// λ = 0 keeps a frame at exactly the weight its measurements earn; larger values give
/// the reading more say.
/// </summary>
public readonly record struct AiInfluence
{
    /// <summary>The ceiling on λ: above it the reading would outweigh the measurements.</summary>
    public const double Maximum = 0.5;

    /// <summary>An influence of <paramref name="lambda"/>, clamped.</summary>
    public AiInfluence(double lambda)
    {
        // Math.Clamp would pass NaN through, so non-finite values are tested first and become 0;
        // 0.8 clamps to 0.5 and -1 to 0.
        Lambda = double.IsFinite(lambda) ? Math.Clamp(lambda, 0, Maximum) : 0;
    }

    /// <summary>A moderate influence.</summary>
    public static AiInfluence Default { get; } = new(0.3);

    /// <summary>No influence: weights exactly as the measurements earn them.</summary>
    public static AiInfluence None { get; } = new(0);

    /// <summary>The clamped λ.</summary>
    public double Lambda { get; }

    /// <summary>Whether the reading influences nothing.</summary>
    public bool IsNone => Lambda <= 0;
}

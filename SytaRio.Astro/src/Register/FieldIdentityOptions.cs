using SytaRio.Astro.Measure;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Register;

/// <summary>
///     Identity thresholds over the classifier's own accounting returns — pair inliers and the
///     share of the reference's candidate budget they explain.
/// </summary>
public sealed record FieldIdentityOptions
{
    /// <summary>Acceptance floor (matched triangle INLIERS), far above the accidental support of a similarity on scattered geometry.</summary>
    public int MinimumInliers { get; init; } = 20;

    /// <summary>Share of the reference's detected stars that must explain the pair. Alt-az field rotation across a long stack legitimately reduces the common-set fraction below 0.5.</summary>
    public double MinimumInlierShare { get; init; } = 0.15;

    /// <summary>
    /// This is a shared default instance. Its properties are init-only, so variants are made with
    /// with-expressions rather than by changing this one.
    /// </summary>
    public static FieldIdentityOptions Default { get; } = new();
}

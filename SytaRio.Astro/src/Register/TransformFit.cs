using SytaRio.Core.Models;

namespace SytaRio.Astro.Register;

/// <summary>
/// The result of fitting a geometric transform to a set of star correspondences.
/// </summary>
public sealed record TransformFit(
    AstroTransform Transform,
    int InlierCount,
    int CandidateCount,
    double ResidualRms,
    bool Succeeded,
    string FailureReason)
{
    /// <summary>A fit that could not be made, with the reason kept.</summary>
    public static TransformFit Failed(int candidates, string reason)
        => new(AstroTransform.Identity, 0, candidates, double.NaN, false, reason);
}

using SytaRio.Core.Models;

namespace SytaRio.Astro.Register;

/// <summary>
///     The field identity of one frame against the stack's base: whether it shows the same
///     field, the transform onto the base, and the inlier accounting behind the verdict.
/// </summary>
public sealed record FieldMatch(
    bool SameField,
    AstroTransform Transform,
    int InlierCount,
    int CandidateCount,
    double ResidualRms,
    double OverlapFraction,
    string Reason)
{
    /// <summary>
    /// Nothing was fitted, so the transform is identity and residual and overlap are NaN.
    /// </summary>
    public static FieldMatch Apart(int candidates, string reason) =>
        new(false, AstroTransform.Identity, 0, candidates,
            double.NaN, double.NaN, reason);

    /// <summary>The transform's rotation mapped to (-180°, 180°].</summary>
    public double RotationDegrees
    {
        get
        {
            var turn = Transform.RotationDegrees;
            // The loops handle any multiple of 360: 540° gives 180°, and −180° also gives 180°.
            while (turn > 180)
                turn -= 360;
            while (turn <= -180)
                turn += 360;
            return turn;
        }
    }

    /// <summary>Quarter-turn index within 5° of an exact quarter turn, or null otherwise.</summary>
    public int? QuarterTurns
    {
        get
        {
            // 268° wraps to −92°, rounds to −1 and is within 5°, so it yields 3.
            var nearest = (int)Math.Round(RotationDegrees / 90.0);
            // The condition is a negated ≤ so that a NaN rotation returns null.
            if (!(Math.Abs(RotationDegrees - nearest * 90.0) <= 5.0))
                return null;
            // 0..3 quarters, wrapped non-negative (-90° → 3).
            var quarters = nearest % 4;
            return quarters < 0 ? quarters + 4 : quarters;
        }
    }
}

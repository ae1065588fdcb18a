namespace SytaRio.Core.Models;

using System.Text.Json.Serialization;

/// <summary>
/// A 3x3 affine transform, mapping an image point from its original position into its aligned
/// position: aligned = M × original, when expressed in the homogeneous coordinates
///     [x' ]   [A  −B  Dx]   [x]
///     [y' ] = [B   A  Dy] × [y]
///     [1  ]   [0   0   1]   [1]
/// so the top-left two-by-two block is a rotation or similarity, and Dx/Dy is a translation.
/// An identity transform leaves points unchanged.
///
/// An all-zero transform must not crash DisplacementAt, Inverse, or the Scale/RotationDegrees
/// helpers.
/// </summary>
public readonly record struct AstroTransform(double A, double B, double Dx, double Dy)
{
    public static AstroTransform Identity { get; } = new(1, 0, 0, 0);

    public double A { get; init; } = A;
    public double B { get; init; } = B;
    public double Dx { get; init; } = Dx;
    public double Dy { get; init; } = Dy;

    /// <summary>
    /// Builds A = scale·cos θ and B = scale·sin θ; for example, scale 2 at 90° gives A ≈ 1.2e-16
    /// (not exactly 0) and B = 2.
    /// </summary>
    public static AstroTransform FromSimilarity(double scale, double rotationDegrees, double dx, double dy)
    {
        var angle = rotationDegrees * Math.PI / 180.0;
        return new AstroTransform(scale * Math.Cos(angle), scale * Math.Sin(angle), dx, dy);
    }

    public double Scale => Math.Sqrt(A * A + B * B);
    /// <summary>
    /// Atan2(0, 0) returns 0, so the all-zero transform reports 0 degrees; results fall in
    /// −180..180.
    /// </summary>
    public double RotationDegrees => Math.Atan2(B, A) * 180.0 / Math.PI;
    [JsonIgnore]
    public bool IsValid => double.IsFinite(A) && double.IsFinite(B) && double.IsFinite(Dx) && double.IsFinite(Dy) && Scale > 1e-9;

    /// <summary>Maps a point from original space to aligned space.</summary>
    public (double X, double Y) Apply(double x, double y)
        => (A * x - B * y + Dx, B * x + A * y + Dy);

    /// <summary>The inverse transform (aligned space back into original space). Returns Identity if
    /// the linear part is degenerate (zero determinant), to avoid dividing by zero.</summary>
    [JsonIgnore]
    public AstroTransform Inverse
    {
        get
        {
            // For this matrix the determinant is A² + B², the squared scale. The IsFinite test
            // also catches NaN, which slips past the <= 0 test.
            var det = A * A + B * B;
            if (det <= 0 || !double.IsFinite(det))
            {
                return Identity;
            }
            var ia = A / det;
            var ib = -B / det;
            // Example: A = 2, B = 0, Dx = 4, Dy = 0 gives det 4, ia 0.5 and translation (−2, 0),
            // undoing x → 2x + 4.
            return new AstroTransform(ia, ib, -(ia * Dx - ib * Dy), -(ib * Dx + ia * Dy));
        }
    }

    /// <summary>The signed displacement (aligned − original) at a given original-space point.</summary>
    public (double Dx, double Dy) DisplacementAt(double x, double y)
    {
        var (transformedX, transformedY) = Apply(x, y);
        return (transformedX - x, transformedY - y);
    }
}

namespace SytaRio.Astro.Imaging;

/// <summary>
/// Performance capability for a blur over one row-major plane. The scalar
/// <see cref="FloatPlane.Convolve"/> remains the semantic reference.
/// </summary>
public interface IPlaneConvolver
{
    /// <summary>Stable identifier for benchmark, diagnostic, and load-journey reporting.</summary>
    string Name { get; }

    /// <summary>
    /// Blur <paramref name="source"/> into <paramref name="destination"/>.
    /// </summary>
    /// <param name="source">Row-major samples, length <c>width * height</c>.</param>
    /// <param name="destination">Same length and same orientation.</param>
    /// <param name="kernel">Linear kernel.</param>
    /// <returns>
    /// True and a completed blur in <paramref name="destination"/>; false when the path is
    /// unavailable, in which case the caller falls back to the scalar path.
    /// </returns>
    bool TryConvolve(
        float[] source, float[] destination,
        int width, int height, StarKernel kernel,
        CancellationToken ct = default);
}

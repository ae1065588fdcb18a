namespace SytaRio.Astro.Imaging;

/// <summary>
/// Interpolation used when a frame is rotated, scaled, or otherwise resampled.
/// </summary>
public enum ResampleKernel
{
    /// <summary>Catmull-Rom cubic - the default.</summary>
    CatmullRom,

    /// <summary>Three-lobe Lanczos windowed-sinc.</summary>
    Lanczos3,

    /// <summary>Bilinear interpolation.</summary>
    Bilinear,
}

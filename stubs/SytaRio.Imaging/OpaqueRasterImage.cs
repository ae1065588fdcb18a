// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging;

/// <summary>A decoded image whose pixel type has no counterpart here (L16, Rgba64, ...): no pixel access, everything else.</summary>
internal sealed class OpaqueRasterImage : RasterImage
{
    internal OpaqueRasterImage(SixLabors.ImageSharp.Image sharp, RasterConfiguration configuration)
        : base(sharp, configuration)
    {
    }
}

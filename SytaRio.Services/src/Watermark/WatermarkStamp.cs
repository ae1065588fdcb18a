using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Watermark;

/// <summary>
/// A watermark rendered once as RGBA pixels, at the size it is placed at, and then
/// composited over an image.
/// </summary>
public sealed record WatermarkStamp(Rgba32[] Pixels, int Width, int Height)
{
    /// <summary>The stamp's pixels, wrapped for the overlay.</summary>
    public RasterImage<Rgba32> AsImage() => RasterImage.WrapPixels(Pixels.AsMemory(), Width, Height);
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging;

/// <summary>Work done on the rows of an image through <see cref="RasterImage{TPixel}.ProcessRows"/>.</summary>
public delegate void PixelAccessorAction<TPixel>(PixelAccessor<TPixel> pixelAccessor)
    where TPixel : unmanaged, IPixel<TPixel>;

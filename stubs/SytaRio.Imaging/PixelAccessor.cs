// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging;

/// <summary>Row access to an image's pixels during <see cref="RasterImage{TPixel}.ProcessRows"/>.</summary>
public readonly ref struct PixelAccessor<TPixel>
    where TPixel : unmanaged, IPixel<TPixel>
{
    private readonly RasterImage<TPixel> image;

    internal PixelAccessor(RasterImage<TPixel> image) => this.image = image;

    public int Width => image.Width;

    public int Height => image.Height;

    public Span<TPixel> GetRowSpan(int rowIndex) => image.Row(rowIndex);
}

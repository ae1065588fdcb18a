using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Watermark;

namespace SytaRio.Services;

/// <summary>Image facts read through the image library's metadata.</summary>
internal static class ImageSharpImaging
{
    /// <summary>The size as displayed: EXIF orientations 5-8 turn the picture a quarter, swapping the sides.</summary>
    public static (int Width, int Height) GetDisplayDimensions(int width, int height, ImageMetadata metadata) =>
        WatermarkOrientation.DisplayedSize(width, height, WatermarkOrientation.Resolve(metadata));
}

using SytaRio.Services.Imaging;

namespace SytaRio.Services;

/// <summary>Decodes a whole image file through the image library.</summary>
internal static class ImageSharpDecoder
{
    public static Task<RasterImage> DecodeImageAsync(string filePath, CancellationToken ct = default) =>
        RasterImage.LoadAsync(filePath, ct);
}

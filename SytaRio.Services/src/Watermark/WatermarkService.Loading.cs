using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.Formats.Webp;

namespace SytaRio.Services.Watermark;

public sealed partial class WatermarkService
{
    /// <summary>
    /// The source decoded with its metadata (first frame only), and the encoder that writes it back
    /// in its own format: JPEG at <see cref="JpegQuality"/>, PNG, or lossless WebP.
    /// </summary>
    private static async Task<(RasterImage Image, IImageEncoder Encoder)> LoadForEditingAsync(string sourcePath, CancellationToken ct)
    {
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        IImageEncoder encoder = extension switch
        {
            ".jpg" or ".jpeg" => new JpegEncoder { Quality = JpegQuality },
            ".png" => new PngEncoder(),
            ".webp" => new WebpEncoder { FileFormat = WebpFileFormatType.Lossless, Quality = 100 },
            _ => throw new WatermarkException(WatermarkFailureKind.UnsupportedFormat,
                $"{extension.TrimStart('.').ToUpperInvariant()} files are not supported; JPEG, PNG and WebP are."),
        };
        RasterImage image = await RasterImage.LoadAsync(
            new ImageDecodeOptions { SkipMetadata = false, FrameLimit = 1u }, sourcePath, ct).ConfigureAwait(false);
        return (image, encoder);
    }
}

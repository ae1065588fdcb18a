// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Webp;

/// <summary>Lossy (VP8) or lossless (VP8L) WebP.</summary>
public enum WebpFileFormatType
{
    Lossy,
    Lossless
}

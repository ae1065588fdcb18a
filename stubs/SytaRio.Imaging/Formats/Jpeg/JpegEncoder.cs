// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Jpeg;

/// <summary>Writes baseline JPEG.</summary>
public sealed class JpegEncoder : IImageEncoder
{
    /// <summary>1-100; null is the library default (75).</summary>
    public int? Quality { get; init; }

    /// <summary>Colour components in one scan. ImageSharp 2.x writes colour JPEG interleaved only.</summary>
    public bool Interleaved { get; init; } = true;

    public bool SkipMetadata { get; init; }

    SixLabors.ImageSharp.Formats.IImageEncoder IImageEncoder.ToSharp()
        => Interleaved
            ? new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = Quality }
            : throw new NotSupportedException("ImageSharp 2.x writes interleaved JPEG only.");
}

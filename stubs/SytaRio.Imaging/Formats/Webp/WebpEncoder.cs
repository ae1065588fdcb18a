// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Webp;

/// <summary>Writes WebP.</summary>
public sealed class WebpEncoder : IImageEncoder
{
    public WebpFileFormatType? FileFormat { get; init; }

    /// <summary>0-100 (lossy quality or lossless effort).</summary>
    public int Quality { get; init; } = 75;

    public WebpEncodingMethod Method { get; init; } = (WebpEncodingMethod)4;

    /// <summary>
    /// ToSharp does not pass SkipMetadata on, so metadata is written even when it is set, unlike
    /// ImageSharp 3, which then leaves it out.
    /// </summary>
    public bool SkipMetadata { get; init; }

    SixLabors.ImageSharp.Formats.IImageEncoder IImageEncoder.ToSharp() => new SixLabors.ImageSharp.Formats.Webp.WebpEncoder
    {
        FileFormat = FileFormat switch
        {
            WebpFileFormatType.Lossless => SixLabors.ImageSharp.Formats.Webp.WebpFileFormatType.Lossless,
            WebpFileFormatType.Lossy => SixLabors.ImageSharp.Formats.Webp.WebpFileFormatType.Lossy,
            _ => null
        },
        Quality = Quality,
        Method = (SixLabors.ImageSharp.Formats.Webp.WebpEncodingMethod)(int)Method
    };
}

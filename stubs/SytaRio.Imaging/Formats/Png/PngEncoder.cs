// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Png;

/// <summary>Writes PNG; colour type and bit depth follow the image unless set.</summary>
public sealed class PngEncoder : IImageEncoder
{
    public PngColorType? ColorType { get; init; }

    public PngBitDepth? BitDepth { get; init; }

    public bool SkipMetadata { get; init; }

    SixLabors.ImageSharp.Formats.IImageEncoder IImageEncoder.ToSharp() => new SixLabors.ImageSharp.Formats.Png.PngEncoder
    {
        ColorType = (SixLabors.ImageSharp.Formats.Png.PngColorType?)(byte?)ColorType,
        BitDepth = (SixLabors.ImageSharp.Formats.Png.PngBitDepth?)(byte?)BitDepth
    };
}

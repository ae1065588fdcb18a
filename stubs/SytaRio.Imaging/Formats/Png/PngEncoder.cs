// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Png;

/// <summary>Writes PNG in the colour type and bit depth of the image.</summary>
public sealed class PngEncoder : IImageEncoder
{
    public bool SkipMetadata { get; init; }

    SixLabors.ImageSharp.Formats.IImageEncoder IImageEncoder.ToSharp() => new SixLabors.ImageSharp.Formats.Png.PngEncoder();
}

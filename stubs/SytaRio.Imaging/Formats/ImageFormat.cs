// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Formats.Tiff;

namespace SytaRio.Services.Imaging.Formats;

/// <summary>The formats other than those with a type of their own, named as ImageSharp names them.</summary>
internal sealed class ImageFormat : IImageFormat
{
    private ImageFormat(string name, string defaultMimeType)
    {
        Name = name;
        DefaultMimeType = defaultMimeType;
    }

    public string Name { get; }

    public string DefaultMimeType { get; }

    internal static IImageFormat? From(SixLabors.ImageSharp.Formats.IImageFormat? format) => format switch
    {
        null => null,
        SixLabors.ImageSharp.Formats.Tiff.TiffFormat => TiffFormat.Instance,
        _ => new ImageFormat(format.Name, format.DefaultMimeType)
    };
}

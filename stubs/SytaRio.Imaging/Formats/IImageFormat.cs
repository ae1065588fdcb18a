// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats;

/// <summary>A file format an image was decoded from.</summary>
public interface IImageFormat
{
    string Name { get; }

    string DefaultMimeType { get; }
}

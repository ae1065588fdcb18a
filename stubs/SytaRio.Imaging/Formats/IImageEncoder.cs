// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats;

/// <summary>Writes an image in one file format.</summary>
public interface IImageEncoder
{
    /// <summary>True when the profiles (EXIF, IPTC, XMP, ICC) are left out of the file.</summary>
    bool SkipMetadata { get; }

    internal SixLabors.ImageSharp.Formats.IImageEncoder ToSharp();
}

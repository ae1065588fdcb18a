// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Metadata;

namespace SytaRio.Services.Imaging.Formats.Tiff;

/// <summary>The TIFF part of a frame's metadata.</summary>
public static class MetadataExtensions
{
    public static TiffFrameMetadata GetTiffMetadata(this ImageFrameMetadata metadata) => new(SixLabors.ImageSharp.MetadataExtensions.GetTiffMetadata(metadata.Sharp));
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging;

/// <summary>What identifying an image tells without decoding its pixels.</summary>
public sealed class RasterImageInfo
{
    private RasterImageInfo(SixLabors.ImageSharp.IImageInfo sharp, int frameCount, IImageFormat? format)
    {
        Width = sharp.Width;
        Height = sharp.Height;
        PixelType = new PixelTypeInfo(sharp.PixelType.BitsPerPixel);
        Metadata = new ImageMetadata(sharp.Metadata) { SourceFormat = format };
        FrameCount = frameCount;
    }

    public int Width { get; }

    public int Height { get; }

    public Size Size => new(Width, Height);

    public PixelTypeInfo PixelType { get; }

    public ImageMetadata Metadata { get; }

    /// <summary>
    /// The per-frame metadata. ImageSharp 2.x identification reports none (its decoders lift the
    /// first frame's profiles to <see cref="Metadata"/>), so the list is empty.
    /// </summary>
    public IReadOnlyList<ImageFrameMetadata> FrameMetadataCollection { get; } = [];

    /// <summary>Frames found, up to the options' FrameLimit.</summary>
    public int FrameCount { get; }

    internal static RasterImageInfo? From(SixLabors.ImageSharp.IImageInfo? sharp, ImageDecodeOptions options, int frameCount, SixLabors.ImageSharp.Formats.IImageFormat? format)
    {
        if (sharp is null) return null;
        if (options.SkipMetadata)
        {
            sharp.Metadata.ExifProfile = null;
            sharp.Metadata.IptcProfile = null;
            sharp.Metadata.XmpProfile = null;
            sharp.Metadata.IccProfile = null;
        }

        return new RasterImageInfo(sharp, frameCount, ImageFormat.From(format));
    }
}

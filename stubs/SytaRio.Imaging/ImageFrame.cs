// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Metadata;

namespace SytaRio.Services.Imaging;

/// <summary>One frame of an image.</summary>
public sealed class ImageFrame
{
    private readonly SixLabors.ImageSharp.ImageFrame frame;

    internal ImageFrame(SixLabors.ImageSharp.ImageFrame frame) => this.frame = frame;

    public int Width => frame.Width;

    public int Height => frame.Height;

    public ImageFrameMetadata Metadata => new(frame.Metadata);
}

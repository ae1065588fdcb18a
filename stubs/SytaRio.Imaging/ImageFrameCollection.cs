// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging;

/// <summary>The frames of an image (pages, animation frames).</summary>
public sealed class ImageFrameCollection
{
    private readonly SixLabors.ImageSharp.Image image;

    internal ImageFrameCollection(SixLabors.ImageSharp.Image image) => this.image = image;

    public int Count => image.Frames.Count;

    public ImageFrame RootFrame => new(image.Frames.RootFrame);
}

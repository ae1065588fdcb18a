// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Processing.Processors;

namespace SytaRio.Services.Imaging.Processing;

/// <summary>
/// The context of one Mutate: each operation is handed to ImageSharp's context at once, so the
/// wrapped image is always current (Clone copies first, then mutates the copy).
/// </summary>
internal sealed class ImageProcessingContext : IImageProcessingContext
{
    private readonly RasterImage image;

    internal ImageProcessingContext(RasterImage image, SixLabors.ImageSharp.Processing.IImageProcessingContext sharp)
    {
        this.image = image;
        Sharp = sharp;
    }

    internal SixLabors.ImageSharp.Processing.IImageProcessingContext Sharp { get; }

    public RasterConfiguration RasterConfiguration => image.Configuration;

    public IDictionary<object, object> Properties => Sharp.Properties;

    public Size GetCurrentSize() => Size.From(Sharp.GetCurrentSize());

    public IImageProcessingContext ApplyProcessor(IImageProcessor processor, Rectangle rectangle)
    {
        image.RunProcessor(processor, rectangle);
        return this;
    }

    public IImageProcessingContext ApplyProcessor(IImageProcessor processor) => ApplyProcessor(processor, image.Bounds);
}

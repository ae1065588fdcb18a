// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing.Processors.Transforms;
using IS = SixLabors.ImageSharp.Processing;

namespace SytaRio.Services.Imaging.Processing;

/// <summary>Mutate/Clone and the processing operations the callers use, done by ImageSharp.</summary>
public static class ProcessingExtensions
{
    public static void Mutate(this RasterImage source, Action<IImageProcessingContext> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        IS.ProcessingExtensions.Mutate(source.Sharp, source.Configuration.Sharp, c => operation(new ImageProcessingContext(source, c)));
    }

    public static RasterImage<TPixel> Clone<TPixel>(this RasterImage<TPixel> source, Action<IImageProcessingContext> operation)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        var clone = source.Clone();
        try
        {
            clone.Mutate(operation);
            return clone;
        }
        catch
        {
            clone.Dispose();
            throw;
        }
    }

    /// <summary>Turns the image upright as its EXIF orientation says and resets the orientation.</summary>
    public static IImageProcessingContext AutoOrient(this IImageProcessingContext context)
        => Apply(context, c => IS.AutoOrientExtensions.AutoOrient(c));

    public static IImageProcessingContext Resize(this IImageProcessingContext context, ResizeOptions options)
        => Apply(context, c => IS.ResizeExtensions.Resize(c, options.ToSharp()));

    public static IImageProcessingContext Resize(this IImageProcessingContext context, int width, int height)
        => Apply(context, c => IS.ResizeExtensions.Resize(c, width, height));

    /// <summary>
    /// A sampler that is not one of KnownResamplers throws NotSupportedException in this stub,
    /// while ImageSharp resizes with any IResampler.
    /// </summary>
    public static IImageProcessingContext Resize(this IImageProcessingContext context, int width, int height, IResampler sampler)
        => Apply(context, c => IS.ResizeExtensions.Resize(c, width, height, Resampler.ToSharp(sampler)));

    public static IImageProcessingContext Crop(this IImageProcessingContext context, Rectangle rectangle)
        => Apply(context, c => IS.CropExtensions.Crop(c, rectangle.ToSharp()));

    public static IImageProcessingContext GaussianBlur(this IImageProcessingContext context, float sigma)
        => Apply(context, c => IS.GaussianBlurExtensions.GaussianBlur(c, sigma));

    /// <summary>Draws <paramref name="foreground"/> at <paramref name="location"/> with the given opacity (normal blending, source-over).</summary>
    public static IImageProcessingContext DrawImage(this IImageProcessingContext context, RasterImage foreground, Point location, float opacity)
        => Apply(context, c => IS.DrawImageExtensions.DrawImage(c, foreground.Sharp, location.ToSharp(), opacity));

    /// <summary>
    /// This stub runs operations only on the contexts that Mutate and Clone build, and any other
    /// IImageProcessingContext throws NotSupportedException; ImageSharp's extensions work on any
    /// context through ApplyProcessor.
    /// </summary>
    private static IImageProcessingContext Apply(IImageProcessingContext context, Action<IS.IImageProcessingContext> operation)
    {
        if (context is not ImageProcessingContext own)
            throw new NotSupportedException("Only the contexts of Mutate and Clone can run ImageSharp operations.");
        operation(own.Sharp);
        return context;
    }
}

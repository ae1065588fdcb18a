// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Processing.Processors.Transforms;

namespace SytaRio.Services.Imaging.Processing;

/// <summary>How <see cref="ProcessingExtensions.Resize(IImageProcessingContext, ResizeOptions)"/> sizes the image.</summary>
public sealed class ResizeOptions
{
    public ResizeMode Mode { get; init; } = ResizeMode.Crop;

    public AnchorPositionMode Position { get; init; } = AnchorPositionMode.Center;

    public Size Size { get; init; }

    public IResampler Sampler { get; init; } = KnownResamplers.Bicubic;

    public Color? PadColor { get; init; }

    /// <summary>
    /// A Sampler that is not from KnownResamplers makes this throw in this stub, while ImageSharp
    /// accepts any IResampler.
    /// </summary>
    internal SixLabors.ImageSharp.Processing.ResizeOptions ToSharp()
    {
        var options = new SixLabors.ImageSharp.Processing.ResizeOptions
        {
            Mode = Enum.Parse<SixLabors.ImageSharp.Processing.ResizeMode>(Mode.ToString()),
            Position = Enum.Parse<SixLabors.ImageSharp.Processing.AnchorPositionMode>(Position.ToString()),
            Size = Size.ToSharp(),
            Sampler = Resampler.ToSharp(Sampler)
        };
        if (PadColor is { } pad) options.PadColor = pad.Sharp;
        return options;
    }
}

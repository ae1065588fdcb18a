// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Processing.Processors.Transforms;

namespace SytaRio.Services.Imaging.Processing;

/// <summary>The resampling kernels callers choose from.</summary>
public static class KnownResamplers
{
    public static IResampler Bicubic { get; } = new Resampler(SixLabors.ImageSharp.Processing.KnownResamplers.Bicubic);

    public static IResampler Lanczos3 { get; } = new Resampler(SixLabors.ImageSharp.Processing.KnownResamplers.Lanczos3);

    public static IResampler MitchellNetravali { get; } = new Resampler(SixLabors.ImageSharp.Processing.KnownResamplers.MitchellNetravali);

    public static IResampler Triangle { get; } = new Resampler(SixLabors.ImageSharp.Processing.KnownResamplers.Triangle);
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Processing.Processors.Transforms;

namespace SytaRio.Services.Imaging.Processing;

/// <summary>One of the <see cref="KnownResamplers"/>, handing the work to its ImageSharp kernel.</summary>
internal sealed class Resampler : IResampler
{
    internal Resampler(SixLabors.ImageSharp.Processing.Processors.Transforms.IResampler sharp) => Sharp = sharp;

    internal SixLabors.ImageSharp.Processing.Processors.Transforms.IResampler Sharp { get; }

    public float Radius => Sharp.Radius;

    public float GetValue(float x) => Sharp.GetValue(x);

    internal static SixLabors.ImageSharp.Processing.Processors.Transforms.IResampler ToSharp(IResampler? resampler)
        => resampler switch
        {
            null => SixLabors.ImageSharp.Processing.KnownResamplers.Bicubic,
            Resampler known => known.Sharp,
            _ => throw new NotSupportedException("Only the KnownResamplers can resize in this stand-in.")
        };
}

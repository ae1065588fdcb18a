// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Processing;
using SytaRio.Services.Imaging.Processing.Processors.Transforms;

namespace SytaRio.Services.Imaging.Formats;

/// <summary>
/// Options of a decode. ImageSharp 2.x has none of these on its decoders, so the stand-in applies
/// them after decoding: frames past <see cref="FrameLimit"/> are dropped, metadata is cleared when
/// <see cref="SkipMetadata"/> is set and an image larger than <see cref="DecodeSize"/> is shrunk to
/// fit inside it (aspect kept) with <see cref="Sampler"/>.
/// </summary>
public sealed class ImageDecodeOptions
{
    public RasterConfiguration RasterConfiguration { get; init; } = RasterConfiguration.Default;

    public Size? DecodeSize { get; init; }

    public IResampler Sampler { get; init; } = KnownResamplers.Bicubic;

    public bool SkipMetadata { get; init; }

    public uint FrameLimit { get; init; } = ushort.MaxValue;

    public ColorProfileHandling ColorProfileHandling { get; init; } = ColorProfileHandling.Preserve;
}

namespace SytaRio.Astro.Imaging;

/// <summary>
/// The dimensions, channel count and source category of a frame.
/// </summary>
public sealed record AstroFrameGeometry(
    int Width,
    int Height,
    int ChannelCount,
    AstroFrameSourceKind Kind)
{
    /// <summary>Samples one channel of the frame holds.</summary>
    public long SamplesPerChannel => (long)Width * Height;
}

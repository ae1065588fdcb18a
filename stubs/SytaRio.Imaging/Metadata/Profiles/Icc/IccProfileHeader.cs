// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Icc;

/// <summary>The header of an ICC profile.</summary>
public sealed class IccProfileHeader
{
    private readonly SixLabors.ImageSharp.Metadata.Profiles.Icc.IccProfileHeader sharp;

    internal IccProfileHeader(SixLabors.ImageSharp.Metadata.Profiles.Icc.IccProfileHeader sharp) => this.sharp = sharp;

    public IccColorSpaceType DataColorSpace => (IccColorSpaceType)(uint)sharp.DataColorSpace;
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Icc;

/// <summary>The colour space signature of an ICC profile header.</summary>
public enum IccColorSpaceType : uint
{
    Rgb = 0x52474220, // 'RGB '
}

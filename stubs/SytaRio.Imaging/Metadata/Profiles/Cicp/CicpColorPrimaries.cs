// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Cicp;

/// <summary>Colour primaries code points of ITU-T H.273.</summary>
public enum CicpColorPrimaries : byte
{
    ItuRBt709_6 = 1,
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Cicp;

/// <summary>Transfer characteristics code points of ITU-T H.273.</summary>
public enum CicpTransferCharacteristics : byte
{
    ItuRBt709 = 1,
    Gamma2 = 4,
    ItuRBt601 = 6,
    Linear = 8,
    Iec61966 = 13,
    ItuRBt2020 = 14,
}

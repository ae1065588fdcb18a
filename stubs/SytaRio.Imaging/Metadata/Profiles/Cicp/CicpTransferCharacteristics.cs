// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Cicp;

/// <summary>Transfer characteristics code points of ITU-T H.273.</summary>
public enum CicpTransferCharacteristics : byte
{
    ItuRBt709_6 = 1,
    Gamma2_2 = 4,
    Gamma2_8 = 5,
    ItuRBt601_7 = 6,
    Linear = 8,
    Iec61966_2_1 = 13,
    ItuRBt2020_2_10bit = 14,
    ItuRBt2020_2_12bit = 15,
}

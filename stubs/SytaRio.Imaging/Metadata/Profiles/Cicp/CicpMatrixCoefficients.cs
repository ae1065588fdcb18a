// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Cicp;

/// <summary>Matrix coefficients code points of ITU-T H.273.</summary>
public enum CicpMatrixCoefficients : byte
{
    Identity = 0,
}

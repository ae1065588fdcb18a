// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Cicp;

/// <summary>
/// Coding-independent code points (ITU-T H.273, PNG cICP). ImageSharp 2.x has no such profile:
/// it lives only on this library's metadata, so decoding never fills it and encoders do not write it.
/// </summary>
public sealed class CicpProfile
{
    public CicpProfile(byte colorPrimaries, byte transferCharacteristics, byte matrixCoefficients, bool? fullRange)
    {
        ColorPrimaries = (CicpColorPrimaries)colorPrimaries;
        TransferCharacteristics = (CicpTransferCharacteristics)transferCharacteristics;
        MatrixCoefficients = (CicpMatrixCoefficients)matrixCoefficients;
        FullRange = fullRange ?? MatrixCoefficients == CicpMatrixCoefficients.Identity;
    }

    public CicpColorPrimaries ColorPrimaries { get; set; }

    public CicpTransferCharacteristics TransferCharacteristics { get; set; }

    public CicpMatrixCoefficients MatrixCoefficients { get; set; }

    public bool FullRange { get; set; }

    public CicpProfile DeepClone() => new((byte)ColorPrimaries, (byte)TransferCharacteristics, (byte)MatrixCoefficients, FullRange);
}

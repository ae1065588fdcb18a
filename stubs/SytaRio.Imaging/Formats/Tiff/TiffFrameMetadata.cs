// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Formats.Tiff.Constants;

namespace SytaRio.Services.Imaging.Formats.Tiff;

/// <summary>What the TIFF decoder recorded about one frame.</summary>
public sealed class TiffFrameMetadata
{
    internal TiffFrameMetadata(SixLabors.ImageSharp.Formats.Tiff.TiffFrameMetadata sharp)
    {
        PhotometricInterpretation = (TiffPhotometricInterpretation?)(ushort?)sharp.PhotometricInterpretation;
        BitsPerSample = new TiffBitsPerSample(sharp.BitsPerSample?.Channel0 ?? 0);
    }

    public TiffBitsPerSample BitsPerSample { get; }

    public TiffPhotometricInterpretation? PhotometricInterpretation { get; }
}

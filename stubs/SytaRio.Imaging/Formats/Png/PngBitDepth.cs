// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Png;

/// <summary>Bits per sample of a PNG.</summary>
public enum PngBitDepth : byte
{
    Bit8 = 8,
}

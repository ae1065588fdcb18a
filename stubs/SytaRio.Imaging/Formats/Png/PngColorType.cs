// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Png;

/// <summary>The PNG colour type (IHDR).</summary>
public enum PngColorType : byte
{
    RgbWithAlpha = 6,
}

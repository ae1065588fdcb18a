// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Numerics;

namespace SytaRio.Services.Imaging.PixelFormats;

/// <summary>Shared conversions of the pixel types.</summary>
internal static class PixelMath
{
    public static Vector4 Associate(Vector4 v) => new(v.X * v.W, v.Y * v.W, v.Z * v.W, v.W);

    public static byte ToByte(float f) => (byte)Math.Clamp(MathF.Round(f * 255f), 0f, 255f);
}

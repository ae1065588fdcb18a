// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Numerics;
using System.Runtime.InteropServices;

namespace SytaRio.Services.Imaging.PixelFormats;

/// <summary>Three 8-bit channels: red, green, blue (same memory layout as ImageSharp's Rgb24).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Rgb24 : IPixel<Rgb24>
{
    public byte R;
    public byte G;
    public byte B;

    public Rgb24(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    public static PixelTypeInfo GetPixelTypeInfo() => new(24);

    public readonly Rgba32 ToRgba32() => new(R, G, B, 255);

    public readonly Vector4 ToScaledVector4() => new Vector4(R, G, B, 255f) / 255f;

    public readonly Vector4 ToUnassociatedScaledVector4() => ToScaledVector4();

    public readonly Vector4 ToAssociatedScaledVector4() => PixelMath.Associate(ToScaledVector4());

    public readonly Vector4 ToVector4() => ToScaledVector4();

    public readonly Vector4 ToUnassociatedVector4() => ToVector4();

    public readonly Vector4 ToAssociatedVector4() => PixelMath.Associate(ToVector4());

    public readonly bool Equals(Rgb24 other) => MemoryMarshal.AsBytes(new ReadOnlySpan<Rgb24>(in this)).SequenceEqual(MemoryMarshal.AsBytes(new ReadOnlySpan<Rgb24>(in other)));

    public override readonly bool Equals(object? obj) => obj is Rgb24 other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(R, G, B);

    public static bool operator ==(Rgb24 left, Rgb24 right) => left.Equals(right);

    public static bool operator !=(Rgb24 left, Rgb24 right) => !left.Equals(right);
}

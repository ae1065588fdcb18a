// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Numerics;
using System.Runtime.InteropServices;

namespace SytaRio.Services.Imaging.PixelFormats;

/// <summary>Four 8-bit channels in the order blue, green, red, alpha (same memory layout as ImageSharp's Bgra32).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Bgra32 : IPixel<Bgra32>
{
    public byte B;
    public byte G;
    public byte R;
    public byte A;

    public Bgra32(byte r, byte g, byte b, byte a = 255)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public static PixelTypeInfo GetPixelTypeInfo() => new(32);

    public readonly Rgba32 ToRgba32() => new(R, G, B, A);

    public readonly Vector4 ToScaledVector4() => new Vector4(R, G, B, A) / 255f;

    public readonly Vector4 ToUnassociatedScaledVector4() => ToScaledVector4();

    public readonly Vector4 ToAssociatedScaledVector4() => PixelMath.Associate(ToScaledVector4());

    public readonly Vector4 ToVector4() => ToScaledVector4();

    public readonly Vector4 ToUnassociatedVector4() => ToVector4();

    public readonly Vector4 ToAssociatedVector4() => PixelMath.Associate(ToVector4());

    public readonly bool Equals(Bgra32 other) => MemoryMarshal.AsBytes(new ReadOnlySpan<Bgra32>(in this)).SequenceEqual(MemoryMarshal.AsBytes(new ReadOnlySpan<Bgra32>(in other)));

    public override readonly bool Equals(object? obj) => obj is Bgra32 other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

    public static bool operator ==(Bgra32 left, Bgra32 right) => left.Equals(right);

    public static bool operator !=(Bgra32 left, Bgra32 right) => !left.Equals(right);
}

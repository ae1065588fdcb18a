// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Numerics;
using System.Runtime.InteropServices;

namespace SytaRio.Services.Imaging.PixelFormats;

/// <summary>Three 16-bit channels: red, green, blue (same memory layout as ImageSharp's Rgb48).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Rgb48 : IPixel<Rgb48>
{
    public ushort R;
    public ushort G;
    public ushort B;

    public Rgb48(ushort r, ushort g, ushort b)
    {
        R = r;
        G = g;
        B = b;
    }

    public static PixelTypeInfo GetPixelTypeInfo() => new(48);

    /// <summary>
    /// Keeps each channel's high byte, so 255 gives 0; ImageSharp's Rgb48 rounds by
    /// (V*255+32895)&gt;&gt;16, which gives 1 for 255.
    /// </summary>
    public readonly Rgba32 ToRgba32() => new((byte)(R >> 8), (byte)(G >> 8), (byte)(B >> 8), 255);

    public readonly Vector4 ToScaledVector4() => new Vector4(R, G, B, 65535f) / 65535f;

    public readonly Vector4 ToUnassociatedScaledVector4() => ToScaledVector4();

    public readonly Vector4 ToAssociatedScaledVector4() => PixelMath.Associate(ToScaledVector4());

    public readonly Vector4 ToVector4() => ToScaledVector4();

    public readonly Vector4 ToUnassociatedVector4() => ToVector4();

    public readonly Vector4 ToAssociatedVector4() => PixelMath.Associate(ToVector4());

    public readonly bool Equals(Rgb48 other) => MemoryMarshal.AsBytes(new ReadOnlySpan<Rgb48>(in this)).SequenceEqual(MemoryMarshal.AsBytes(new ReadOnlySpan<Rgb48>(in other)));

    public override readonly bool Equals(object? obj) => obj is Rgb48 other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(R, G, B);

    public static bool operator ==(Rgb48 left, Rgb48 right) => left.Equals(right);

    public static bool operator !=(Rgb48 left, Rgb48 right) => !left.Equals(right);
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Numerics;
using System.Runtime.InteropServices;

namespace SytaRio.Services.Imaging.PixelFormats;

/// <summary>One 8-bit luminance channel (same memory layout as ImageSharp's L8).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct L8 : IPixel<L8>
{
    public byte PackedValue;

    public L8(byte luminance)
    {
        PackedValue = luminance;
    }

    public static PixelTypeInfo GetPixelTypeInfo() => new(8);

    public readonly Rgba32 ToRgba32() => new(PackedValue, PackedValue, PackedValue, 255);

    public readonly Vector4 ToScaledVector4() => new Vector4(PackedValue / 255f, PackedValue / 255f, PackedValue / 255f, 1f);

    public readonly Vector4 ToUnassociatedScaledVector4() => ToScaledVector4();

    public readonly Vector4 ToAssociatedScaledVector4() => PixelMath.Associate(ToScaledVector4());

    public readonly Vector4 ToVector4() => ToScaledVector4();

    public readonly Vector4 ToUnassociatedVector4() => ToVector4();

    public readonly Vector4 ToAssociatedVector4() => PixelMath.Associate(ToVector4());

    public readonly bool Equals(L8 other) => MemoryMarshal.AsBytes(new ReadOnlySpan<L8>(in this)).SequenceEqual(MemoryMarshal.AsBytes(new ReadOnlySpan<L8>(in other)));

    public override readonly bool Equals(object? obj) => obj is L8 other && Equals(other);

    public override readonly int GetHashCode() => PackedValue.GetHashCode();

    public static bool operator ==(L8 left, L8 right) => left.Equals(right);

    public static bool operator !=(L8 left, L8 right) => !left.Equals(right);
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Globalization;

namespace SytaRio.Services.Imaging;

/// <summary>An EXIF value stored as SHORT or LONG, whichever fits.</summary>
public readonly struct Number : IEquatable<Number>, IComparable<Number>
{
    private readonly uint value;

    public Number(uint value) => this.value = value;

    /// <summary>
    /// Negatives wrap here (−1 becomes 4294967295, and ToString prints that), while ImageSharp's
    /// Number keeps the sign.
    /// </summary>
    public static implicit operator Number(int value) => new((uint)value);

    public static implicit operator Number(uint value) => new(value);

    public static implicit operator Number(ushort value) => new(value);

    public static explicit operator int(Number number) => (int)number.value;

    public static explicit operator uint(Number number) => number.value;

    /// <summary>
    /// Larger values are truncated here (70000 gives 4464), while ImageSharp's Number clamps to
    /// 65535.
    /// </summary>
    public static explicit operator ushort(Number number) => (ushort)number.value;

    public int CompareTo(Number other) => value.CompareTo(other.value);

    public bool Equals(Number other) => value == other.value;

    public override bool Equals(object? obj) => obj is Number other && Equals(other);

    public override int GetHashCode() => value.GetHashCode();

    public override string ToString() => value.ToString(CultureInfo.InvariantCulture);

    public static bool operator ==(Number left, Number right) => left.Equals(right);

    public static bool operator !=(Number left, Number right) => !left.Equals(right);

    internal SixLabors.ImageSharp.Number ToSharp() => value;

    internal static Number From(SixLabors.ImageSharp.Number number) => (uint)number;
}

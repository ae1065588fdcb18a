// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Globalization;

namespace SytaRio.Services.Imaging;

/// <summary>A fraction of two uint values, as EXIF stores it (ImageSharp's Rational does the arithmetic).</summary>
public readonly struct Rational : IEquatable<Rational>
{
    public Rational(uint numerator, uint denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    public uint Numerator { get; }

    public uint Denominator { get; }

    /// <summary>The closest fraction to <paramref name="value"/>.</summary>
    public static Rational FromDouble(double value) => From(SixLabors.ImageSharp.Rational.FromDouble(value));

    public double ToDouble() => ToSharp().ToDouble();

    public bool Equals(Rational other) => ToSharp().Equals(other.ToSharp());

    public override bool Equals(object? obj) => obj is Rational other && Equals(other);

    public override int GetHashCode() => ToSharp().GetHashCode();

    public override string ToString() => ToSharp().ToString(CultureInfo.InvariantCulture);

    public static bool operator ==(Rational left, Rational right) => left.Equals(right);

    public static bool operator !=(Rational left, Rational right) => !left.Equals(right);

    internal SixLabors.ImageSharp.Rational ToSharp() => new(Numerator, Denominator, false);

    internal static Rational From(SixLabors.ImageSharp.Rational value) => new(value.Numerator, value.Denominator);
}

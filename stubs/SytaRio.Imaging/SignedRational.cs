// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Globalization;

namespace SytaRio.Services.Imaging;

/// <summary>A fraction of two int values, as EXIF stores it (ImageSharp's SignedRational does the arithmetic).</summary>
public readonly struct SignedRational : IEquatable<SignedRational>
{
    public SignedRational(int numerator, int denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    public int Numerator { get; }

    public int Denominator { get; }

    /// <summary>The closest fraction to <paramref name="value"/>.</summary>
    public static SignedRational FromDouble(double value) => From(SixLabors.ImageSharp.SignedRational.FromDouble(value));

    public double ToDouble() => ToSharp().ToDouble();

    public bool Equals(SignedRational other) => ToSharp().Equals(other.ToSharp());

    public override bool Equals(object? obj) => obj is SignedRational other && Equals(other);

    public override int GetHashCode() => ToSharp().GetHashCode();

    public override string ToString() => ToSharp().ToString(CultureInfo.InvariantCulture);

    public static bool operator ==(SignedRational left, SignedRational right) => left.Equals(right);

    public static bool operator !=(SignedRational left, SignedRational right) => !left.Equals(right);

    internal SixLabors.ImageSharp.SignedRational ToSharp() => new(Numerator, Denominator, false);

    internal static SignedRational From(SixLabors.ImageSharp.SignedRational value) => new(value.Numerator, value.Denominator);
}

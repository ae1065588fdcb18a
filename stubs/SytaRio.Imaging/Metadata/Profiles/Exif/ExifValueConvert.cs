// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using IS = SixLabors.ImageSharp;

namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>Converts EXIF values between this library's types and ImageSharp's.</summary>
internal static class ExifValueConvert
{
    public static object? FromSharp(object? value) => value switch
    {
        IS.Rational r => Rational.From(r),
        IS.Rational[] a => Array.ConvertAll(a, Rational.From),
        IS.SignedRational r => SignedRational.From(r),
        IS.SignedRational[] a => Array.ConvertAll(a, SignedRational.From),
        IS.Number n => Number.From(n),
        IS.Number[] a => Array.ConvertAll(a, Number.From),
        IS.Metadata.Profiles.Exif.EncodedString s => new EncodedString(s),
        _ => value
    };

    public static object? ToSharp(object? value) => value switch
    {
        Rational r => r.ToSharp(),
        Rational[] a => Array.ConvertAll(a, x => x.ToSharp()),
        SignedRational r => r.ToSharp(),
        SignedRational[] a => Array.ConvertAll(a, x => x.ToSharp()),
        Number n => n.ToSharp(),
        Number[] a => Array.ConvertAll(a, x => x.ToSharp()),
        EncodedString s => s.ToSharp(),
        _ => value
    };
}

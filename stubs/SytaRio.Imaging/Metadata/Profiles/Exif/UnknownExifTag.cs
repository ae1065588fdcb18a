// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>A tag read from a file that has no named constant; its text is its id.</summary>
internal sealed class UnknownExifTag : ExifTag
{
    internal UnknownExifTag(ushort value)
        : base(value, value.ToString(System.Globalization.CultureInfo.InvariantCulture))
    {
    }
}

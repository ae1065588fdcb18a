// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>An EXIF tag whose value is of type <typeparamref name="TValueType"/>.</summary>
public sealed class ExifTag<TValueType> : ExifTag
{
    internal ExifTag(ushort value, string name)
        : base(value, name)
    {
    }
}

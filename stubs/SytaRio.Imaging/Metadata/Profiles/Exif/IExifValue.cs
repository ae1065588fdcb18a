// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>One value of an EXIF profile.</summary>
public interface IExifValue
{
    ExifTag Tag { get; }

    bool IsArray { get; }

    object? GetValue();

    bool TrySetValue(object? value);
}

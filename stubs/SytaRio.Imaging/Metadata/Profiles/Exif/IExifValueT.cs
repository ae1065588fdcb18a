// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>One value of an EXIF profile, typed.</summary>
public interface IExifValue<TValueType> : IExifValue
{
    TValueType Value { get; set; }
}

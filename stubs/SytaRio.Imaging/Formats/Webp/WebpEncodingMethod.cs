// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Webp;

/// <summary>Speed against size of the WebP encoder: 0 fastest, 6 smallest.</summary>
public enum WebpEncodingMethod
{
    Level0 = 0,
    Level6 = 6,
    BestQuality = Level6
}

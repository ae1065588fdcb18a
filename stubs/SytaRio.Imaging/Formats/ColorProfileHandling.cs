// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats;

/// <summary>What the decoder does with an embedded colour profile.</summary>
public enum ColorProfileHandling
{
    /// <summary>Keep the profile in the metadata and leave the pixels as decoded.</summary>
    Preserve
}

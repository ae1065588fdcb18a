// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging;

/// <summary>A colour for processing operations (padding, fills).</summary>
public readonly struct Color
{
    private Color(SixLabors.ImageSharp.Color sharp) => Sharp = sharp;

    internal SixLabors.ImageSharp.Color Sharp { get; }

    public static Color Black { get; } = new(SixLabors.ImageSharp.Color.Black);
}

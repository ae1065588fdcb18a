// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging;

/// <summary>A width and height in pixels.</summary>
public readonly record struct Size(int Width, int Height)
{
    internal SixLabors.ImageSharp.Size ToSharp() => new(Width, Height);

    internal static Size From(SixLabors.ImageSharp.Size size) => new(size.Width, size.Height);
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging;

/// <summary>A pixel position.</summary>
public readonly record struct Point(int X, int Y)
{
    internal SixLabors.ImageSharp.Point ToSharp() => new(X, Y);
}

// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging;

/// <summary>A pixel rectangle: position and size.</summary>
public readonly record struct Rectangle(int X, int Y, int Width, int Height)
{
    public int Left => X;

    public int Top => Y;

    public int Right => X + Width;

    public int Bottom => Y + Height;

    internal SixLabors.ImageSharp.Rectangle ToSharp() => new(X, Y, Width, Height);
}

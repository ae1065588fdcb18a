namespace SytaRio.Services.Metadata.Gif;

/// <summary>The logical screen: its size and its bits per pixel.</summary>
public readonly record struct GifScreen(int Width, int Height, int BitsPerPixel);

namespace SytaRio.Services.Metadata.Gif;

/// <summary>One image's position on the logical screen and its LZW minimum code size — everything of an
/// image descriptor the format check needs.</summary>
public readonly record struct GifImage(int Left, int Top, int Width, int Height, byte LzwMinimumCodeSize);

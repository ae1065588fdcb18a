// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Formats.Tiff;

/// <summary>The TIFF BitsPerSample tag (258): bits of each channel, 0 where not recorded.</summary>
public readonly record struct TiffBitsPerSample(ushort Channel0);

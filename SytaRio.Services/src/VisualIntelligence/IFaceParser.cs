using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// A <b>face-parsing</b> segmenter — one that labels face pixels (skin, hair, eye, brow, lip…) —
/// as distinct from the restorer, which rebuilds a face.
/// </summary>
public interface IFaceParser
{
   /// <summary>
   /// Runs the parser on a face crop and returns its mask at <paramref name="size"/>, or
   /// <c>null</c> when no mask could be produced.
   /// </summary>
   float[]? ParseFaceMask(
      RasterImage<Rgb24> faceCrop,
      int size,
      bool includeEyes,
      CancellationToken ct = default);
}

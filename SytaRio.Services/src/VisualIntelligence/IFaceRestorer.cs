using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Face restoration — the *generative* counterpart to <see cref="IEnhancementUpscaler"/>.
/// <para>
/// Separate interface because the operation is genuinely different: an upscaler adds resolution
/// and <i>preserves</i> identity; a restorer alters detail and <i>risks</i> it.
/// </para>
/// </summary>
public interface IFaceRestorer
{
   /// <summary>Whether this particular model's session is available (file staged and verified).</summary>
   bool IsAvailable(FaceRestoreModel model);

   /// <summary>
   /// Restores one face crop. The input is a *cropped face*, never a whole frame.
   /// </summary>
   /// <param name="faceCrop">The face, with its surroundings already included by the caller.</param>
   /// <param name="model">GFPGAN or CodeFormer.</param>
   /// <param name="fidelity">
   /// CodeFormer's `w`: 0 = as restored as possible, 1 = as close to the input as possible.
   /// Ignored by GFPGAN, which has no such knob.
   /// </param>
   Task<RasterImage<Rgb24>> RestoreAsync(
      RasterImage<Rgb24> faceCrop,
      FaceRestoreModel model,
      double fidelity,
      CancellationToken ct = default);
}

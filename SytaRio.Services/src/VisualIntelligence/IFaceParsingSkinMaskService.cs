using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Creates skin masks for the faces detected in an analysis image.
/// </summary>
public interface IFaceParsingSkinMaskService
{
   /// <summary>
   /// Faces are passed in, so detection must already have run on this same image.
   /// </summary>
   Task<FaceSkinMaskResult> CreateSkinMaskAsync(
      PreparedVisualAnalysisImage image,
      IReadOnlyList<VisualDetectedFace> faces,
      CancellationToken ct = default);
}

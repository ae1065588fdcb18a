using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Editorial composition estimate for an analysis image.
/// </summary>
public interface ICompositionAnalysisService
{
   /// <summary>
   /// primarySubject may be null when no subject is known, and faces may be an empty list.
   /// </summary>
   CompositionAnalysisResult Analyze(
      PreparedVisualAnalysisImage image,
      VisualDetectedSubject? primarySubject,
      IReadOnlyList<VisualDetectedFace> faces,
      VisualSaliencySummary saliency);
}

using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Suggests crops for an analysis image from its primary subject, saliency and composition observations.
/// </summary>
public interface ICropSuggestionService
{
   /// <summary>
   /// primarySubject may be null; composition observations come in ready-made, so composition
   /// analysis runs first.
   /// </summary>
   CropSuggestionResult Suggest(
      PreparedVisualAnalysisImage image,
      VisualDetectedSubject? primarySubject,
      VisualSaliencySummary saliency,
      IReadOnlyList<VisualObservation> compositionObservations);
}

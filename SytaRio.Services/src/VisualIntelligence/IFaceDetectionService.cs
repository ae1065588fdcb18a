/*
 * Asynchronously detects faces in a prepared analysis image, with cancellation.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public interface IFaceDetectionService
{
   Task<FaceDetectionResult> DetectAsync(
      PreparedVisualAnalysisImage image,
      CancellationToken ct = default);
}

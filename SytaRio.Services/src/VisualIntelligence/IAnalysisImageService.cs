/*
 * Returns a prepared analysis image for a file path, creating it if needed.
 */
namespace SytaRio.Services.VisualIntelligence;

public interface IAnalysisImageService
{
   Task<PreparedVisualAnalysisImage> GetOrCreateAsync(string filePath, CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Runs the local image analysis (subjects, faces, focus, composition, crops) and stores its report.</summary>
public interface IVisualAnalysisService
{
    /// <summary>The version stamped on every stored analysis; an older stamp means the analysis is stale.</summary>
    string CurrentAnalysisVersion { get; }

    Task<VisualAnalysisReport> AnalyzeImageAsync(string filePath, IProgress<VisualAnalysisProgress>? progress = null, CancellationToken ct = default);

    Task<StoredVisualAnalysisRecord?> GetStoredAnalysisAsync(string filePath, CancellationToken ct = default);
}

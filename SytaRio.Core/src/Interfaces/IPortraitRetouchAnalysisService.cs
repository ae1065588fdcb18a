/*
 * Analyzes one image for portrait retouching with optional options and progress, and exposes the
 * current analysis version as a string. It also reads back a stored analysis for a file, which may
 * be null, and saves a retouched copy based on a report, returning a string.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IPortraitRetouchAnalysisService
{
    string CurrentAnalysisVersion { get; }

    Task<PortraitRetouchAnalysisResult> AnalyzeImageAsync(
        string filePath,
        PortraitRetouchAnalysisOptions? options = null,
        IProgress<PortraitRetouchAnalysisProgress>? progress = null,
        CancellationToken ct = default);

    Task<StoredPortraitRetouchAnalysisRecord?> GetStoredAnalysisAsync(
        string filePath,
        CancellationToken ct = default);

    Task<string> SaveRetouchedCopyAsync(
        string filePath,
        PortraitRetouchAnalysisReport report,
        CancellationToken ct = default);
}

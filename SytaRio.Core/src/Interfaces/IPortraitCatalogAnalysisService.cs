/*
 * Analyzes portraits across a catalog folder into one summary; the options and the progress
 * reporter are optional.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IPortraitCatalogAnalysisService
{
    Task<PortraitCatalogAnalysisSummary> AnalyzeAsync(
        string catalogFolderPath,
        PortraitCatalogAnalysisOptions? options = null,
        IProgress<PortraitCatalogAnalysisProgress>? progress = null,
        CancellationToken ct = default);
}

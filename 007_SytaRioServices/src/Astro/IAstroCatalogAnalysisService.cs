namespace SytaRio.Services.Astro;

public interface IAstroCatalogAnalysisService
{
    Task<AstroAnalysisResult> AnalyzeAsync(
        string catalogFolderPath,
        IProgress<AstroAnalysisProgress>? progress = null,
        bool force = false,
        string? sessionKey = null,
        CancellationToken ct = default);

    Task<int> RescoreAsync(string catalogFolderPath, CancellationToken ct = default);
}

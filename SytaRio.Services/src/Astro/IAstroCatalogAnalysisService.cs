namespace SytaRio.Services.Astro;

/// <summary>Measures and scores the astro frames of a catalog, session by session.</summary>
public interface IAstroCatalogAnalysisService
{
    Task<AstroAnalysisResult> AnalyzeAsync(string catalogFolderPath, IProgress<AstroAnalysisProgress>? progress = null, bool force = false, string? sessionKey = null, CancellationToken ct = default);

    /// <summary>Scores the stored measurements again without re-measuring; returns how many frames were rescored.</summary>
    Task<int> RescoreAsync(string catalogFolderPath, CancellationToken ct = default);
}

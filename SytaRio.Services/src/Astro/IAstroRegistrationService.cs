namespace SytaRio.Services.Astro;

/// <summary>Aligns the light frames of a catalog's sessions to a reference frame.</summary>
public interface IAstroRegistrationService
{
    Task<AstroRegistrationResult> RegisterAsync(string catalogFolderPath, IProgress<AstroRegistrationProgress>? progress = null, bool force = false, string? sessionKey = null, CancellationToken ct = default);
}

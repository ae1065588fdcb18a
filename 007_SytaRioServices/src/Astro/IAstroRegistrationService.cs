using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

public interface IAstroRegistrationService
{
    Task<AstroRegistrationResult> RegisterAsync(string catalogFolderPath,
        IProgress<AstroRegistrationProgress>? progress = null, bool force = false,
        string? sessionKey = null, CancellationToken ct = default);
}

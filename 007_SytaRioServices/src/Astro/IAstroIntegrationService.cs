using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

public interface IAstroIntegrationService
{
    Task<AstroIntegrationRecord> IntegrateAsync(
        string catalogFolderPath,
        string sessionKey,
        AstroIntegrationOptions? options = null,
        IProgress<AstroIntegrationProgress>? progress = null,
        CancellationToken ct = default);
}

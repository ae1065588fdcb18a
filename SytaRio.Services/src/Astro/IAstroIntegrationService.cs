using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

/// <summary>Stacks a session's registered light frames into one integrated image.</summary>
public interface IAstroIntegrationService
{
    Task<AstroIntegrationRecord> IntegrateAsync(string catalogFolderPath, string sessionKey, AstroIntegrationOptions? options = null, IProgress<AstroIntegrationProgress>? progress = null, CancellationToken ct = default);
}

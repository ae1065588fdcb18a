/*
 * Interface for loading and saving AstroSettings asynchronously, with cancellation.
 */
namespace SytaRio.Services.Astro;

public interface IAstroSettingsStore
{
    Task<AstroSettings> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(AstroSettings settings, CancellationToken ct = default);
}

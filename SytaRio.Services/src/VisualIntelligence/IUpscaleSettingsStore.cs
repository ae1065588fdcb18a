/*
 * Loads and saves upscale settings asynchronously; both calls take an optional cancellation token.
 */
namespace SytaRio.Services.VisualIntelligence;

public interface IUpscaleSettingsStore
{
    Task<UpscaleSettings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(UpscaleSettings settings, CancellationToken ct = default);
}

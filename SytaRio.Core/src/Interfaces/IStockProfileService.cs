using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Resolves platform rule profiles from the bundled, versioned Stock Rule
/// Catalogue (SytaRio.Core/StockRuleProfiles); has no compiled-in rule
/// fallback. Exactly ONE instance per process: the Settings page MUST resolve
/// the SAME instance as IAiReleasePipelineService.
/// </summary>
public interface IStockProfileService
{
    /// <summary>
    /// Load failures from the catalogue surface here, since there is no built-in rule fallback.
    /// </summary>
    Task<IReadOnlyList<StockProfile>> GetProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// Resolves one provider's profile from the same loaded catalogue.
    /// </summary>
    Task<StockProfile> GetProfileAsync(StockProviderType provider, CancellationToken ct = default);
}

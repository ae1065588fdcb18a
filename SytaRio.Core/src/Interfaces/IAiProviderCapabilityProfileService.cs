using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Resolves validated provider capability profiles. Resolution order is pinned:
/// built-in pack by provider+model, built-in pack by provider, bundled defaults.
/// </summary>
public interface IAiProviderCapabilityProfileService
{
    /// <summary>Every profile from every registered pack, in registration order.</summary>
    Task<IReadOnlyList<AiProviderCapabilityProfile>> GetProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// Resolves the profile for a provider/model, falling back to the bundled defaults
    /// (<see cref="AiProviderCapabilityProfiles.BundledDefaultProviderId"/>) when no pack
    /// claims the combination. Always returns a profile.
    /// </summary>
    Task<AiProviderCapabilityProfile> ResolveAsync(string providerId, string modelName, CancellationToken ct = default);
}

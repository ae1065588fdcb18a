/*
 * Loads provider capability profiles from a JSON file under the AI content directory, caches them,
 * and picks the best profile for a provider and model name. GetProfilesAsync reuses the cache
 * while the file's last write time is unchanged, and otherwise rereads and normalizes the file.
 * ResolveAsync filters the profiles by provider id and ranks them by how closely each model
 * matcher fits the model name. The lock guards only the two cache fields and the file is read
 * outside it, so concurrent callers can each reload, and the last one to finish stores its list.
 */
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class AiProviderCapabilityProfileService : IAiProviderCapabilityProfileService
{
    private const string ProfilesDirectoryName = "ProviderProfiles";
    private const string ProfilesFileName = "profiles.json";

    /// <summary>
    /// Resolved once in the constructor, so a later change to the content directory is not picked
    /// up.
    /// </summary>
    private readonly string _profilesPath;
    private readonly Lock _sync = new();
    private DateTime _lastWriteUtc;
    private IReadOnlyList<AiProviderCapabilityProfile>? _cachedProfiles;

    public AiProviderCapabilityProfileService()
    {
        _profilesPath = ResolveProfilesPath();
    }

    public async Task<IReadOnlyList<AiProviderCapabilityProfile>> GetProfilesAsync(CancellationToken ct = default)
    {
        // A missing file gives DateTime.MinValue. If the file disappears after a load, the stamps
        // differ and the method returns an empty list without clearing the old cache.
        var lastWriteUtc = File.Exists(_profilesPath) ? File.GetLastWriteTimeUtc(_profilesPath) : DateTime.MinValue;
        lock (_sync)
        {
            if (_cachedProfiles is not null && _lastWriteUtc == lastWriteUtc)
                return _cachedProfiles;
        }

        if (!File.Exists(_profilesPath))
            return [];

        await using var stream = File.OpenRead(_profilesPath);
        // Web defaults match JSON property names case-insensitively and expect camelCase.
        var document = await JsonSerializer.DeserializeAsync<ProfilesDocument>(
            stream,
            new JsonSerializerOptions(JsonSerializerDefaults.Web),
            ct).ConfigureAwait(false);

        // Profiles with a blank ProviderId are dropped. DisplayName falls back to the trimmed
        // provider id, and Summary falls back to an empty string.
        var profiles = (document?.Profiles ?? [])
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProviderId))
            .Select(profile => new AiProviderCapabilityProfile
            {
                ProviderId = profile.ProviderId.Trim(),
                ModelMatcher = NormalizeOptional(profile.ModelMatcher),
                DisplayName = NormalizeOptional(profile.DisplayName) ?? profile.ProviderId.Trim(),
                Summary = NormalizeOptional(profile.Summary) ?? string.Empty,
                Strengths = NormalizeList(profile.Strengths),
                Weaknesses = NormalizeList(profile.Weaknesses),
                Warnings = NormalizeList(profile.Warnings),
                PromptTuningNotes = NormalizeList(profile.PromptTuningNotes)
            })
            .ToArray();

        lock (_sync)
        {
            _cachedProfiles = profiles;
            _lastWriteUtc = lastWriteUtc;
            return _cachedProfiles;
        }
    }

    public async Task<AiProviderCapabilityProfile?> ResolveAsync(string providerId, string? modelName, CancellationToken ct = default)
    {
        var normalizedProvider = NormalizeOptional(providerId)?.ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedProvider))
            return null;

        var normalizedModel = NormalizeOptional(modelName)?.ToLowerInvariant();
        var profiles = await GetProfilesAsync(ct).ConfigureAwait(false);
        // Example for model "model-x-large": a profile with matcher "model-x-large" scores 3, one
        // with "model-x" scores 2, and one with no matcher scores 1, so the exact match wins. Ties
        // favour profiles that have a matcher, then file order because LINQ ordering is stable.
        // Profiles scoring 0 are skipped, so the result is null when nothing fits.
        return profiles
            .Where(profile => profile.ProviderId.Equals(normalizedProvider, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(profile => GetMatchScore(profile, normalizedModel))
            .ThenByDescending(profile => !string.IsNullOrWhiteSpace(profile.ModelMatcher))
            .FirstOrDefault(profile => GetMatchScore(profile, normalizedModel) > 0);
    }

    /// <summary>
    /// A profile without a matcher applies to every model of its provider. A profile with a matcher
    /// never applies when no model name is given.
    /// </summary>
    private static int GetMatchScore(AiProviderCapabilityProfile profile, string? normalizedModel)
    {
        if (string.IsNullOrWhiteSpace(profile.ModelMatcher))
            return 1;
        if (string.IsNullOrWhiteSpace(normalizedModel))
            return 0;

        var matcher = profile.ModelMatcher.Trim().ToLowerInvariant();
        if (normalizedModel.Equals(matcher, StringComparison.OrdinalIgnoreCase))
            return 3;
        if (normalizedModel.Contains(matcher, StringComparison.OrdinalIgnoreCase))
            return 2;
        return 0;
    }

    private static string ResolveProfilesPath()
    {
        var root = AiContentDirectory.Resolve("AiContext");
        return Path.Combine(root, ProfilesDirectoryName, ProfilesFileName);
    }

    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Removes blank entries, trims the rest and drops case-insensitive duplicates, keeping the
    /// first spelling; null gives an empty array.
    /// </summary>
    private static IReadOnlyList<string> NormalizeList(IReadOnlyList<string>? values)
        => values?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
           ?? Array.Empty<string>();

    /// <summary>
    /// Shape of the JSON file as deserialized, before normalization into
    /// AiProviderCapabilityProfile.
    /// </summary>
    private sealed class ProfilesDocument
    {
        public int Version { get; set; }
        public List<ProfileDocument> Profiles { get; set; } = [];
    }

    private sealed class ProfileDocument
    {
        public string ProviderId { get; set; } = string.Empty;
        public string? ModelMatcher { get; set; }
        public string? DisplayName { get; set; }
        public string? Summary { get; set; }
        public List<string>? Strengths { get; set; }
        public List<string>? Weaknesses { get; set; }
        public List<string>? Warnings { get; set; }
        public List<string>? PromptTuningNotes { get; set; }
    }
}

/*
 * Persists EdgeArtifactTrimSettings as JSON under one fixed library setting key. Loading goes
 * through FromJson, so a null, blank or unparseable stored value comes back as the defaults.
 */
using SytaRio.Core.Interfaces;

namespace SytaRio.Services.VisualIntelligence;

public sealed class EdgeArtifactTrimSettingsStore : IEdgeArtifactTrimSettingsStore
{
    internal const string SettingKey = "edge.artifact.trim.settings.v1";
    private readonly ILibraryService _library;

    public EdgeArtifactTrimSettingsStore(ILibraryService library)
    {
        _library = library;
    }

    public async Task<EdgeArtifactTrimSettings> LoadAsync(CancellationToken ct = default)
    {
        var json = await _library.GetSettingAsync(SettingKey, ct).ConfigureAwait(false);
        return EdgeArtifactTrimSettings.FromJson(json);
    }

    public Task SaveAsync(EdgeArtifactTrimSettings settings, CancellationToken ct = default)
    {
        // ToJson clamps again, and clamping twice gives the same values.
        return _library.SetSettingAsync(SettingKey, settings.Normalized().ToJson(), ct);
    }
}

using SytaRio.Core.Interfaces;

namespace SytaRio.Services.Astro;

/// <summary>
/// Analysis settings are persisted in the existing key/value
/// <c>app_settings</c> table under one key, as a single versioned JSON document, so adding or
/// removing a setting later does not require a schema change.
/// </summary>
public sealed class AstroSettingsStore : IAstroSettingsStore
{
    /// <summary>
    /// The single <c>app_settings</c> key. The version suffix lets a future incompatible settings
    /// shape coexist with v1 rather than overwriting it.
    /// </summary>
    internal const string SettingKey = "astro.settings.v1";

    private readonly ILibraryService _library;

    public AstroSettingsStore(ILibraryService library)
    {
        _library = library;
    }

    /// <summary>
    /// Returns the stored settings, or <see cref="AstroSettings.Default"/> when none are saved
    /// yet or the saved value is unreadable.
    /// </summary>
    public async Task<AstroSettings> LoadAsync(CancellationToken ct = default)
    {
        // A missing or blank value and an unparsable one all end up as AstroSettings.Default
        // inside FromJson.
        var raw = await _library.GetSettingAsync(SettingKey, ct).ConfigureAwait(false);
        return AstroSettings.FromJson(raw);
    }

    public Task SaveAsync(AstroSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // ToJson normalizes again, which is harmless because the clamps are idempotent. The stored
        // JSON matches what a later load returns.
        return _library.SetSettingAsync(SettingKey, settings.Normalized().ToJson(), ct);
    }
}

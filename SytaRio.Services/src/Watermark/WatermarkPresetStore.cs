/*
 * Stores named watermark presets as one JSON array under a single library setting. Saves and
 * deletes take a one-slot semaphore around their read-modify-write of the whole list, while
 * listing reads without it. Presets are matched by exact, case-sensitive name. A missing, blank or
 * malformed setting reads as an empty list.
 */
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services.Watermark;

/// <summary>The user's named watermark presets, kept as one JSON list in the library's settings.</summary>
public sealed class WatermarkPresetStore : IWatermarkPresetStore
{
    /// <summary>Changing this key leaves previously saved presets unread.</summary>
    internal const string SettingKey = "watermark.presets.v1";
    /// <summary>
    /// Setting storage is delegated to the library service; this class keeps no cached copy of the
    /// list.
    /// </summary>
    private readonly ILibraryService _library;
    // Save and delete read, change and write the whole list, so they run one at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WatermarkPresetStore(ILibraryService library) => _library = library;

    public async Task<IReadOnlyList<WatermarkPreset>> ListAsync(CancellationToken ct = default) =>
        await ReadAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// A preset whose name matches one already stored replaces it in place, keeping its position;
    /// otherwise it is appended.
    /// </summary>
    public async Task SaveAsync(WatermarkPreset preset, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            List<WatermarkPreset> presets = await ReadAsync(ct).ConfigureAwait(false);
            int index = presets.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.Ordinal));
            if (index >= 0) presets[index] = preset;
            else presets.Add(preset);
            await WriteAsync(presets, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The setting is rewritten only when at least one preset with that name was removed.
    /// </summary>
    public async Task DeleteAsync(string name, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            List<WatermarkPreset> presets = await ReadAsync(ct).ConfigureAwait(false);
            if (presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.Ordinal)) > 0)
                await WriteAsync(presets, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Entries that are null or lack Settings are dropped. Unparseable JSON reads as empty, so a
    /// later save replaces the unreadable value with the new list.
    /// </summary>
    private async Task<List<WatermarkPreset>> ReadAsync(CancellationToken ct)
    {
        string? json = await _library.GetSettingAsync(SettingKey, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<WatermarkPreset>>(json)?.Where(p => p?.Settings is not null).ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The whole list is serialized and written back in one setting value.
    /// </summary>
    private Task WriteAsync(List<WatermarkPreset> presets, CancellationToken ct) =>
        _library.SetSettingAsync(SettingKey, JsonSerializer.Serialize(presets), ct);
}

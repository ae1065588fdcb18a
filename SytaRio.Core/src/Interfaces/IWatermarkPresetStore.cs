using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Named watermark settings the user saved.</summary>
public interface IWatermarkPresetStore
{
    Task<IReadOnlyList<WatermarkPreset>> ListAsync(CancellationToken ct = default);

    /// <summary>Adds the preset, or overwrites the one of the same name.</summary>
    Task SaveAsync(WatermarkPreset preset, CancellationToken ct = default);

    Task DeleteAsync(string name, CancellationToken ct = default);
}

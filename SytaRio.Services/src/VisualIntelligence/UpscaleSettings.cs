using System.Text.Json;
using System.Text.Json.Serialization;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// User-facing controls for high-fidelity super-resolution. The editor keeps the default surface
/// small while still exposing the safety switches needed for automated testing and mixed content.
/// </summary>
/// <remarks>
/// These controls make the product stance explicit: selective detail priority is the default,
/// while blur recovery is opt-in advanced behaviour. Luma-only is preserved as a legacy mode.
/// </remarks>
public sealed record UpscaleSettings
{
    public static UpscaleSettings Default { get; } = new();

    public UpscaleUserMode Mode { get; init; } = UpscaleUserMode.AutoNatural;
    public bool PreserveNaturalBlur { get; init; } = true;
    public bool AutomaticModelSelection { get; init; } = true;
    public bool ProtectText { get; init; } = true;
    public FaceRestoreMode FaceRestore { get; init; } = FaceRestoreMode.Auto;

    /// <summary>
    /// Boolean shortcut that only promotes Auto to Always; any explicit FaceRestore choice wins, as
    /// EffectiveFaceRestore shows.
    /// </summary>
    public bool RestoreFaces { get; init; }

    public FaceRestoreMode EffectiveFaceRestore =>
        RestoreFaces && FaceRestore == FaceRestoreMode.Auto ? FaceRestoreMode.Always : FaceRestore;

    public FaceRestoreModel FaceModel { get; init; } = FaceRestoreModel.CodeFormer;
    public double FaceRestoreStrength { get; init; } = 0.8;
    public double FaceFidelity { get; init; } = 0.85;
    public bool ProtectBackground { get; init; } = true;
    public bool SaveDiagnostics { get; init; }
    public int JpegQuality { get; init; } = 95;
    public double TextureStrength { get; init; } = 0.4;
    public bool KeepMetadata { get; init; } = true;
    public bool KeepIccProfile { get; init; } = true;
    public OnnxAccelerationPreference Accelerator { get; init; } = OnnxAccelerationPreference.Auto;
    public int PreferredGpuIndex { get; init; }

    /// <summary>
    /// Maps the product-level action to the internal pipeline mode. The MVP Auto action always
    /// enters the risk-classified pipeline; FaceRestore remains independent.
    /// </summary>
    public UpscaleMode PipelineMode =>
        Mode switch
        {
            UpscaleUserMode.Balanced => UpscaleMode.Balanced,
            UpscaleUserMode.MaximumDetail => UpscaleMode.MaximumDetail,
            _ => UpscaleMode.Auto,
        };

    /// <summary>
    /// PipelineMode sends this mode to Auto through its default arm, so this flag is the only thing
    /// that tells it apart.
    /// </summary>
    public bool LegacyNeuralOnly => Mode == UpscaleUserMode.LegacyNeuralOnly;

    /// <summary>
    /// Clamps numeric fields into range: JpegQuality 0 becomes 1 and 120 becomes 100, a strength of
    /// 1.3 becomes 1.0, a GPU index of -2 becomes 0. Enum values pass through unchecked.
    /// </summary>
    public UpscaleSettings Normalized() => this with
    {
        JpegQuality = Math.Clamp(JpegQuality, 1, 100),
        TextureStrength = Math.Clamp(TextureStrength, 0.0, 1.0),
        FaceRestoreStrength = Math.Clamp(FaceRestoreStrength, 0.0, 1.0),
        FaceFidelity = Math.Clamp(FaceFidelity, 0.0, 1.0),
        PreferredGpuIndex = Math.Max(0, PreferredGpuIndex),
    };

    public string ToJson() => JsonSerializer.Serialize(Normalized(), JsonOptions);

    public static UpscaleSettings FromJson(string? json)
    {
        // A missing or blank stored setting reads as the defaults.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Default;
        }

        try
        {
            // A JSON null literal deserializes to null and falls back to Default; properties
            // absent from the JSON keep their initializer values.
            return (JsonSerializer.Deserialize<UpscaleSettings>(json, JsonOptions) ?? Default).Normalized();
        }
        catch (JsonException)
        {
            // Malformed JSON or an unknown enum name yields defaults instead of failing the load.
            return Default;
        }
    }

    /// <summary>
    /// Enums are stored by name, so reordering enum members keeps saved JSON readable, but renaming
    /// one makes old JSON load as defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
    };
}

public sealed class UpscaleSettingsStore : IUpscaleSettingsStore
{
    /// <summary>
    /// Changing this key leaves previously saved settings unread.
    /// </summary>
    internal const string SettingKey = "upscale.settings.v1";
    private readonly ILibraryService _library;

    public UpscaleSettingsStore(ILibraryService library) => _library = library;

    public async Task<UpscaleSettings> LoadAsync(CancellationToken ct = default) =>
        UpscaleSettings.FromJson(await _library.GetSettingAsync(SettingKey, ct).ConfigureAwait(false));

    public Task SaveAsync(UpscaleSettings settings, CancellationToken ct = default) =>
        _library.SetSettingAsync(SettingKey, settings.Normalized().ToJson(), ct);
}

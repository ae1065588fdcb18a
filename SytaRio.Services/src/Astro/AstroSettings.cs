using System.Text.Json;
using System.Text.Json.Serialization;
using SytaRio.Astro.Measure;

namespace SytaRio.Services.Astro;

/// <summary>
/// User-tunable analysis parameters. None of these feed any training label or reject decision
/// made by the user: bounds mirror <see cref="StarDetectionOptions"/>,
/// <see cref="BackgroundOptions"/>, and <see cref="FrameQualityOptions"/> so a bad saved value in
/// <c>app_settings</c> can never crash analysis or selection (lessons 114/123).
/// </summary>
/// <remarks>
/// <see cref="SessionGapHours"/> changes which session a frame is grouped into and therefore
/// which cull tier it gets; it is deliberately <b>not</b> a rejection threshold. The thresholds
/// that actually reject frames (focus ratios, trailing, star counts) are fixed in
/// <see cref="FrameQualityOptions.Default"/>.
/// </remarks>
public sealed record AstroSettings
{
    /// <summary>
    /// Every default below already lies inside the ranges Normalized enforces, so FromJson can
    /// return Default without normalizing it.
    /// </summary>
    public static AstroSettings Default { get; } = new();

    /// <summary>
    /// Shared by ToJson and FromJson so that writing and reading use the same format, with enums
    /// stored as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
    };

    /// <summary>
    /// Normalized clamps this to 0.25–72 hours. A different gap regroups frames into sessions,
    /// which changes their cull tiers but not any rejection.
    /// </summary>
    public double SessionGapHours { get; init; } = 4.0;
    public double StarThresholdSigma { get; init; } = 5.0;
    public int StarMaxArea { get; init; } = 2000;
    public int BackgroundCellSize { get; init; } = 64;
    public double SoftFocusRatio { get; init; } = 1.25;
    /// <summary>
    /// After Normalized this is never below SoftFocusRatio, because it is first raised to the
    /// unclamped soft value. For example, soft 1.4 and reject 1.3 give reject 1.4.
    /// </summary>
    public double RejectFocusRatio { get; init; } = 1.5;
    public double TrailingEccentricity { get; init; } = 0.55;
    public double TrailingCoherence { get; init; } = 0.5;
    public double HighBackgroundRatio { get; init; } = 1.5;
    public double LowStarCountRatio { get; init; } = 0.5;
    public bool DetectDefects { get; init; } = true;
    public double CosmicRaySharpness { get; init; } = 1.6;

    /// <summary>
    /// True only if some setting is wired but not yet implemented. A UI/orchestrator must refuse
    /// to run a pass when this is true, rather than silently ignore the setting.
    /// </summary>
    [JsonIgnore] public bool MayDiscardUnknownTransients => false;

    /// <summary>
    /// Clamps every value into the range its detector actually accepts. Defined here rather than
    /// in the constructor-time <c>with</c> expressions so a JSON round-trip through
    /// <see cref="FromJson"/> cannot construct an out-of-range record (the same guarantee the
    /// detectors defend against on their own side).
    /// </summary>
    public AstroSettings Normalized() => this with
    {
        SessionGapHours = Math.Clamp(SessionGapHours, 0.25, 72.0),
        StarThresholdSigma = Math.Clamp(StarThresholdSigma, 2.0, 50.0),
        StarMaxArea = Math.Clamp(StarMaxArea, 16, 1_000_000),
        BackgroundCellSize = Math.Clamp(BackgroundCellSize, 16, 512),
        SoftFocusRatio = Math.Clamp(SoftFocusRatio, 1.01, 5.0),
        RejectFocusRatio = Math.Clamp(Math.Max(RejectFocusRatio, SoftFocusRatio), 1.02, 10.0),
        TrailingEccentricity = Math.Clamp(TrailingEccentricity, 0.05, 0.99),
        TrailingCoherence = Math.Clamp(TrailingCoherence, 0.05, 1.0),
        HighBackgroundRatio = Math.Clamp(HighBackgroundRatio, 1.01, 20.0),
        LowStarCountRatio = Math.Clamp(LowStarCountRatio, 0.01, 0.99),
        CosmicRaySharpness = Math.Clamp(CosmicRaySharpness, 1.2, 10.0),
    };

    /// <summary>A fresh, independent options instance on every call.</summary>
    public StarDetectionOptions ToStarOptions() => StarDetectionOptions.Default with
    {
        ThresholdSigma = StarThresholdSigma,
        MaxArea = StarMaxArea,
    };

    /// <summary>A fresh, independent options instance on every call.</summary>
    public BackgroundOptions ToBackgroundOptions() => BackgroundOptions.Default with
    {
        CellSize = BackgroundCellSize,
    };

    /// <summary>
    /// A fresh, independent options instance on every call. Only the manual-review thresholds are
    /// exposed here: hard rejects stay at the fixed <see cref="FrameQualityOptions.Default"/>
    /// values so the tools can never get more aggressive than the specification allows.
    /// </summary>
    public FrameQualityOptions ToQualityOptions() => FrameQualityOptions.Default with
    {
        SoftFocusRatio = SoftFocusRatio,
        RejectFocusRatio = RejectFocusRatio,
        TrailingEccentricity = TrailingEccentricity,
        TrailingCoherence = TrailingCoherence,
        HighBackgroundRatio = HighBackgroundRatio,
        LowStarCountRatio = LowStarCountRatio,
    };

    /// <summary>A fresh, independent options instance on every call.</summary>
    public DefectOptions ToDefectOptions() => DefectOptions.Default with
    {
        CosmicRaySharpness = CosmicRaySharpness,
    };

    /// <summary>
    /// Normalizes before writing, so a stored payload is always in range even if the caller skipped
    /// Normalized.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(Normalized(), JsonOptions);

    /// <summary>
    /// Parses stored settings, falling back to <see cref="Default"/> on a bad payload so a
    /// corrupt row cannot crash astro analysis. The result is normalized, so the detectors can
    /// never be handed a value they would reject.
    /// </summary>
    public static AstroSettings FromJson(string? json)
    {
        // Null, empty and whitespace-only input all count as nothing saved.
        if (string.IsNullOrWhiteSpace(json)) return Default;
        try
        {
            // Properties absent from the payload keep their initializer defaults, so a partial
            // document still loads.
            var parsed = JsonSerializer.Deserialize<AstroSettings>(json, JsonOptions);
            // A payload of the JSON literal null deserializes to null and falls back to Default.
            return (parsed ?? Default).Normalized();
        }
        catch (JsonException)
        {
            // Only JsonException is caught. One malformed value discards every stored setting, not
            // just that one.
            return Default;
        }
    }
}

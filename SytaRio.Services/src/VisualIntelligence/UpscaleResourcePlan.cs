namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Immutable record describing the resource plan for an upscale operation.
/// </summary>
public sealed record UpscaleResourcePlan(
    int SourceWidth,
    int SourceHeight,
    int Scale,
    long OutputWidth,
    long OutputHeight,
    long EstimatedBytes,
    long AvailableBytes,
    bool UseDisk);

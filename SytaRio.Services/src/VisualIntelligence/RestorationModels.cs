/*
 * Plain mutable data holders for one upscale run: per-stage durations in milliseconds, and a
 * diagnostics record that gathers paths, the analysis result, the strategy decision, tiling and
 * blending settings, output size, seam error figures, optional measurement summaries and timings.
 * String and object properties default to empty values rather than null, except the two optional
 * summaries.
 */
using SytaRio.Services.Imaging;

namespace SytaRio.Services.VisualIntelligence;

public sealed class UpscaleStageTimings
{
    public double DecodeMs { get; set; }

    public double AnalysisMs { get; set; }

    public double ProvisioningMs { get; set; }

    public double ModelLoadingMs { get; set; }

    public double InferenceMs { get; set; }

    public double BlendingMs { get; set; }

    public double EncodingMs { get; set; }

    /// <summary>
    /// TotalMs is a separate settable value; nothing here derives it from the stage fields.
    /// </summary>
    public double TotalMs { get; set; }
}

public sealed class UpscaleDiagnostics
{
    /// <summary>
    /// Stays at DateTime.MinValue unless a caller sets it; the record fills in no timestamp itself.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }

    public string SourcePath { get; set; } = string.Empty;

    public string OutputPath { get; set; } = string.Empty;

    public ImageContentAnalysisResult Analysis { get; set; } = new();

    public UpscaleStrategyDecision Decision { get; set; } = new();

    public string ModelId { get; set; } = string.Empty;

    public int TileSize { get; set; }

    public int Overlap { get; set; }

    public string ExecutionProvider { get; set; } = string.Empty;

    public string CanvasMode { get; set; } = string.Empty;

    public string BlendMode { get; set; } = string.Empty;

    public bool UsedClassicalReference { get; set; }

    public double EffectiveNeuralStrength { get; set; }

    public int Scale { get; set; }

    public long OutputWidth { get; set; }

    public long OutputHeight { get; set; }

    public int TileCount { get; set; }

    public float MaxSeamError { get; set; }

    public float MeanSeamError { get; set; }

    /// <summary>Clean-background numeric floor/stain guard over whole-image fine texture (measurement only for now).</summary>
    public ArtifactGuardSummary? ArtifactGuard { get; set; }

    /// <summary>Measurement-only special-region analysis (faces, corner bands, fine detail); does not modify the image.</summary>
    public SpecialRegionSummary? SpecialRegions { get; set; }

    public UpscaleStageTimings Timings { get; set; } = new();

    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; set; } = [];

    public string Summary { get; set; } = string.Empty;
}

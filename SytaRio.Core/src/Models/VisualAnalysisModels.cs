/*
 * Data types for an image analysis run: a stage enum that progress updates carry with an optional
 * message and percent, a stored record that keeps a versioned JSON payload with its creation time,
 * and the full report of source and analysis sizes, execution provider, subjects, faces, saliency,
 * focus, crop and edge-artifact results.
 */
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

/// <summary>
/// Members before the aliases are numbered from zero in declaration order, so inserting one shifts
/// every later value and the aliases with it, and any stage stored as a number would then read as a
/// different stage.
/// </summary>
public enum VisualAnalysisStage
{
    Queued,
    WarmingModels,
    ReadingImage,
    Preparing,
    DetectingSubjects,
    DetectingFaces,
    AnalyzingSaliency,
    AnalyzingComposition,
    AnalyzingFocus,
    SuggestingCrop,
    DetectingEdgeArtifacts,
    Saving,
    StabilizingResult,
    Completed,
    Cancelled,
    Failed,
    // The analysis service's short names for the same steps, in the same order.
    Prepare = Preparing,
    Subject = DetectingSubjects,
    Faces = DetectingFaces,
    Saliency = AnalyzingSaliency,
    Composition = AnalyzingComposition,
    Focus = AnalyzingFocus,
    Crop = SuggestingCrop,
    Persist = DetectingEdgeArtifacts,
    Flags = Saving,
    Complete = Completed
}

public sealed class VisualAnalysisProgress
{
    public VisualAnalysisStage Stage { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Nullable, so a stage can be reported without a percentage.
    /// </summary>
    public int? Percent { get; init; }
}

public sealed class StoredVisualAnalysisRecord
{
    public string AnalysisVersion { get; init; } = string.Empty;

    public DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Report kept as serialized text beside its version and creation time.
    /// </summary>
    public string AnalysisJson { get; init; } = string.Empty;
}

public sealed class VisualAnalysisReport
{
    public string AnalysisVersion { get; init; } = string.Empty;

    public DateTime CreatedUtc { get; init; }

    public string FilePath { get; init; } = string.Empty;

    public int SourceWidth { get; init; }

    public int SourceHeight { get; init; }

    public int AnalysisWidth { get; init; }

    public int AnalysisHeight { get; init; }

    public string ExecutionProvider { get; init; } = string.Empty;

    public bool UsedGpu { get; init; }

    public bool HasFaces { get; init; }

    public VisualDetectedSubject? PrimarySubject { get; init; }

    public VisualSaliencySummary? Saliency { get; init; }

    public VisualFocusSummary? FocusSummary { get; init; }

    public VisualCropSuggestion? CropSuggestion { get; init; }

    public EdgeArtifactAnalysis? EdgeArtifacts { get; init; }

    public IReadOnlyList<VisualDetectedSubject> Subjects { get; init; } = Array.Empty<VisualDetectedSubject>();

    public IReadOnlyList<VisualDetectedFace> Faces { get; init; } = Array.Empty<VisualDetectedFace>();

    public IReadOnlyList<VisualObservation> CompositionObservations { get; init; } = Array.Empty<VisualObservation>();

    public IReadOnlyList<VisualObservation> FocusObservations { get; init; } = Array.Empty<VisualObservation>();

    public IReadOnlyList<string> TechnicalDetails { get; init; } = Array.Empty<string>();
}

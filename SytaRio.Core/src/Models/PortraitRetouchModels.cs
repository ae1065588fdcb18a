/*
 * Data passed through portrait retouch analysis. For one image it holds the options and progress
 * reports, the stored database row, the result with its preview and overlay file paths, and the
 * full report with detected faces and candidate regions. For a run over a catalog folder it holds
 * the options, the running progress and the final summary. By default, lists are empty collections
 * and paths are empty strings rather than null, so consumers can enumerate and test them without
 * null checks.
 */
using System.Collections.Generic;
using SytaRio.Core.Models;

namespace SytaRio.Core.Models;

public sealed class PortraitRetouchAnalysisProgress
{
    public PortraitRetouchStage Stage { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Nullable, so a progress report can carry a stage and message without a percentage.
    /// </summary>
    public int? Percent { get; init; }
}

public sealed class PortraitRetouchAnalysisOptions
{
    public bool ForceReanalysis { get; init; }
    /// <summary>
    /// Preview creation is on unless the caller turns it off, while reanalysis of existing results
    /// is off by default.
    /// </summary>
    public bool CreateRetouchPreview { get; init; } = true;
}

/// <summary>
/// Keeps the report's headline fields (suggestion flag, candidate count, confidence, version,
/// creation time) as separate values beside the full serialized analysis in AnalysisJson.
/// </summary>
public sealed class StoredPortraitRetouchAnalysisRecord
{
    public bool RetouchSuggested { get; init; }
    public int RetouchCandidateCount { get; init; }
    public float RetouchConfidence { get; init; }
    public string AnalysisVersion { get; init; } = string.Empty;
    public string AnalysisJson { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
}

public sealed class PortraitRetouchAnalysisResult
{
    /// <summary>
    /// Marked required, so every object initializer must set Report or the code fails to compile.
    /// </summary>
    public required PortraitRetouchAnalysisReport Report { get; init; }
    /// <summary>
    /// An empty string here means the matching image was not produced.
    /// </summary>
    public string OriginalPreviewPath { get; init; } = string.Empty;
    public string RetouchedPreviewPath { get; init; } = string.Empty;
    public string TexturePreservingPreviewPath { get; init; } = string.Empty;
    public string AnomalyOverlayPath { get; init; } = string.Empty;
    public string SkinMaskOverlayPath { get; init; } = string.Empty;
    public string FinalRetouchMaskOverlayPath { get; init; } = string.Empty;
}

public sealed class PortraitRetouchAnalysisReport
{
    public string AnalysisVersion { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
    public string FilePath { get; init; } = string.Empty;
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
    /// <summary>
    /// The analysis size is kept apart from the source size because analysis can run on an image of
    /// different dimensions.
    /// </summary>
    public int AnalysisWidth { get; init; }
    public int AnalysisHeight { get; init; }
    public bool HasPortraitFace { get; init; }
    public bool RetouchSuggested { get; init; }
    public int RetouchCandidateCount { get; init; }
    public float RetouchConfidence { get; init; }
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<VisualDetectedFace> Faces { get; init; } = [];
    public IReadOnlyList<PortraitRetouchCandidate> Candidates { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
}

public sealed class PortraitRetouchCandidate
{
    public string CandidateType { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to NormalizedRect.Empty rather than null, so a candidate always has a box value.
    /// </summary>
    public NormalizedRect BoundingBox { get; init; } = NormalizedRect.Empty;
    public float Confidence { get; init; }
    public int SizePixels { get; init; }
    public float Severity { get; init; }
    public IReadOnlyList<string> AnomalySignals { get; init; } = [];
}

public sealed class PortraitCatalogAnalysisOptions
{
    public bool IncludeSubfolders { get; init; }
    public bool ForceReanalysis { get; init; }
}

public sealed class PortraitCatalogAnalysisProgress
{
    public string CurrentFilePath { get; init; } = string.Empty;
    public int TotalCount { get; init; }
    public int AnalyzedCount { get; init; }
    public int PortraitCount { get; init; }
    public int RetouchSuggestedCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    public TimeSpan Elapsed { get; init; }
    /// <summary>
    /// Null when no estimate of remaining time is given.
    /// </summary>
    public TimeSpan? EstimatedRemaining { get; init; }
}

public sealed class PortraitCatalogAnalysisSummary
{
    public string CatalogFolderPath { get; init; } = string.Empty;
    public bool IncludeSubfolders { get; init; }
    /// <summary>
    /// Unlike the progress type, the summary adds TaggedCount and a Cancelled flag alongside the
    /// running counters.
    /// </summary>
    public int TotalCandidateCount { get; init; }
    public int AnalyzedCount { get; init; }
    public int PortraitCount { get; init; }
    public int RetouchSuggestedCount { get; init; }
    public int TaggedCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    public bool Cancelled { get; init; }
    public TimeSpan Elapsed { get; init; }
}

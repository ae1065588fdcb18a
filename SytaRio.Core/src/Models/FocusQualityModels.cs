/*
 * Plain init-only data types for a focus-quality pass over a catalog folder. An options object
 * carries the file-handling mode, the reanalysis, resume and subfolder switches, and nested
 * sharpness settings. A resume state records how far a run got, progress snapshots report running
 * counts with elapsed time, and a summary holds the final totals. None of the types has logic, so
 * each object is fixed once built and any change means creating a new instance.
 */
namespace SytaRio.Core.Models;

public sealed class FocusAnalysisSettings
{
    /// <summary>
    /// These defaults apply whenever an initializer leaves a property out: 110 sharpness, eye
    /// priority and conservative mode on, and 0.18 borderline tolerance; nothing here checks the
    /// ranges.
    /// </summary>
    public float MinimumSharpnessThreshold { get; init; } = 110f;
    public bool EyePriorityEnabled { get; init; } = true;
    public bool ConservativeModeEnabled { get; init; } = true;
    public float BorderlineTolerance { get; init; } = 0.18f;
}

public enum FocusCatalogFileHandlingMode
{
    AnalysisOnly,
    MetadataOnly,
    Folder,
    Portfolio,
    Both,
    TagOnly
}

public sealed class FocusCatalogAnalysisOptions
{
    /// <summary>
    /// AnalysisOnly is also the enum's first member, so it equals
    /// default(FocusCatalogFileHandlingMode) even without this initializer.
    /// </summary>
    public FocusCatalogFileHandlingMode FileHandlingMode { get; init; }
        = FocusCatalogFileHandlingMode.AnalysisOnly;
    public bool ForceReanalysis { get; init; }
    public bool ResumeIncompleteRun { get; init; }
    public bool IncludeSubfolders { get; init; }
    /// <summary>
    /// Each options instance gets its own new settings object unless the initializer supplies one.
    /// </summary>
    public FocusAnalysisSettings Settings { get; init; } = new();
}

public sealed class FocusCatalogAnalysisResumeState
{
    public string CatalogFolderPath { get; init; } = string.Empty;
    public bool IncludeSubfolders { get; init; }
    public int TotalCandidateCount { get; init; }
    public int AnalyzedCount { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime LastUpdatedUtc { get; init; }
}

public sealed class FocusCatalogAnalysisProgress
{
    public int TotalCount { get; init; }
    public int AnalyzedCount { get; init; }
    public int FocusedCount { get; init; }
    public int BorderlineCount { get; init; }
    public int OutOfFocusCount { get; init; }
    public int UnableToDetermineCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    public string CurrentFilePath { get; init; } = string.Empty;
    public TimeSpan Elapsed { get; init; }
    /// <summary>
    /// Null means no remaining-time estimate was given, while Elapsed, being non-nullable, falls
    /// back to zero.
    /// </summary>
    public TimeSpan? EstimatedRemaining { get; init; }
}

public sealed class FocusCatalogAnalysisSummary
{
    public string CatalogFolderPath { get; init; } = string.Empty;
    public FocusCatalogFileHandlingMode FileHandlingMode { get; init; }
    public bool IncludeSubfolders { get; init; }
    public string OutputFolderPath { get; init; } = string.Empty;
    public int TotalCandidateCount { get; init; }
    public int AnalyzedCount { get; init; }
    public int ReusedAnalysisCount { get; init; }
    public int FocusedCount { get; init; }
    public int BorderlineCount { get; init; }
    public int OutOfFocusCount { get; init; }
    public int UnableToDetermineCount { get; init; }
    public int TaggedCount { get; init; }
    public int RoutedCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    public bool Cancelled { get; init; }
    public TimeSpan Elapsed { get; init; }
}

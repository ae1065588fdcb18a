namespace SytaRio.Services.Astro;

/// <summary>
/// Throttled progress snapshot reported while indexing astro frames.
/// </summary>
public sealed record AstroAnalysisProgress
{
    /// <summary>Frames fully analyzed in this pass so far.</summary>
    public int Analyzed { get; init; }

    /// <summary>Total frames queued for this pass.</summary>
    public int Total { get; init; }

    /// <summary>Frames skipped because already analyzed.</summary>
    public int Skipped { get; init; }

    /// <summary>File name of the frame currently being processed (may be empty).</summary>
    public string CurrentFileName { get; init; }

    /// <summary>Session key of the frame currently being processed (may be empty).</summary>
    public string CurrentSession { get; init; }
}

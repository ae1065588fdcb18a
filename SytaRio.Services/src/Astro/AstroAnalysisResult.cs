namespace SytaRio.Services.Astro;

/// <summary>
/// Summary produced when an analysis pass completes (or is cancelled).
/// </summary>
public sealed record AstroAnalysisResult
{
    /// <summary>Frames whose metrics were computed in this pass.</summary>
    public int FramesAnalyzed { get; init; }

    /// <summary>Frames skipped because already analyzed.</summary>
    public int FramesSkipped { get; init; }

    /// <summary>Frames that could not be read (file missing / not an image).</summary>
    public int FramesUnreadable { get; init; }

    /// <summary>Distinct sessions for which scores were recomputed.</summary>
    public int SessionsScored { get; init; }

    /// <summary>True when the pass was cancelled before reaching the end.</summary>
    public bool Cancelled { get; init; }
}

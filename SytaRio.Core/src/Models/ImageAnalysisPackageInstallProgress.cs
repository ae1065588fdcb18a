namespace SytaRio.Core.Models;

/// <summary>
/// Represents one progress update for preparing the local image-analysis package stack.
/// </summary>
public sealed record ImageAnalysisPackageInstallProgress
{
    /// <summary>
    /// Gets the broad installation stage that is currently active.
    /// </summary>
    public ImageAnalysisPackageInstallStage Stage { get; init; }

    /// <summary>
    /// Gets how many install units have completed so far.
    /// </summary>
    public int CompletedUnits { get; init; }

    /// <summary>
    /// Gets the total install unit count when it is known.
    /// </summary>
    public int TotalUnits { get; init; }
}

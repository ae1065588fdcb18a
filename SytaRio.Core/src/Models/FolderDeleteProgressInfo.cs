namespace SytaRio.Core.Models;

/// <summary>
/// Progress snapshot for a recursive folder deletion operation.
/// </summary>
public sealed class FolderDeleteProgressInfo
{
    public FolderDeleteProgressPhase Phase { get; init; }

    public string FolderName { get; init; } = string.Empty;

    /// <summary>
    /// Both counts default to zero, so guard against dividing by TotalEntries when it is zero.
    /// </summary>
    public int CompletedEntries { get; init; }

    public int TotalEntries { get; init; }
}

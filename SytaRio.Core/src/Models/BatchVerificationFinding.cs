namespace SytaRio.Core.Models;

/// <summary>
/// One disagreement found while verifying a batch.
/// </summary>
public sealed record BatchVerificationFinding
{
    public required BatchFindingKind Kind { get; init; }

    public Guid? ItemId { get; init; }

    /// <summary>
    /// When this is set, the summary shows only the file name, not the full path.
    /// </summary>
    public string? SourcePath { get; init; }

    public required string Detail { get; init; }
}

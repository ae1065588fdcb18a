namespace SytaRio.Core.Models;

/// <summary>
/// In-memory snapshot of the Search index rebuild state.
/// </summary>
public sealed class SearchRebuildStateRecord
{
    public bool RebuildAllActive { get; init; }
    /// <summary>
    /// Nothing here ties StartedUtc to RebuildAllActive being true.
    /// </summary>
    public DateTime? StartedUtc { get; init; }
}

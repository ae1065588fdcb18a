namespace SytaRio.Core.Models;

public sealed record SidecarState
{
    public required SidecarInventory Inventory { get; init; }

    // Catalog presence
    public required bool IsIndexed { get; init; }
    /// <summary>
    /// Three-valued: null is neither true nor false, so compare against each value explicitly
    /// instead of treating null as a mismatch.
    /// </summary>
    public required bool? CatalogMatchesFile { get; init; }

    // Draft presence
    public required bool CatalogHasDraft { get; init; }

    // Draft ↔ CurrentMetadataHash lineage. One of three orthogonal axes
    // that decide which editable surfaces are populated at selection time.
    // True when the draft was stamped against metadata other than the
    // file's live one (CurrentMetadataHash mismatch). NULL when the loaded
    // draft didn't carry a stamp (pre-v10 format or mid-write).
    public required bool? DraftIsStale { get; init; }
}

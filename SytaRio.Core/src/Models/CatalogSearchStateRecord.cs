/*
 * Tracks, per catalog, the search index version and state and the time it was last built.
 */
namespace SytaRio.Core.Models;

public sealed class CatalogSearchStateRecord
{
    public required Guid CatalogId { get; init; }

    public int SearchIndexVersion { get; set; }

    public CatalogSearchIndexState SearchIndexState { get; set; }

    public DateTime? LastBuiltUtc { get; set; }
}

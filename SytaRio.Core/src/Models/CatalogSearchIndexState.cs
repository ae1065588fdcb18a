namespace SytaRio.Core.Models;

/// <summary>
/// Ordered: the idle indexer treats every state up to <see cref="Dirty"/> as needing a rebuild,
/// and a rebuild-all pass as finished once no catalog is at or below <see cref="Building"/>.
/// </summary>
public enum CatalogSearchIndexState
{
    Stale,
    Failed,
    NotBuilt,
    Building,
    Ready,
    Missing = NotBuilt,
    Outdated = Stale,
    StaleRequested = Stale,
    IndexedStale = Stale,
    Dirty = NotBuilt,
}

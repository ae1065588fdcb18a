namespace SytaRio.Core.Models;

public enum CatalogSearchIndexState
{
    Building,
    Missing,
    Outdated,
    Ready,
    NotBuilt,
    Failed,
    Stale,
    StaleRequested,
    IndexedStale,
    Dirty,
}

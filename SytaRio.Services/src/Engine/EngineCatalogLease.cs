namespace SytaRio.Services.Engine;

/// <summary>
/// One stored catalog lease row. A view lease has IsWork false. Several rows of one work lease
/// share its LeaseId, one per catalog. WorkProcess names the engine when it works on behalf of
/// the owning session; BlocksViews keeps new views out while the work runs.
/// </summary>
internal sealed record EngineCatalogLease(
    Guid LeaseId,
    Guid SessionId,
    EngineProcessIdentity Process,
    string CatalogKey,
    string CanonicalFolderPath,
    bool IsWork,
    EngineProcessIdentity? WorkProcess,
    bool BlocksViews,
    bool IncludesDescendants);

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// The library database: registered catalogs, their search-index state, excluded folders, the idle
/// indexer's folder and device maps, and application settings.
/// </summary>
public interface ILibraryService
{
    Task InitializeAsync(CancellationToken ct = default);

    Task<LibraryCatalog> RegisterCatalogAsync(string folderPath, CancellationToken ct = default);

    Task<IReadOnlyList<LibraryCatalog>> GetCatalogsAsync(CancellationToken ct = default);

    Task RemoveCatalogAsync(string folderPath, CancellationToken ct = default);

    /// <summary>Forgets every catalog at or below the folder.</summary>
    Task RemoveCatalogTreeAsync(string folderPath, CancellationToken ct = default);

    /// <summary>Points every catalog at or below the source folder at the same place below the destination.</summary>
    Task RenameCatalogTreeAsync(string sourceFolderPath, string destinationFolderPath, CancellationToken ct = default);

    Task<IReadOnlyList<string>> GetUnavailableVolumeCatalogIdsAsync(CancellationToken ct = default);

    Task<IReadOnlyList<string>> RebindMountedCatalogsAsync(IReadOnlyList<MediaVolume> mounted, ISearchIndexService search, CancellationToken ct);

    Task<string?> GetSettingAsync(string key, CancellationToken ct = default);

    Task SetSettingAsync(string key, string value, CancellationToken ct = default);

    Task<IReadOnlyList<SearchIncompleteCatalogRecord>> GetCatalogsMissingFromSearchAsync(Guid? catalogId = null, CancellationToken ct = default);

    Task<LibraryCatalog?> GetNextCatalogPendingSearchRebuildAsync(CancellationToken ct = default);

    Task<CatalogSearchStateRecord> GetCatalogSearchStateAsync(Guid catalogId, CancellationToken ct = default);

    /// <summary>Returns the catalog's search state, creating a not-built row when it has none.</summary>
    Task<CatalogSearchStateRecord> EnsureCatalogSearchStateAsync(Guid catalogId, CancellationToken ct = default);

    /// <summary>A null time or version keeps the stored one.</summary>
    Task SetCatalogSearchStateAsync(Guid catalogId, CatalogSearchIndexState state, DateTime? lastBuiltUtc = null, int? searchIndexVersion = null, CancellationToken ct = default);

    Task<SearchRebuildStateRecord> GetSearchRebuildStateAsync(CancellationToken ct = default);

    Task SetSearchRebuildStateAsync(bool rebuildAllActive, DateTime? startedUtc, CancellationToken ct = default);

    Task<IReadOnlyList<ExcludedFolderRecord>> GetExcludedFoldersAsync(CancellationToken ct = default);

    Task AddExcludedFolderAsync(string folderPath, CancellationToken ct = default);

    Task RemoveExcludedFolderAsync(string folderPath, CancellationToken ct = default);

    Task<DiscoveryStateRecord> GetDiscoveryStateAsync(CancellationToken ct = default);

    Task SetDiscoveryStateAsync(DiscoveryStateRecord state, CancellationToken ct = default);

    Task<IReadOnlyList<IdleIndexerDeviceMap>> GetIdleIndexerDeviceMapsAsync(CancellationToken ct = default);

    Task UpsertIdleIndexerDeviceMapsAsync(IReadOnlyList<IdleIndexerDeviceMap> devices, CancellationToken ct = default);

    Task<IReadOnlyList<IdleIndexerFolderMapEntry>> GetIdleIndexerFolderMapCandidatesAsync(DateTime utcNow, IReadOnlyCollection<string>? alsoAtPaths = null, CancellationToken ct = default);

    Task<IReadOnlyList<IdleIndexerFolderMapEntry>> GetIdleIndexerFolderMapsByDeviceAsync(string deviceKey, CancellationToken ct = default);

    Task UpsertIdleIndexerFolderMapsAsync(IReadOnlyList<IdleIndexerFolderMapEntry> entries, CancellationToken ct = default);

    Task DeleteIdleIndexerFolderMapsAsync(IReadOnlyList<string> folderPaths, CancellationToken ct = default);
}

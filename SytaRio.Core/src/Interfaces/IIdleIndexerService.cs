using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Background indexer that scans registered folders while the machine is idle, keeps search indexes
/// current and honours excluded folders.
/// </summary>
public interface IIdleIndexerService
{
    /// <summary>
    /// The event carries no data; handlers read GetSnapshotAsync for the new state.
    /// </summary>
    event EventHandler? StateChanged;

    void Start();

    /// <summary>
    /// Returns at once without awaiting; StopAsync is the form that can be awaited.
    /// </summary>
    void RequestGracefulStop();

    Task StopAsync(CancellationToken ct = default);

    Task NormalizeSearchStatesOnStartupAsync(CancellationToken ct = default);

    Task NotifyMediaCatalogMountedAsync(string folderPath, CancellationToken ct = default);

    Task<IdleIndexerSnapshot> GetSnapshotAsync(CancellationToken ct = default);

    Task SetEnabledAsync(bool isEnabled, CancellationToken ct = default);

    Task SetResourceEnabledAsync(string folderPath, bool isEnabled, CancellationToken ct = default);

    Task RunOnceAsync(CancellationToken ct = default);

    Task StopWorkForFolderTreeAsync(string folderPath, CancellationToken ct = default);

    Task<IReadOnlyList<ExcludedFolderRecord>> GetExcludedFoldersAsync(CancellationToken ct = default);

    Task<ExcludedFolderImpact> GetExcludeFolderImpactAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// removeIndexedCatalog decides whether the folder's existing catalog is dropped;
    /// GetExcludeFolderImpactAsync reports the effect beforehand.
    /// </summary>
    Task AddExcludedFolderAsync(string folderPath, bool removeIndexedCatalog, CancellationToken ct = default);

    Task RemoveExcludedFolderAsync(string folderPath, CancellationToken ct = default);

    Task StartRebuildAllSearchIndexesAsync(CancellationToken ct = default);

    Task QueueFolderForReindexAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// Unlike QueueFolderForReindexAsync, this runs immediately and can report progress.
    /// </summary>
    Task ReindexFolderNowAsync(string folderPath, IProgress<ScanProgressEventArgs>? progress = null, CancellationToken ct = default);
}

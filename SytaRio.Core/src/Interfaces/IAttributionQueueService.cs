using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Owns attribution queue admission, persistence, supervised catalog item commits, and
/// deterministic event publication. Document generation remains in the engine.
/// </summary>
public interface IAttributionQueueService
{
    /// <summary>
    /// Raised by a single ordered publication sink after durable attribution job or item
    /// changes. It must not be raised while a persistence transaction is still held open.
    /// </summary>
    event EventHandler StateChanged;

    /// <summary>
    /// Raised after one catalog commit boundary and before its surface is requested.
    /// The sink must complete its asynchronous catalog-list handoff before returning;
    /// processing pauses until that handoff and the pending surface drain are complete.
    /// The event carries no layout or repeated catalog identity.
    /// </summary>
    event EventHandler<AttributionItemCommittedEventArgs> ItemCommitted;

    /// <summary>
    /// Starts the single background worker. Interrupted database states are recovered before
    /// the worker accepts work.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the worker for application shutdown without clearing persisted queue state.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Stores job scope and settings, then publishes ordered queued attempt rows.
    /// </summary>
    Task<AttributionJobRecord> EnqueueJobAsync(AttributionJobRequest request, CancellationToken ct = default);

    /// <summary>
    /// Returns per-attempt queue-surface jobs oldest first.
    /// </summary>
    Task<IReadOnlyList<AttributionJobRecord>> GetJobsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns active and terminal attempts in newest-first display order.
    /// </summary>
    Task<IReadOnlyList<AttributionQueueListItemRecord>> GetQueueItemsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the one item in a processing or atomic-commit state, or null when idle.
    /// </summary>
    Task<AttributionQueueListItemRecord?> GetActiveProcessingItemAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns terminal item rows in their canonical ascending queue order.
    /// </summary>
    Task<IReadOnlyList<AttributionItemRecord>> GetItemsAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Queues fresh retries with current job settings; active attempts are never edited.
    /// </summary>
    Task RetryJobAsync(Guid jobId, bool failedOnly = true, CancellationToken ct = default);

    /// <summary>
    /// Queues one fresh attempt for each specified item with its current job settings and
    /// requested source files. Successful, active, and cancelled attempts are ignored.
    /// </summary>
    Task RetryItemsAsync(Guid jobId, IReadOnlyList<Guid> fileIds, CancellationToken ct = default);

    /// <summary>
    /// Stores a new editable settings snapshot and queues exactly those historical file
    /// ids as fresh attempts through the same atomic job-task drain path as retry.
    /// </summary>
    Task RequeueItemsWithSettingsAsync(
        Guid jobId,
        IReadOnlyList<Guid> fileIds,
        AttributionJobSettings settings,
        CancellationToken ct = default);

    /// <summary>
    /// Applies validated same-volume file-manager move/rename results to pending and live
    /// queue path provenance, preserving attempt ancestry. The complete pair batch fails together.
    /// </summary>
    Task<int> RemapFilePathsAsync(IReadOnlyList<AttributionItemRelocation> relocations, CancellationToken ct = default);

    /// <summary>
    /// Cancels only pending or active attempts whose path strictly belongs to folderPath,
    /// excluding settled attempts and files moved outside the folder before processing reached them.
    /// </summary>
    Task<int> CancelItemsUnderFolderAsync(string folderPath, string? reason = null, CancellationToken ct = default);

    /// <summary>
    /// Sets a separate attempt-cancellation job marker and cancels only its pending items.
    /// </summary>
    Task CancelJobAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Finalizes a staged item through the engine's supervised notify/commit/notify boundary.
    /// The host must re-read the processed snapshot immediately before calling this.
    /// </summary>
    Task ApproveItemAsync(Guid itemId, AttributionMetadataDraft? editedDraft = null, CancellationToken ct = default);

    /// <summary>
    /// Settles a staged item without touching the catalog metadata columns.
    /// </summary>
    Task RejectItemAsync(Guid itemId, string? reason = null, CancellationToken ct = default);
}

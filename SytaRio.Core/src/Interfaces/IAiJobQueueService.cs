using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Owns AI job admission, lifetime, result persistence, and deterministic event publication.
/// </summary>
public interface IAiJobQueueService
{
    /// <summary>
    /// Raised by a single ordered publication sink after durable AI job or result changes.
    /// Store commit work must not hold a database transaction while raising this event.
    /// </summary>
    event EventHandler StateChanged;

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
    /// Stores a queued job and cursor baselines, then publishes its state. Provider mechanics
    /// never receive persistence ownership.
    /// </summary>
    Task<AiJobInfo> EnqueueAsync(AiJobRequest request, CancellationToken ct = default);

    /// <summary>
    /// Returns queue-surface jobs newest first.
    /// </summary>
    Task<IReadOnlyList<AiJobInfo>> GetJobsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the whole-job image table used by Job Details.
    /// </summary>
    Task<IReadOnlyList<AiJobImageInfo>> GetJobImagesAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Returns staged metadata rows in their explicit insertion order.
    /// </summary>
    Task<IReadOnlyList<AiJobResult>> GetJobResultsAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Creates a new queued attempt without gaining catalog writer ownership.
    /// </summary>
    Task RetryAsync(Guid jobId, bool failedOnly = true, CancellationToken ct = default);

    /// <summary>
    /// Queues one fresh attempt for selected job images, preserving every other image's
    /// staged review outcome. Fresh results replace a previous staged result only after
    /// generation succeeds.
    /// </summary>
    Task RetryImagesAsync(Guid jobId, IReadOnlyList<Guid> fileIds, CancellationToken ct = default);

    /// <summary>
    /// Marks queued AI work cancelled without overwriting live catalog metadata.
    /// </summary>
    Task CancelAsync(Guid jobId, CancellationToken ct = default);
}

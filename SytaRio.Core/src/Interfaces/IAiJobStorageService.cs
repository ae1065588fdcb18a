/*
 * Declares storage for AI jobs, their per-image rows and their staged results, keyed by job id and
 * file id. Its members cover setup, creating and listing jobs, claiming pending work, state
 * updates, result saving, and retry or cancel by job.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// General-design AI job tables. Pending image attribution queue tables remain untouched.
/// </summary>
public interface IAiJobStorageService
{
    Task EnsureInitializedAsync(CancellationToken ct = default);
    Task<AiJobInfo> CreateJobAsync(AiJobRequest request, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing job.
    /// </summary>
    Task<AiJobInfo?> GetJobAsync(Guid jobId, CancellationToken ct = default);
    Task<IReadOnlyList<AiJobInfo>> GetJobsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<AiJobInfo>> LoadPendingJobsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<AiJobImageInfo>> GetJobImagesAsync(Guid jobId, CancellationToken ct = default);
    Task<IReadOnlyList<AiJobResult>> GetJobResultsAsync(Guid jobId, CancellationToken ct = default);
    Task<int> RecoverInterruptedJobsAsync(CancellationToken ct = default);
    /// <summary>
    /// A null result means no job was claimed, and a worker loop must handle that case.
    /// </summary>
    Task<AiJobInfo?> TryClaimNextPendingJobAsync(CancellationToken ct = default);
    Task UpdateJobStateAsync(Guid jobId, AiJobState state, string? errorMessage = null, CancellationToken ct = default);
    /// <summary>
    /// Image state is addressed by job id and file id together, and the error message is optional.
    /// </summary>
    Task UpdateImageStateAsync(Guid jobId, Guid fileId, AiJobState state, string? errorMessage = null, CancellationToken ct = default);
    Task SaveResultAsync(AiJobResult result, CancellationToken ct = default);
    /// <summary>
    /// failedOnly defaults to true when only a job id is passed.
    /// </summary>
    Task RetryAsync(Guid jobId, bool failedOnly = true, CancellationToken ct = default);
    Task RetryImagesAsync(Guid jobId, IReadOnlyList<Guid> fileIds, CancellationToken ct = default);
    Task CancelAsync(Guid jobId, CancellationToken ct = default);
}

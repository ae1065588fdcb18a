using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Moderates durable AI image results independently from queue execution.
/// </summary>
public interface IAiModerationService
{
    Task<IReadOnlyList<AiJobResult>> GetPendingResultsAsync(CancellationToken ct = default);
    /// <summary>
    /// Edited metadata, when given, replaces the generated result; approval alone never writes to
    /// the catalog.
    /// </summary>
    Task ApproveAsync(Guid jobId, Guid fileId, FinalMetadata? editedMetadata = null, CancellationToken ct = default);
    Task RejectAsync(Guid jobId, Guid fileId, string? reason = null, CancellationToken ct = default);
    /// <summary>
    /// Queues a fresh generation for one image; the existing staged result stays until the new one
    /// succeeds.
    /// </summary>
    Task RegenerateAsync(Guid jobId, Guid fileId, CancellationToken ct = default);

    /// <summary>
    /// Explicitly applies approved metadata exactly once through the catalog writer and
    /// triggers the existing indexing refresh pipeline. Automatic apply remains disabled.
    /// </summary>
    Task ApplyAsync(Guid jobId, Guid fileId, FinalMetadata? editedMetadata = null, CancellationToken ct = default);
}

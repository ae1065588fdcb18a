using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Authenticated reversible payload blocks in media metadata.</summary>
public interface IMetadataBlockService
{
    /// <summary>Best-effort local support name from existing metadata when no operation failure has disclosed truth.</summary>
    MetadataBlockFormat ResolveFormat(string filePath);

    /// <summary>Reads the authoritative payload without changing the source.</summary>
    Task<MetadataBlockExtraction> ExtractAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Strips OR restores one authenticated payload. Safe Writes passes
    /// <paramref name="safeWrites"/>. The Stage 27 manual-stop custody acts
    /// while Core's targeted, file-scoped period owns Raw 07 origin/settle.
    /// Batch-wide stop, Stage 11 preparation, and downstream
    /// admission denial remain Core 22 future seams. Core 27's caller emits
    /// only its existing focused architecture event. Caveats: pre-finish
    /// source swaps can withhold safe-handoff, Task cancellation cannot stop
    /// the wait, and other-user sockets, kernel leases, and remote mounts
    /// remain unsupported. Settling the Stage 10 iso-form catalog/tag loop
    /// after a proven clean handoff is a Core 27b deferral.
    /// </summary>
    Task<MetadataBlockRestoreResult> RestoreAsync(string filePath, ReadOnlyMemory<byte> payload, IFileWriteCustody? custody = null, bool safeWrites = false, string? approvedSha256 = null, CancellationToken ct = default);
}

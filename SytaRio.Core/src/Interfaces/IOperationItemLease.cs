/*
 * Leases one OperationItemRecord within an operation. The holder takes file custody of a source
 * path, may set a target path, then marks the item applied, failed with a message, or skipped with
 * a reason; disposal is asynchronous.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IOperationItemLease : IAsyncDisposable
{
    OperationItemRecord Item { get; }

    Task<FileCustodyGrant> TakeCustodyAsync(string sourcePath, CancellationToken ct = default);

    IFileWriteCustody Custody { get; }

    Task SetTargetPathAsync(string targetPath, CancellationToken ct = default);
    Task AppliedAsync(CancellationToken ct = default);
    Task FailedAsync(string errorMessage, CancellationToken ct = default);
    Task SkippedAsync(string reason, CancellationToken ct = default);
}

/*
 * Scopes one operation identified by OperationId. Items are claimed as leases, either the next
 * one, by source path or by item id, and each claim may return null. Items can be refused with a
 * reason or required to match a composition for a path and SHA-256 hash. CompleteAsync returns the
 * final OperationRecord.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IOperationScope : IAsyncDisposable
{
    Guid OperationId { get; }
    OperationRecord Operation { get; }
    void RequireCompositionAgainst(Guid itemId, string sourcePath, string sha256, string? claimedAs = null);
    bool RequiresApprovedComposition(string sourcePath);
    Task RefuseItemAsync(Guid itemId, string reason, CancellationToken ct = default);
    Task<IOperationItemLease?> ClaimNextAsync(CancellationToken ct = default);
    Task<IOperationItemLease?> ClaimForPathAsync(string sourcePath, CancellationToken ct = default);
    Task<IOperationItemLease?> ClaimItemAsync(Guid itemId, CancellationToken ct = default);
    Task<OperationRecord> CompleteAsync(CancellationToken ct = default);
}

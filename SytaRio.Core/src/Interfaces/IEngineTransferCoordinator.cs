using SytaRio.Core.Engine;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Creates source-specific capabilities that are exchanged for ordinary lifetime-bound
/// sessions when both endpoints are the same engine instance.
/// </summary>
public interface IEngineTransferCoordinator
{
    /// <summary>
    /// Issues a grant tied to the given sources; folders marks whether they are directories.
    /// </summary>
    Task<EngineTransferGrant> CreateGrantAsync(
        IReadOnlyList<string> sourcePaths,
        bool folders,
        CancellationToken ct = default);

    /// <summary>
    /// Exchanges the grant for a lease; the sources must match those granted, and move selects move
    /// over copy.
    /// </summary>
    Task<IEngineTransferLease> ClaimAsync(
        Guid grantId,
        IReadOnlyList<string> sourcePaths,
        string targetFolder,
        bool move,
        CancellationToken ct = default);

    /// <summary>
    /// Reports progress or outcome for a grant, including after revocation.
    /// </summary>
    Task<EngineTransferStatus> GetStatusAsync(
        Guid grantId,
        CancellationToken ct = default);

    /// <summary>
    /// Marks the grant for termination without waiting for a long transfer to finish.
    /// The active worker observes cancellation at ordinary item/chunk boundaries.
    /// </summary>
    Task RevokeAsync(
        Guid grantId,
        CancellationToken ct = default);
}

/// <summary>
/// Holds a claimed transfer grant until completion is acknowledged. Disposal without
/// completion means the visible owner disconnected and uses the grant's cancellation policy.
/// </summary>
public interface IEngineTransferLease : IAsyncDisposable
{
    /// <summary>
    /// Gives the transfer worker catalog access bound to this lease.
    /// </summary>
    IEngineCatalogWorkAccess CreateWorkAccess();
    /// <summary>
    /// Acknowledges completion; disposing without it applies the grant's cancellation policy.
    /// </summary>
    Task CompleteAsync(
        EngineTransferCompletion completion,
        CancellationToken ct = default);
}

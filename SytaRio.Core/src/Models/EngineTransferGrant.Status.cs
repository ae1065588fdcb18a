/*
 * Immutable records for an engine transfer: a claim id, a grant's state and outcome (move flag,
 * moved source paths, transferred target paths, cancellation), the same outcome without grant or
 * state, and a window count check.
 */
namespace SytaRio.Core.Models;

public sealed record EngineTransferClaim(Guid ClaimId);

public sealed record EngineTransferStatus
{
    public required Guid GrantId { get; init; }
    public required EngineTransferState State { get; init; }
    public bool Move { get; init; }
    public IReadOnlyList<string> MovedSourcePaths { get; init; } = [];
    public IReadOnlyList<string> TransferredTargetPaths { get; init; } = [];
    public bool WasCancelled { get; init; }
}

public sealed record EngineTransferCompletion
{
    public IReadOnlyList<string> MovedSourcePaths { get; init; } = [];
    public IReadOnlyList<string> TransferredTargetPaths { get; init; } = [];
    public bool WasCancelled { get; init; }
}

public sealed record EngineWindowStatus
{
    public const int MaximumWindowCount = 2;

    public int OpenWindowCount { get; init; }
    public int PendingLaunchCount { get; init; }
    /// <summary>
    /// The limit counts pending launches like open windows, so with MaximumWindowCount 2, one open
    /// window plus one pending launch gives 2 and no new window may open.
    /// </summary>
    public bool CanOpenNewWindow => OpenWindowCount + PendingLaunchCount < MaximumWindowCount;
}

/*
 * Records the outcome of a folder transfer batch; both path lists default to empty rather than
 * null, and FirstError stays null unless set.
 */
namespace SytaRio.Core.Models;

public sealed record FolderTransferBatchResult
{
    public IReadOnlyList<string> MovedSourcePaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> TransferredTargetPaths { get; init; } = Array.Empty<string>();

    public bool WasCancelled { get; init; }

    public string? FirstError { get; init; }
}

namespace SytaRio.Core.Models;

/// <summary>Describes one source/destination pair that would collide during copy or move.</summary>
public sealed record FileTransferConflictRequest
{
    public string SourcePath { get; init; } = string.Empty;
    public string DestinationPath { get; init; } = string.Empty;
    public bool Move { get; init; }
    public bool DestinationFileExists { get; init; }
    /// <summary>
    /// Sidecar lists default to empty arrays, so a request with no sidecars holds no null lists
    /// unless a caller assigns null.
    /// </summary>
    public IReadOnlyList<string> SourceSidecarPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DestinationSidecarPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DestinationSidecarPathsBeingReplaced { get; init; } = Array.Empty<string>();
}

/// <summary>Resolution chosen by the file-operation conflict dispatcher.</summary>
public sealed record FileTransferConflictResolution
{
    /// <summary>
    /// Defaults to RenameIncoming, so a resolution built without setting Action still carries that
    /// action.
    /// </summary>
    public FileTransferConflictAction Action { get; init; } = FileTransferConflictAction.RenameIncoming;
    public bool ApplyToAll { get; init; }
}

/// <summary>Progress update emitted by the file transfer executor.</summary>
public sealed record FileTransferProgressUpdate(string Status, int Completed);

/// <summary>Request for the destination folder history policy decision.</summary>
public sealed record FileTransferHistoryRequest
{
    /// <summary>
    /// Every member is required, so the object initializer must set all five values.
    /// </summary>
    public required bool DestinationKeepsHistory { get; init; }
    public required string DestinationFolderPath { get; init; }
    public required int FileCount { get; init; }
    public required int VersionCount { get; init; }
    public required long VersionBytes { get; init; }
}

/// <summary>Result from a cancellable file operation batch.</summary>
public sealed record FileTransferBatchResult
{
    /// <summary>
    /// Record equality compares these list references, not their contents, so two results holding
    /// equal paths in separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> TransferredSourcePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TransferredTargetPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SkippedSourcePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FailedSourcePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SidecarFailedSourcePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MoveThatBecameACopy> MovesThatBecameCopies { get; init; } = Array.Empty<MoveThatBecameACopy>();
    public bool WasCancelled { get; init; }
    public string? InterruptedSourcePath { get; init; }
}

/// <summary>Records a requested move that completed as copy-and-delete for one source item.</summary>
public sealed record MoveThatBecameACopy
{
    public required string SourcePath { get; init; }
    public required string TargetPath { get; init; }
    public required string Reason { get; init; }
}

namespace SytaRio.Core.Models;

/// <summary>What releasing a file's non-current versions gave back.</summary>
public sealed record FileVersionReleaseResult
{
    /// <summary>Non-current version rows released.</summary>
    public required int Released { get; init; }

    /// <summary>Bytes the shared store shrank by.</summary>
    public required long BytesReclaimed { get; init; }
}

namespace SytaRio.Core.Models;

using System;

/// <summary>
/// One sidecar, as a master file knows about it.
/// </summary>
public sealed record SidecarFile
{
    /// <summary>
    /// Where the sidecar is.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// How it is spelled.
    /// </summary>
    public required SidecarNaming Naming { get; init; }

    public required long Size { get; init; }

    /// <summary>
    /// Meant as UTC, as the name says. DateTime does not enforce its Kind, so callers must convert
    /// before setting it.
    /// </summary>
    public required DateTime ModifiedUtc { get; init; }

    /// <summary>
    /// Whether this is the sidecar treated as authoritative.
    /// </summary>
    public required bool IsPrimary { get; init; }
}

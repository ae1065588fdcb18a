/*
 * Immutable records that hold one image's stored signatures, the matches and groups a duplicate
 * search yields, catalog snapshots with per-path issues, and progress reports; being records, they
 * compare by value.
 */
using System.Diagnostics.CodeAnalysis;

namespace SytaRio.Core.Models;

public sealed record DuplicateImageSignatures
{
    public long SourceSize { get; init; }
    public DateTime SourceModifiedUtc { get; init; }
    /// <summary>
    /// Every member from here on is nullable, so a record can carry a content hash, visual hashes,
    /// both or neither.
    /// </summary>
    public DateTime? SourceCreatedUtc { get; init; }
    public string? ContentSha256 { get; init; }
    public DateTime? ContentComputedAtUtc { get; init; }
    public string? VisualFingerprintProfile { get; init; }
    public ulong? DHash64 { get; init; }
    public ulong? PHash64 { get; init; }
    public int? SourceWidth { get; init; }
    public int? SourceHeight { get; init; }
    public DateTime? VisualComputedAtUtc { get; init; }
}

public sealed record DuplicateImageMatch
{
    public required DuplicateImageFile File { get; init; }
    public int? PHashDistance { get; init; }
    public int? DHashDistance { get; init; }
    public double? Similarity { get; init; }
    public bool IsReference { get; init; }
}

public sealed record DuplicateImageGroup
{
    public required string Id { get; init; }
    public required DuplicateImageMatchKind Kind { get; init; }
    public required IReadOnlyList<DuplicateImageMatch> Members { get; init; }
}

public sealed record DuplicateImageSearchIssue(string Path, string Reason);

public sealed record DuplicateImageCatalogSnapshot
{
    /// <summary>
    /// Both lists default to empty collections, so a snapshot built without them reads as empty,
    /// not null.
    /// </summary>
    public IReadOnlyList<DuplicateImageFile> Files { get; init; } = [];
    public IReadOnlyList<DuplicateImageSearchIssue> Issues { get; init; } = [];
    public int CatalogsRead { get; init; }
}

/// <summary>
/// GroupsFound defaults to zero, so progress can be reported before any groups exist.
/// </summary>
public sealed record DuplicateImageSearchProgress(
    DuplicateImageSearchStage Stage,
    int Completed,
    int Total,
    int GroupsFound = 0);

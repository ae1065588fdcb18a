/*
 * Immutable search request that combines mode, data source and scope with an optional folder or
 * reference file, path filters and limits.
 */
namespace SytaRio.Core.Models;

public sealed record DuplicateImageSearchRequest
{
    public DuplicateImageSearchMode Mode { get; init; }
    public DuplicateImageDataSource DataSource { get; init; }
    public DuplicateImageSearchScope Scope { get; init; }
    public string? FolderPath { get; init; }
    public string? ReferenceFilePath { get; init; }
    /// <summary>
    /// Both path lists default to empty lists, not null, unless a caller sets them otherwise.
    /// </summary>
    public IReadOnlyList<string> ExcludedResourcePaths { get; init; } = [];
    public IReadOnlyList<string> IncludedResourcePaths { get; init; } = [];
    /// <summary>
    /// Defaults are a maximum pHash distance of 6 and at most 200,000 visual comparisons.
    /// </summary>
    public int MaxPHashDistance { get; init; } = 6;
    public int MaxVisualComparisons { get; init; } = 200_000;
}

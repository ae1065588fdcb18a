/*
 * Records for the outcome of a duplicate-image search and of a later deletion. A search result
 * carries its request, the groups found, any issues and its counters. A deletion request names
 * groups plus the files chosen from them, and the deletion result splits paths into deleted,
 * rejected with a reason, and failed.
 */
namespace SytaRio.Core.Models;

using System.Collections.Generic;

public sealed record DuplicateImageSearchResult
{
    public Guid RunId { get; init; } = Guid.NewGuid();

    public required DuplicateImageSearchRequest Request { get; init; }

    public IReadOnlyList<DuplicateImageGroup> Groups { get; init; } = [];

    public IReadOnlyList<DuplicateImageSearchIssue> Issues { get; init; } = [];

    public int FilesIndexed { get; init; }

    public int FilesChecked { get; init; }

    public int CatalogsRead { get; init; }

    public int VisualComparisons { get; init; }

    public bool WasCancelled { get; init; }

    public bool ComparisonLimitReached { get; init; }

    /// <summary>
    /// Defaults to the moment the record is built, not when the search actually ended.
    /// </summary>
    public DateTime CompletedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// A result is partial when the run was cancelled, hit its comparison limit, or recorded even
    /// one issue.
    /// </summary>
    public bool IsPartial => WasCancelled || ComparisonLimitReached || Issues.Count > 0;
}

public sealed record DuplicateImageDeletionRequest
{
    public required IReadOnlyList<DuplicateImageGroup> Groups { get; init; }

    public required IReadOnlyList<DuplicateImageFile> SelectedFiles { get; init; }

    public bool Permanent { get; init; }
}

public sealed record DuplicateImageDeletionRejection(string Path, string Reason);

public sealed record DuplicateImageDeletionResult
{
    public IReadOnlyList<string> DeletedPaths { get; init; } = [];

    public IReadOnlyList<DuplicateImageDeletionRejection> RejectedFiles { get; init; } = [];

    public IReadOnlyList<string> FailedPaths { get; init; } = [];

    public string? FirstError { get; init; }
}

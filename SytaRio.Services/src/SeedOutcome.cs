namespace SytaRio.Services;

/// <summary>
/// What a seeding pass did, bucketed by how it decided. <c>Diverged</c>,
/// <c>Kept</c>, and <c>Failed</c> are the interesting ones: they are user
/// files and user intent that a write-once seeder cannot resolve on its
/// own, so the caller gets to see them rather than having them decided
/// silently.
/// </summary>
internal sealed record SeedOutcome
{
    public required IReadOnlyList<string> Added { get; init; }

    public required IReadOnlyList<string> Updated { get; init; }

    public required IReadOnlyList<string> Diverged { get; init; }

    public required IReadOnlyList<string> Kept { get; init; }

    public required IReadOnlyList<string> Failed { get; init; }

    /// <summary>
    /// Lists hold keys relative to the target root with '/' separators. Unchanged files are only
    /// counted, since they need no attention.
    /// </summary>
    public required int AlreadyCurrent { get; init; }
}

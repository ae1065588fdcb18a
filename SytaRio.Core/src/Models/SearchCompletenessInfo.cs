namespace SytaRio.Core.Models;

/// <summary>
/// Represents metadata about the completeness of a search. This allows the caller
/// (UI or automation) to know that results may be incomplete - that some catalogs
/// haven't been fully indexed yet. Not an error condition, but important
/// context for correct interpretation of results.
/// </summary>
public sealed class SearchCompletenessInfo
{
    /// <summary>
    /// Catalogs whose file index isn't confirmed complete.
    /// </summary>
    public IReadOnlyList<SearchIncompleteCatalogRecord> IncompleteCatalogs { get; init; } =
        Array.Empty<SearchIncompleteCatalogRecord>();

    /// <summary>
    /// Number of catalogs whose file indexes couldn't be read.
    /// </summary>
    public int UnreadableCatalogCount { get; init; }

    /// <summary>Shorthand property: true if all cataloged folders have complete file indexes.</summary>
    public bool IsComplete => IncompleteCatalogCount == 0 && UnreadableCatalogCount == 0;

    /// <summary>Number of entries in <see cref="IncompleteCatalogs"/>.</summary>
    public int IncompleteCatalogCount => IncompleteCatalogs.Count;

    /// <summary>A singleton representing "search is complete" with no caveats.</summary>
    public static SearchCompletenessInfo Complete { get; } = new();
}

/// <summary>
/// Descriptor of a catalog whose backing index is not complete: catalog id, folder path
/// and index state.
/// </summary>
public sealed class SearchIncompleteCatalogRecord
{
    /// <summary>
    /// One record per catalog whose index isn't confirmed complete. IncompleteCatalogCount and
    /// IsComplete depend on how many records are listed.
    /// </summary>
    public required Guid CatalogId { get; init; }
    public required string FolderPath { get; init; }
    /// <summary>
    /// Not required, so it takes the enum's default value when left unset.
    /// </summary>
    public CatalogSearchIndexState SearchIndexState { get; init; }
}

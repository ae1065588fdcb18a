namespace SytaRio.Services;

/// <summary>
/// A catalog named in the search index, with the path of its catalog database; null when the
/// catalog is not registered.
/// </summary>
internal sealed record SearchCatalogSource(string CatalogId, string? DatabasePath);

namespace SytaRio.Data;

/// <summary>A file located inside a registered catalogue: its catalogue, root, database and '/'-separated relative path.</summary>
internal sealed record ResolvedCatalogFileReference(
    Guid CatalogId,
    string FolderPath,
    string DatabasePath,
    string RelativePath);

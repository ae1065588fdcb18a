namespace SytaRio.Core.Interfaces;

/// <summary>A catalog registered in the library: its folder and its database.</summary>
public sealed record LibraryCatalog
{
    public Guid CatalogId { get; init; }
    public string FolderPath { get; init; } = string.Empty;
    public string DbPath { get; init; } = string.Empty;
    /// <summary>Null until the catalog has been scanned.</summary>
    public DateTime? LastScan { get; init; }
}

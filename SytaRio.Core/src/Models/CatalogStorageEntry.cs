/*
 * Records where a catalog's folder and database live, with its current placement and an optional
 * pending one.
 */
namespace SytaRio.Core.Models;

public sealed record CatalogStorageEntry(
    Guid CatalogId,
    string FolderPath,
    string DatabasePath,
    CatalogStoragePreference CurrentPlacement,
    CatalogStoragePreference? PendingPlacement = null);

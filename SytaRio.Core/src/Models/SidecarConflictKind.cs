/*
 * Conflict kinds; CatalogBehindDisk and FileOutdatesCatalog alias CatalogBehindFile,
 * UnsavedEditsAwaitCatalog aliases DraftOnChangedFile.
 */
namespace SytaRio.Core.Models;

public enum SidecarConflictKind
{
    CompetingSidecars,
    CatalogBehindFile,
    DraftOnChangedFile,
    CatalogBehindDisk = CatalogBehindFile,
    UnsavedEditsAwaitCatalog = DraftOnChangedFile,
    FileOutdatesCatalog = CatalogBehindFile,
}

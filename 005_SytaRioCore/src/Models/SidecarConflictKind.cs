namespace SytaRio.Core.Models;

public enum SidecarConflictKind
{
    CompetingSidecars,
    CatalogBehindDisk,
    CatalogBehindFile,
    DraftOnChangedFile,
    UnsavedEditsAwaitCatalog,
    FileOutdatesCatalog,
}

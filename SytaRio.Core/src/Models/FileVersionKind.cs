/*
 * Kinds of file version; None is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum FileVersionKind
{
    None,
    NonFinalBeforeCatalogUri,
    Locator,
    CustodyCopy,
    BeforeAbsent,
    VersionStore,
}

/*
 * Modes; KeepCatalogEdits and AlwaysAdoptFromSidecar alias PreferCatalog and PreferSidecar.
 */
namespace SytaRio.Core.Models;

public enum SidecarResolutionMode
{
    PreferSidecar,
    PreferCatalog,
    SuppressPairing,
    Ask,
    KeepCatalogEdits = PreferCatalog,
    AlwaysAdoptFromSidecar = PreferSidecar,
}

namespace SytaRio.Core.Models;

public enum SidecarResolutionMode
{
    KeepCatalogEdits,
    AlwaysAdoptFromSidecar,
    PreferSidecar,
    PreferCatalog,
    SuppressPairing,
    Ask,
}

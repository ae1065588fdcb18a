/*
 * Resolutions; AdoptFromSidecar and FileWins alias AdoptTheFile, while KeepCatalog and Ask alias
 * KeepTheCatalog and AskTheUser.
 */
namespace SytaRio.Core.Models;

public enum SidecarResolution
{
    KeepCurrent,
    AdoptTheFile,
    AskTheUser,
    KeepTheCatalog,
    ProceedAndReport,
    AdoptFromSidecar = AdoptTheFile,
    KeepCatalog = KeepTheCatalog,
    Ask = AskTheUser,
    FileWins = AdoptTheFile,
}

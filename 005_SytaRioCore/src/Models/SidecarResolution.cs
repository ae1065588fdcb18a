namespace SytaRio.Core.Models;

public enum SidecarResolution
{
    KeepCurrent,
    AdoptFromSidecar,
    KeepCatalog,
    AdoptTheFile,
    AskTheUser,
    KeepTheCatalog,
    ProceedAndReport,
    Ask,
    FileWins,
}

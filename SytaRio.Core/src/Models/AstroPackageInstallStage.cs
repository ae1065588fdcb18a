namespace SytaRio.Core.Models;

/// <summary>The steps of installing the astro AI package, in order.</summary>
public enum AstroPackageInstallStage
{
    PreparingDirectory,
    DownloadingModel,
    VerifyingModel,
    VerifyingRuntime,
    Complete,
}

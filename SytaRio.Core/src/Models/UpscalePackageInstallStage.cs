/*
 * Stages reported while an upscale package installs; Preparing is zero, the default.
 */
namespace SytaRio.Core.Models;

public enum UpscalePackageInstallStage
{
    Preparing,
    InstallingRuntime,
    Finalizing,
    DownloadingAssets,
    VerifyingAssets,
}

/*
 * Install stages; Completed is numbered below later-declared stages such as Finalizing and
 * Validating.
 */
namespace SytaRio.Core.Models;

public enum ImageAnalysisPackageInstallStage
{
    PreparingDownload,
    ValidatingInstall,
    Completed,
    DownloadingAssets,
    CommittingInstall,
    Resolving,
    Downloading,
    Finalizing,
    Validating,
}

/*
 * Manages the portrait retouch analysis package. CurrentState is read synchronously, while get,
 * validate and install (with optional progress) each return an ImageAnalysisPackageState.
 * StateChanged notifies listeners.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IPortraitRetouchPackageService
{
    event EventHandler? StateChanged;

    ImageAnalysisPackageState CurrentState { get; }

    Task<ImageAnalysisPackageState> GetStateAsync(CancellationToken ct = default);

    Task<ImageAnalysisPackageState> ValidateAsync(CancellationToken ct = default);

    Task<ImageAnalysisPackageState> InstallAsync(
        IProgress<ImageAnalysisPackageInstallProgress>? progress = null,
        CancellationToken ct = default);
}

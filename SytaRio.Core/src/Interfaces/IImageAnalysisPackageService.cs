/*
 * Exposes the analyzer package's state as a property and through async get, validate, install and
 * remove calls, each of which returns a state value.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Validates and installs the optional backend-owned media analyzer.</summary>
public interface IImageAnalysisPackageService
{
    event EventHandler? StateChanged;
    ImageAnalysisPackageState CurrentState { get; }

    Task<ImageAnalysisPackageState> GetStateAsync(
        CancellationToken ct = default);

    Task<ImageAnalysisPackageState> ValidateAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Install is the only call that takes a progress reporter, and that reporter may be null.
    /// </summary>
    Task<ImageAnalysisPackageState> InstallAsync(
        IProgress<ImageAnalysisPackageInstallProgress>? progress = null,
        CancellationToken ct = default);

    Task<ImageAnalysisPackageState> RemoveAsync(
        CancellationToken ct = default);
}

/*
 * Install, remove and state queries each yield an UpscalePackageState, and StateChanged with
 * CurrentState lets callers follow the state without awaiting a call.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Installs, validates and removes the optional upscale model package.</summary>
public interface IUpscalePackageService
{
    event EventHandler? StateChanged;

    UpscalePackageState CurrentState { get; }

    Task<UpscalePackageState> GetStateAsync(CancellationToken ct = default);

    Task<UpscalePackageState> InstallAsync(IProgress<UpscalePackageInstallProgress>? progress = null, CancellationToken ct = default);

    Task<UpscalePackageState> RemoveAsync(CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Installs, verifies, and removes the optional astro ML package. All install work stays
/// isolated in managed per-user application-data package files.
/// </summary>
public interface IAstroPackageService
{
    /// <summary>
    /// Raised when the package state changes after install, validation or removal.
    /// </summary>
    event EventHandler? StateChanged;
    AstroPackageState CurrentState { get; }
    Task<AstroPackageState> GetStateAsync(CancellationToken ct = default);
    Task<AstroPackageState> ValidateAsync(CancellationToken ct = default);
    Task<AstroPackageState> InstallAsync(IProgress<AstroPackageInstallProgress>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// Removes only the managed per-user package files.
    /// </summary>
    Task<AstroPackageState> RemoveAsync(CancellationToken ct = default);
}

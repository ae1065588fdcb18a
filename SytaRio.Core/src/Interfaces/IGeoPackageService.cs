using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Single authority for Marine and GeoNames runtime components plus the shared
/// verified local GeoNames catalog. Selecting an installed component may request
/// a restart so the native .NET 10 dispatcher adopts the matching runtime
/// boundary without retargeting the application.
/// </summary>
public interface IGeoPackageService : IDisposable
{
    /// <summary>
    /// Raised when package state changes, for example after an install or removal, so bound views
    /// can re-query.
    /// </summary>
    event EventHandler? StateChanged;
    /// <summary>
    /// Raised when a runtime component fails at run time rather than at install.
    /// </summary>
    event EventHandler<GeoRuntimeFailureEventArgs>? RuntimeFailureDetected;

    /// <summary>
    /// The runtime mode currently in effect for this process.
    /// </summary>
    GeoRuntimeMode CurrentRuntimeMode { get; }

    /// <summary>
    /// True when selecting an installed component needs a restart before the matching runtime is
    /// adopted.
    /// </summary>
    bool RestartRequired { get; }

    /// <summary>
    /// Lists every known package with its current installation state.
    /// </summary>
    Task<IReadOnlyList<GeoPackageInfo>> GetPackagesAsync(CancellationToken ct = default);

    Task<GeoPackageInfo> GetPackageAsync(GeoPackageType packageType, CancellationToken ct = default);

    /// <summary>
    /// Progress reports are optional; cancelling the token stops the install.
    /// </summary>
    Task<GeoPackageInfo> InstallPackageAsync(GeoPackageType packageType, IProgress<GeoPackageInstallProgress>? progress = null, CancellationToken ct = default);

    Task<GeoPackageInfo> RemovePackageAsync(GeoPackageType packageType, CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Checks explicit HTTPS-only update feeds and opens a verified installer outside the
/// WPF process before the application exits.
/// </summary>
public interface IApplicationUpdateService
{
    /// <summary>
    /// Checks only when the check interval has elapsed; otherwise returns without contacting the
    /// feed.
    /// </summary>
    Task<ApplicationUpdateCheckResult> CheckForUpdatesIfDueAsync(CancellationToken ct = default);
    /// <summary>
    /// With force set, checks regardless of the interval.
    /// </summary>
    Task<ApplicationUpdateCheckResult> CheckForUpdatesAsync(bool force, CancellationToken ct = default);
    /// <summary>
    /// Returns the local installer path, which is then passed to launch or prepare.
    /// </summary>
    Task<string> DownloadInstallerAsync(
        ApplicationUpdateInfo update,
        IProgress<ApplicationUpdateDownloadProgress>? progress = null,
        CancellationToken ct = default);
    /// <summary>
    /// Launches an already downloaded installer at that path.
    /// </summary>
    Task LaunchInstallerAsync(string installerPath, CancellationToken ct = default);

    /// <summary>
    /// Verifies an already downloaded installer, brokers its launch outside the process, and
    /// returns a graceful shutdown action for the host to run after explicit Update confirmation.
    /// </summary>
    Task<Action?> PrepareInstallerLaunchAsync(string installerPath, CancellationToken ct = default);
}

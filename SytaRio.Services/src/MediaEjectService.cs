using System.Diagnostics;
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Safely unmounts removable media using platform utilities.
/// </summary>
public sealed class MediaEjectService : IMediaEjectService
{
    private static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(20);
    private readonly ILogger<MediaEjectService> _logger;

    public MediaEjectService(ILogger<MediaEjectService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns true only when the platform tool reports success; blank paths, failures, timeouts
    /// and exceptions all yield false rather than throwing.
    /// </summary>
    public async Task<bool> EjectAsync(string mountPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mountPath))
        {
            return false;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // A mounted SD card is normally exposed as a removable shell volume.
                // InvokeVerb asks the OS to dismount it safely without deleting photos.
                return await EjectWindowsAsync(mountPath, ct).ConfigureAwait(false);
            }

            if (OperatingSystem.IsMacOS())
            {
                // diskutil dismounts everything backed by this mount point; for an SD card
                // this is the right gesture right after a user selects "Safely Eject Card".
                return await EjectMacAsync(mountPath, ct).ConfigureAwait(false);
            }

            // Linux normally names mount directories after their volume label. A label is not
            // a device identity, so only findmnt/udisks may decide what gets unmounted here.
            return await EjectLinuxAsync(mountPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[MEDIA] Eject failed for {MountPath}.", mountPath);
            return false;
        }
    }

    private async Task<bool> EjectWindowsAsync(string mountPath, CancellationToken ct)
    {
        // Trailing separators are stripped so "E:\" and "E:" both become "E:", and single quotes
        // are doubled so the value stays inside the PowerShell single-quoted literal.
        var drive = mountPath.TrimEnd('\\', '/').Replace("'", "''");
        var script = "(New-Object -comObject Shell.Application)" +
                     $".Namespace(17).ParseName('{drive}\\').InvokeVerb('Eject')";
        // A nonzero exit code, including the -1 that RunAsync returns on timeout, is reported as a
        // failed eject.
        var result = await RunAsync("powershell",
            ["-NoProfile", "-ExecutionPolicy", "Bypass", "-Command", script], ct).ConfigureAwait(false);
        return result.ExitCode == 0;
    }

    private async Task<bool> EjectMacAsync(string mountPath, CancellationToken ct)
    {
        var result = await RunAsync("diskutil", ["eject", mountPath], ct).ConfigureAwait(false);
        return result.ExitCode == 0;
    }

    private async Task<bool> EjectLinuxAsync(string mountPath, CancellationToken ct)
    {
        // findmnt prints the backing device for the mount point, with a trailing newline that is
        // trimmed below.
        var (exitCode, device) = await RunAsync("findmnt", ["-no", "SOURCE", mountPath], ct).ConfigureAwait(false);
        device = device.Trim();
        if (exitCode != 0 || string.IsNullOrWhiteSpace(device))
        {
            _logger.LogDebug("[MEDIA] Could not resolve device for {MountPath}.", mountPath);
            return false;
        }

        // Power-off is attempted only after a successful unmount, because powering off a device
        // that is still mounted must not be tried.
        var unmount = await RunAsync("udisksctl", ["unmount", "-b", device], ct).ConfigureAwait(false);
        if (unmount.ExitCode != 0)
        {
            return false;
        }

        // The power-off result is ignored: once unmounted, the card can already be removed, so a
        // device that refuses power-off still counts as ejected.
        await RunAsync("udisksctl", ["power-off", "-b", device], ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns (-1, "") whenever the process fails to start, times out, or is cancelled, so callers
    /// treat all of these as one failure.
    /// </summary>
    private async Task<(int ExitCode, string Output)> RunAsync(string fileName, string[] args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // System utilities can prompt for privileges or wait on removable hardware. Bound
        // every helper process so a user's safe-eject request cannot hang forever.
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = new Process { StartInfo = psi };
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the wait when either the caller cancels or the 20-second limit
        // passes, whichever comes first.
        timeoutCts.CancelAfter(ProcessTimeout);

        try
        {
            process.Start();
            // Start stdout reading BEFORE awaiting exit. On Linux (and other platforms with
            // small pipe buffers), a process that fills its stdout buffer deadlocks while
            // waiting for the reader; on macOS/Windows the larger pipe buffer masked this.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            // Stdout is awaited only after exit; stderr is redirected but never read.
            var output = await stdoutTask.ConfigureAwait(false);
            return (process.ExitCode, output);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[MEDIA] Process {FileName} failed or timed out.", fileName);
            try
            {
                if (!process.HasExited)
                {
                    // The whole tree is killed so a stalled child, such as a prompt spawned by the
                    // tool, does not outlive the timeout.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // already gone
            }

            return (-1, string.Empty);
        }
    }
}

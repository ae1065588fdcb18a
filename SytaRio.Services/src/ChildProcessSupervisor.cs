/*
 * Tracks child processes by process id and shuts them down in two phases. Register adds a live
 * process to a concurrent map and hooks its Exited event, so the entry removes itself when the
 * process ends. ShutdownAsync does its work only on the first call. It kills NonDiskIo processes
 * at once, then polls DiskIoHeavy ones every half second for up to a minute and kills any still
 * running. Once shutdown has begun, Register kills new processes instead of tracking them.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class ChildProcessSupervisor : IChildProcessSupervisor
{
    private static readonly TimeSpan DiskIoShutdownGracePeriod = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ShutdownPollInterval = TimeSpan.FromMilliseconds(500);

    private readonly ConcurrentDictionary<int, TrackedChildProcess> _trackedProcesses = new();
    private readonly ILogger<ChildProcessSupervisor> _logger;
    /// <summary>
    /// Starts at 0 and is set to 1 by the first ShutdownAsync call. Volatile.Read and
    /// Interlocked.Exchange make every Register call see the change, and a second shutdown call
    /// returns early.
    /// </summary>
    private int _shutdownStarted;

    public ChildProcessSupervisor(ILogger<ChildProcessSupervisor> logger)
    {
        _logger = logger;
    }

    public void Register(Process process, ChildProcessRegistrationOptions options)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(options);

        // A process registered after shutdown began would miss the shutdown snapshot, so it is
        // killed here instead.
        if (Volatile.Read(ref _shutdownStarted) != 0)
        {
            TryTerminateImmediately(process, options, "shutdown already in progress");
            return;
        }

        int processId;
        try
        {
            // HasExited and Id throw InvalidOperationException when the Process object has no
            // associated process. The catch below turns that into a skipped registration.
            if (process.HasExited)
                return;

            processId = process.Id;
            // Exited is only raised when this is true.
            process.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            _logger.LogDebug(ex, "Skipping child-process registration because the process is no longer available.");
            return;
        }

        EventHandler? exitedHandler = null;
        // The delegate is kept in a variable so that the same instance can be unsubscribed later.
        // It captures processId, which avoids reading Id inside the handler.
        exitedHandler = (_, _) => RemoveTrackedProcess(processId);
        var trackedProcess = new TrackedChildProcess(process, options, exitedHandler);

        // If the id is already tracked, TryAdd fails, and the new process is neither subscribed
        // nor logged.
        if (_trackedProcesses.TryAdd(processId, trackedProcess))
        {
            process.Exited += exitedHandler;
            _logger.LogInformation(
                "Registered child process. Name={DisplayName}; ProcessId={ProcessId}; IoProfile={IoProfile}",
                options.DisplayName,
                processId,
                options.IoProfile);
        }
    }

    public async Task ShutdownAsync(CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _shutdownStarted, 1) != 0)
            return;

        // The snapshot keeps iteration stable while Exited handlers and kills remove entries from
        // the map.
        var trackedSnapshot = _trackedProcesses.Values.ToArray();
        if (trackedSnapshot.Length == 0)
            return;

        foreach (var tracked in trackedSnapshot
                     .Where(tracked => tracked.Options.IoProfile == ChildProcessIoProfile.NonDiskIo)
                     .ToArray())
        {
            TryTerminateTrackedProcess(tracked, "non-disk child process");
        }

        var diskIoProcesses = trackedSnapshot
            .Where(tracked => tracked.Options.IoProfile == ChildProcessIoProfile.DiskIoHeavy)
            .ToArray();

        if (diskIoProcesses.Length == 0)
            return;

        _logger.LogInformation(
            "Waiting up to {GracePeriodSeconds} seconds for disk-I/O child processes to exit. Count={Count}",
            (int)DiskIoShutdownGracePeriod.TotalSeconds,
            diskIoProcesses.Length);

        // With a 60-second grace period and 500 ms polls, the loop checks at most about 120 times.
        // Cancellation throws out of the method, leaves disk-I/O processes running and leaves the
        // shutdown flag set.
        var deadlineUtc = DateTime.UtcNow + DiskIoShutdownGracePeriod;
        while (DateTime.UtcNow < deadlineUtc)
        {
            ct.ThrowIfCancellationRequested();

            // HasExitedSafe counts an unreadable process as exited, so it cannot hold up the wait.
            var anyAlive = diskIoProcesses.Any(tracked => !HasExitedSafe(tracked.Process));
            if (!anyAlive)
                return;

            await Task.Delay(ShutdownPollInterval, ct).ConfigureAwait(false);
        }

        foreach (var tracked in diskIoProcesses.Where(tracked => !HasExitedSafe(tracked.Process)))
        {
            TryTerminateTrackedProcess(tracked, "disk-I/O child process exceeded shutdown grace period");
        }
    }

    private void RemoveTrackedProcess(int processId)
    {
        // Removal happens only once. Whichever of the exit event or the termination path runs
        // first does the unsubscribe.
        if (!_trackedProcesses.TryRemove(processId, out var trackedProcess))
            return;

        try
        {
            trackedProcess.Process.Exited -= trackedProcess.ExitedHandler;
        }
        catch
        {
        }
    }

    private void TryTerminateTrackedProcess(TrackedChildProcess trackedProcess, string reason)
    {
        TryTerminateImmediately(trackedProcess.Process, trackedProcess.Options, reason);
        TryRemoveTrackedProcessByInstance(trackedProcess);
    }

    private void TryTerminateImmediately(Process process, ChildProcessRegistrationOptions options, string reason)
    {
        try
        {
            if (process.HasExited)
                return;

            _logger.LogWarning(
                "Terminating child process. Name={DisplayName}; ProcessId={ProcessId}; Reason={Reason}; IoProfile={IoProfile}",
                options.DisplayName,
                process.Id,
                reason,
                options.IoProfile);
            // When KillEntireProcessTree is true, descendant processes are killed as well.
            process.Kill(options.KillEntireProcessTree);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or Win32Exception)
        {
            _logger.LogDebug(ex, "Failed while terminating child process. Name={DisplayName}; Reason={Reason}", options.DisplayName, reason);
        }
    }

    private void TryRemoveTrackedProcessByInstance(TrackedChildProcess trackedProcess)
    {
        try
        {
            // Reading Process.Id can throw here. In that case the entry stays in the map until the
            // Exited handler removes it.
            _trackedProcesses.TryRemove(trackedProcess.Process.Id, out _);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
        }

        try
        {
            trackedProcess.Process.Exited -= trackedProcess.ExitedHandler;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any InvalidOperationException or NotSupportedException is treated as the process having
    /// exited.
    /// </summary>
    private static bool HasExitedSafe(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            return true;
        }
    }

    /// <summary>
    /// Bundles the Process, its options and the exact handler delegate, so the same handler can be
    /// detached later.
    /// </summary>
    private sealed class TrackedChildProcess
    {
        public TrackedChildProcess(Process process, ChildProcessRegistrationOptions options, EventHandler exitedHandler)
        {
            Process = process;
            Options = options;
            ExitedHandler = exitedHandler;
        }

        public Process Process { get; }

        public ChildProcessRegistrationOptions Options { get; }

        public EventHandler ExitedHandler { get; }
    }
}

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;
using SytaRio.Core.Engine;
using SytaRio.Services;
using SytaRio.Services.Engine;

namespace SytaRio.App.Avalonia.Bootstrap;

/// <summary>
/// Connects the desktop to the engine for one user data path, launching this same executable in
/// engine mode when nothing answers. A 15-second startup deadline bounds all waiting, except while
/// a draining engine exits.
/// </summary>
internal static class EngineProcessLauncher
{
    internal const string RunArgument = "--engine";
    internal const string DataPathArgument = "--engine-data";

    public static async Task<EngineClient> ConnectOrStartAsync(string userDataPath, CancellationToken ct = default)
    {
        // Linked to the caller's token, so cancelling the caller also cancels the deadline. The
        // catch filters test the deadline to tell a short per-attempt timeout apart from the end
        // of startup.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));

        // Suspends the startup deadline while a draining engine exits, then
        // restarts the full 15 seconds for the replacement.
        async Task WaitForEngineExitAsync(EngineDrainingException error)
        {
            if (SingleInstanceGuard.IsApplicationUpdateReserved())
            {
                throw new DesktopStartupCancelledException();
            }

            // The exit wait uses the caller's token, so only the caller can end it.
            deadline.CancelAfter(Timeout.InfiniteTimeSpan);
            await error.EngineProcess.WaitForExitAsync(ct).ConfigureAwait(false);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
        }

        // The pipe name comes from the user data path, so each data path has its own engine
        // endpoint.
        var pipeName = EngineEndpoint.GetPipeName(userDataPath);
        try
        {
            // A short first attempt: a running engine answers quickly, and a miss falls through to
            // launching one.
            return await TryConnectAsync(
                pipeName,
                TimeSpan.FromMilliseconds(300),
                deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!deadline.IsCancellationRequested)
        {
            // A connection bounded by its short timeout can expire while a
            // working engine is still starting. Continue to launch or
            // retry inside the startup deadline.
        }
        catch (EngineDrainingException drainingEngine)
        {
            // A parallel desktop process claimed the last catalog work
            // and is shutting down. Wait for its exit and start its
            // replacement before opening a second desktop window.
            await WaitForEngineExitAsync(drainingEngine).ConfigureAwait(false);
        }
        catch (IOException ex) when (ex is not EngineCompatibilityException)
        {
            // No endpoint is listening. Launch the colocated worker below.
        }

        // Each pass launches one engine. A new pass starts only when that engine exits with 0 or 2
        // after its first second.
        while (true)
        {
            if (SingleInstanceGuard.IsApplicationUpdateReserved())
            {
                throw new DesktopStartupCancelledException();
            }

            deadline.Token.ThrowIfCancellationRequested();

            // Disposing the Process releases only the handle; it does not stop the engine.
            using var engine = Process.Start(CreateStartInfo(userDataPath))
                ?? throw new IOException("The working engine process could not be started.");

            var startedAt = Stopwatch.GetTimestamp();
            while (true)
            {
                try
                {
                    return await TryConnectAsync(
                        pipeName,
                        TimeSpan.FromMilliseconds(400),
                        deadline.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!deadline.IsCancellationRequested)
                {
                    // The engine has not bound its endpoint yet. Poll until
                    // the startup deadline or process failure determines the
                    // outcome.
                }
                catch (EngineDrainingException residualEngine)
                {
                    // An outgoing desktop engine has no live UI and is finishing its
                    // own work. Wait for it to exit, then keep trying to reach
                    // the replacement.
                    await WaitForEngineExitAsync(residualEngine).ConfigureAwait(false);
                }
                catch (IOException ex) when (ex is not EngineCompatibilityException)
                {
                    // Keep waiting until the endpoint exists or the launched
                    // process exits.
                }

                // Checked only after a failed connect, so an endpoint that is already served is
                // used even if the launched process has exited.
                if (engine.HasExited)
                {
                    var exitCode = engine.ExitCode;

                    // Exit codes 0 and 2 can come from an instance that is
                    // about to hand over to another engine. Keep polling for
                    // the first second, then launch a fresh engine.
                    if ((exitCode == 0 || exitCode == 2) &&
                        Stopwatch.GetElapsedTime(startedAt) < TimeSpan.FromSeconds(1))
                    {
                        await Task.Delay(100, deadline.Token).ConfigureAwait(false);
                        continue;
                    }

                    // After the one-second grace period, leave the inner loop so the outer loop
                    // launches a fresh engine.
                    if (exitCode == 0 || exitCode == 2)
                    {
                        break;
                    }

                    // During an update reservation, a failed exit cancels startup instead of
                    // raising an error.
                    if (SingleInstanceGuard.IsApplicationUpdateReserved())
                    {
                        throw new DesktopStartupCancelledException();
                    }

                    throw new IOException($"The working engine exited with code {engine.ExitCode}.");
                }

                // With a 400 ms attempt and a 100 ms pause, polling runs about twice a second,
                // roughly 30 attempts in 15 seconds.
                await Task.Delay(100, deadline.Token).ConfigureAwait(false);
            }
        }
    }

    private static async Task<EngineClient> TryConnectAsync(
        string pipeName,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Linked to the startup deadline, so an attempt never outlives it.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(timeout);
        return await EngineClient.ConnectAsync(pipeName, attempt.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the hidden command that runs the working engine for the given
    /// user data path.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string userDataPath)
    {
        var start = CreateApplicationStartInfo();
        start.CreateNoWindow = true;
        start.WindowStyle = ProcessWindowStyle.Hidden;
        start.ArgumentList.Add(RunArgument);
        start.ArgumentList.Add(DataPathArgument);
        // The engine's working directory is the application base directory, so a relative path
        // would resolve differently there.
        start.ArgumentList.Add(Path.GetFullPath(userDataPath));
        return start;
    }

    /// <summary>
    /// Creates the command for a separate desktop UI process. The profile
    /// directory and an optional reserved window-launch token are passed as
    /// explicit arguments.
    /// </summary>
    internal static ProcessStartInfo CreateUiStartInfo(Guid? launchToken = null)
    {
        var start = CreateApplicationStartInfo();
        var profile = ApplicationStoragePathResolver.ProfileDirectory;
        // The profile argument is passed only when a profile directory is set.
        if (profile is not null)
        {
            start.ArgumentList.Add("--profile");
            start.ArgumentList.Add(profile);
        }

        if (launchToken is { } token)
        {
            start.ArgumentList.Add("--window-launch");
            // The "D" format is the hyphenated form that Guid parsing reads back.
            start.ArgumentList.Add(token.ToString("D"));
        }

        return start;
    }

    private static ProcessStartInfo CreateApplicationStartInfo()
    {
        var processPath = Environment.ProcessPath
            ?? throw new IOException("The application executable path is unavailable.");
        var start = new ProcessStartInfo
        {
            FileName = processPath,
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        };

        // A development/console run is hosted by dotnet, not the packaged
        // executable. Re-enter the application assembly in that case; a
        // packaged launch runs the executable directly.
        if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            // Added first, so dotnet takes the assembly as the application and later arguments go
            // to it.
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
        }

        return start;
    }
}

internal sealed class EngineStartupException(Exception innerException)
    : Exception("Could not start or connect to the working engine.", innerException);

/// <summary>
/// Signals that an application update has been reserved, so no desktop UI
/// may be created.
/// </summary>
internal sealed class DesktopStartupCancelledException : Exception;

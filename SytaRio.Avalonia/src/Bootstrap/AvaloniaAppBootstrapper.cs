using System.Text;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Views;
using SytaRio.AI.OnnxGpu;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using SytaRio.Services;
using SytaRio.Services.Diagnostics;
using SytaRio.Services.Engine;
using SytaRio.Services.EngineRemote;
using SytaRio.Services.Hosting;
using SytaRio.Services.Logging;
using SytaRio.Services.Metadata;
using SytaRio.Services.Trial;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Bootstrap;

public sealed class AvaloniaAppBootstrapper : IDisposable
{
    private const string KeyLoggingVerbosity = "logging_verbosity";
    private const string KeyDebugLoggingEnabled = "debug_logging_enabled";

    private const string UpdateEndpointWindows = "https://updates.example/f/windows";
    private const string UpdateEndpointDebian = "https://updates.example/f/debian";
    private const string UpdateEndpointRedHat = "https://updates.example/f/redhat";
    private const string UpdateEndpointOsxArm64 = "https://updates.example/f/osx-arm64";
    private const string UpdateEndpointOsxX64 = "https://updates.example/f/osx-x64";

    private ServiceProvider? serviceProvider;
    private DesktopEngineConnection? engineClient;
    private EngineRemoteSession? engineRemote;
    private EngineWindowManager? windowManager;
    private readonly CancellationTokenSource catalogStorageShutdown = new();
    private int disposed;

    public IServiceProvider Services =>
        serviceProvider ?? throw new InvalidOperationException("Application services have not been initialized.");

    public CrashLogBufferSink? CrashLogBufferSink { get; private set; }

    public AppLoggingVerbosity LoggingVerbosity { get; private set; }

    public void Initialize()
    {
        // Calling Initialize again is a no-op once the container exists; a failed first call
        // leaves serviceProvider null, so a retry runs the whole sequence again.
        if (serviceProvider is not null)
        {
            return;
        }

        ApplicationStoragePaths paths = new ApplicationStoragePathResolver().ResolvePaths();
        Directory.CreateDirectory(paths.SharedDataPath);
        Directory.CreateDirectory(paths.UserDataPath);
        CatalogStoragePathResolver.ConfigureGlobalStorageRoot(paths.SharedDataPath);
        CatalogStoragePathResolver.ConfigureVolumeCacheRoot(paths.UserDataPath);
        CatalogStoragePathResolver.ConfigureNetworkStorageRoot(null);
        CatalogStoragePathResolver.ConfigurePathCanonicalizer(new MappedDrivePathCanonicalizer());
        // Install the cross-platform managed-heap limit for the imaging path before any image
        // pipeline (engine or desktop) runs. Lives next to the other process-level limits in
        // ImagingMemoryPolicy so it can be swapped per platform in one place.
        ImagingMemoryPolicy.Apply();

        // Read only bootstrap-owned settings here because SettingsRepository depends on the configured data root.
        string settingsDbPath = Path.Combine(paths.UserDataPath, "config.db");
        // Verbosity is read straight from SQLite because the logger must exist before the
        // container, and the repositories depend on it.
        LoggingVerbosity = LoadBootstrapLoggingVerbosity(settingsDbPath);

        string crashLogRootPath = Path.Combine(paths.UserDataPath, "crashes");
        // The crash buffer is passed 200 and is attached regardless of the file sinks, sharing the
        // same minimum level.
        CrashLogBufferSink = new CrashLogBufferSink(crashLogRootPath, 200);
        LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(LoggingVerbosity.ToSerilogLevel())
            .WriteTo.Sink(CrashLogBufferSink);
        Log.Logger = loggerConfiguration.WriteTo
            .File(
                Path.Combine(paths.UserDataPath, "sytario-avalonia-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                shared: true,
                encoding: new UTF8Encoding(false))
            // Memory diagnostics are emitted verbosely with structured properties, so they get their
            // own rolling file instead of flooding the main log. Filtering is inclusive (level stays
            // Verbose) so the sink does not disturb the minimum level used by other observers.
            .WriteTo.Logger(memory => memory
                .Filter.ByIncludingOnly(MemoryLogRouting.IsMemoryEvent)
                .WriteTo.File(
                    Path.Combine(paths.UserDataPath, "sytario-memory-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 10 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    shared: true,
                    encoding: new UTF8Encoding(false)))
            .CreateLogger();

        try
        {
            // Connection and readiness calls run on the thread pool and block here, because
            // Initialize is synchronous and may be on the UI thread; awaiting inline there could
            // deadlock on the dispatcher.
            EngineClient initialConnection = Task.Run(() =>
                EngineProcessLauncher.ConnectOrStartAsync(paths.UserDataPath)
            ).GetAwaiter().GetResult();
            engineClient = new DesktopEngineConnection(paths.UserDataPath, initialConnection);
            engineClient.ObserveConnection();
            // One 45-second budget covers both the build check and window registration, not 45
            // seconds each.
            using var readiness = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            Task.Run(() => DesktopEngineConnection.CheckApplicationBuildAsync(engineClient, readiness.Token))
                .GetAwaiter().GetResult();
            windowManager = new EngineWindowManager(engineClient);
            bool registered = Task.Run(() => windowManager.RegisterAsync(Program.WindowLaunchToken, readiness.Token))
                .GetAwaiter().GetResult();
            // A refused registration is treated as a user-facing cancellation rather than an
            // engine failure, so it is rethrown unchanged instead of being wrapped in
            // EngineStartupException.
            if (!registered)
            {
                throw new DesktopStartupCancelledException();
            }
            Log.Information("[ENGINE] Desktop connected to the shared engine.");
        }
        catch (DesktopStartupCancelledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[ENGINE] Desktop could not connect to the shared engine.");
            throw new EngineStartupException(ex);
        }

        // Hosting owns most service descriptors, while desktop-only services are layered on top here.
        IServiceCollection services = new ServiceCollection();
        services.AddSingleton(paths);
        services.AddSingleton<IEngineCatalogSession>(engineClient);
        services.AddSingleton<IEngineRpcTransport>(engineClient);
        services.AddSingleton<IEngineWindowManager>(windowManager);
        services.AddSingleton<IEngineTransferCoordinator>(new EngineTransferCoordinator(engineClient));
        CatalogWorkAccess.Configure(new EngineCatalogWorkAccess(engineClient));
        // Hosted registrations come first so the remoted singletons added below are the last
        // registration for each interface, and a single GetService then resolves to the
        // engine-backed proxy.
        _ = services.AddSytaRioServices(
            paths.SharedDataPath,
            paths.UserDataPath,
            LoggingVerbosity,
            ResolveUpdateEndpointForCurrentPlatform());
        // Engine-owned services are remoted and replace the hosted registrations.
        engineRemote = new EngineRemoteSession(
            engineClient,
            null,
            callback => Dispatcher.UIThread.Post(callback),
            pollEvents: true);
        services.AddSingleton<ILibraryService>(engineRemote.Create<ILibraryService>());
        services.AddSingleton<INavigationStateService>(engineRemote.Create<INavigationStateService>());
        services.AddSingleton<IAttributionQueueService>(engineRemote.Create<IAttributionQueueService>());
        services.AddSingleton<IAiJobQueueService>(engineRemote.Create<IAiJobQueueService>());
        services.AddSingleton<IAiJobStorageService>(engineRemote.Create<IAiJobStorageService>());
        services.AddSingleton<IIdleIndexerService>(engineRemote.Create<IIdleIndexerService>());
        services.AddSingleton<IOperationRecoveryService>(engineRemote.Create<IOperationRecoveryService>());
        services.AddSingleton<ISearchIndexService>(engineRemote.Create<ISearchIndexService>());
        services.AddSingleton<ILicensingService>(engineRemote.Create<ILicensingService>());
        services.AddSingleton<ITrialService>(engineRemote.Create<ITrialService>());
        services.AddSingleton<IImageAttributionService>(engineRemote.Create<IImageAttributionService>());
        services.AddSingleton<IMediaAttributionService>(engineRemote.Create<IMediaAttributionService>());
        services.AddSingleton<IGeoPlaceResolverService>(engineRemote.Create<IGeoPlaceResolverService>());
        _ = services.AddSytaRioOnnxRuntime();
        services.AddSingleton<IFileTransferConflictResolutionService, FileTransferConflictResolutionDialogService>();
        services.AddSingleton<ISafeWritePromptService, SafeWritePromptDialogService>();
        services.AddSingleton<IFileTransferHistoryDecisionService, FileTransferHistoryDialogService>();
        services.AddSingleton<ISidecarConflictResolutionService, SidecarConflictResolutionDialogService>();
        services.AddSingleton(Log.Logger);
        services.AddSingleton<ILocalizationService, AvaloniaLocalizationService>();
        services.AddSingleton<IMemoryDiagnosticsSource, UiBitmapMemoryDiagnosticsSource>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<LibVlcRuntimeService>();
        // Per-control preview windows are transient so each open request creates a fresh VM+view; the host
        // drops them on Closed. MainWindow resolves these through the service provider.
        services.AddTransient<ImagePreviewWindowViewModel>();
        services.AddTransient<ImagePreviewWindow>();
        services.AddTransient<SettingsWindowViewModel>();
        services.AddTransient<SettingsWindow>();
        // The store and the local management service are registered in-process because
        // InitializeCatalogStorage resolves both concrete types; consumers of the interface
        // receive the remote proxy registered below.
        services.AddSingleton(_ => new RemovableCatalogStorageStore(
            Path.Combine(paths.SharedDataPath, "catalog_registry.db"),
            CatalogStoragePathResolver.VolumeCacheRoot,
            settingsDatabasePath: Path.Combine(paths.SharedDataPath, "config.db"),
            legacySettingsDatabasePath: Path.Combine(paths.UserDataPath, "config.db")));
        services.AddSingleton(sp => new CatalogStorageManagementService(
            sp.GetRequiredService<IMediaVolumeEnumerator>(),
            sp.GetRequiredService<IStorageVolumeResolver>(),
            sp.GetRequiredService<RemovableCatalogStorageStore>(),
            new LibraryService(
                Path.Combine(paths.SharedDataPath, "catalog_registry.db"),
                Path.Combine(paths.SharedDataPath, "config.db"),
                Path.Combine(paths.UserDataPath, "config.db"),
                Path.Combine(paths.SharedDataPath, "search.db"))));
        services.AddSingleton<ICatalogStorageManagementService>(engineRemote.Create<ICatalogStorageManagementService>());

        serviceProvider = services.BuildServiceProvider();
        // The handler is attached only after the provider is built, so resynchronization events
        // raised earlier are not acted on. The refresh is fire-and-forget, and its errors are
        // logged inside.
        engineRemote.ResynchronizationRequired += (_, _) =>
        {
            if (serviceProvider?.GetService<MainWindowViewModel>() is { } viewModel)
            {
                _ = RefreshAfterEngineResynchronizationAsync(viewModel);
            }
        };
        // Licensing runs before schema and storage setup, blocking the calling thread until it
        // completes.
        serviceProvider.GetRequiredService<ILicensingService>().InitializeAsync().GetAwaiter().GetResult();
        // Initialize the catalog schema before window construction so all repositories share a consistent
        // startup path instead of creating tables lazily.
        InitializeDatabaseSchema(serviceProvider);
        InitializeCatalogStorage(serviceProvider);
        // Apply the persisted HTTP proxy before any AI provider is resolved, so pipelines that build
        // their own HttpClient inherit the configured proxy from process start.
        ApplyConfiguredHttpProxy(serviceProvider);
    }

    private static async Task RefreshAfterEngineResynchronizationAsync(MainWindowViewModel viewModel)
    {
        try
        {
            await viewModel.ReconcileEngineStateAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ENGINE] Could not refresh the catalog after reconnecting.");
        }
    }

    private static void ApplyConfiguredHttpProxy(IServiceProvider provider)
    {
        try
        {
            var proxyConfigurator = provider.GetService<IHttpProxyConfigurator>();
            var navigationState = provider.GetService<INavigationStateService>();
            if (proxyConfigurator is null || navigationState is null)
            {
                return;
            }

            AiProviderSettings? settings = Task.Run(() => navigationState.GetAiProviderSettingsAsync()).GetAwaiter().GetResult();
            proxyConfigurator.Apply(settings?.Proxy);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PROXY] Failed to apply the configured HTTP proxy at startup.");
        }
    }

    private static string ResolveUpdateEndpointForCurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return UpdateEndpointWindows;
        }

        if (OperatingSystem.IsMacOS())
        {
            // Any non-Arm64 macOS process, including one running under emulation on Arm hardware,
            // gets the x64 feed because ProcessArchitecture is used.
            return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64
                ? UpdateEndpointOsxArm64
                : UpdateEndpointOsxX64;
        }

        if (OperatingSystem.IsLinux())
        {
            // Debian derivatives plus unknown distros default to the Debian feed; RPM-based distros use the Red Hat feed.
            return IsRpmBasedLinux() ? UpdateEndpointRedHat : UpdateEndpointDebian;
        }

        // Platforms that are not Windows, macOS or Linux also receive the Debian feed.
        return UpdateEndpointDebian;
    }

    private static bool IsRpmBasedLinux()
    {
        try
        {
            if (File.Exists("/etc/os-release"))
            {
                foreach (string line in File.ReadAllLines("/etc/os-release"))
                {
                    // Both ID and ID_LIKE are checked, so a derivative distro whose own ID is
                    // unknown still matches through its parent family. The first line that names a
                    // known family decides the result.
                    if (line.StartsWith("ID=", StringComparison.Ordinal) ||
                        line.StartsWith("ID_LIKE=", StringComparison.Ordinal))
                    {
                        // Example: ID_LIKE="rhel centos fedora" becomes rhel centos fedora, which
                        // contains "rhel", so the method returns true.
                        string value = line[(line.IndexOf('=') + 1)..].Trim().Trim('"').ToLowerInvariant();
                        if (value.Contains("rhel", StringComparison.Ordinal) ||
                            value.Contains("fedora", StringComparison.Ordinal) ||
                            value.Contains("centos", StringComparison.Ordinal) ||
                            value.Contains("rocky", StringComparison.Ordinal) ||
                            value.Contains("almalinux", StringComparison.Ordinal) ||
                            value.Contains("suse", StringComparison.Ordinal))
                        {
                            return true;
                        }

                        if (value.Contains("debian", StringComparison.Ordinal) ||
                            value.Contains("ubuntu", StringComparison.Ordinal))
                        {
                            return false;
                        }
                    }
                }
            }

            // This only runs when os-release is missing or names no known family.
            if (File.Exists("/etc/redhat-release"))
            {
                return true;
            }
        }
        catch
        {
            // Fall back to Debian when the distribution cannot be inferred.
        }

        return false;
    }

    private static void InitializeDatabaseSchema(IServiceProvider provider)
    {
        // Schema creation is async, but startup happens on the sync path. Offloading avoids deadlocking on the UI thread.
        Task.Run(async () =>
        {
            var librarySvc = provider.GetRequiredService<ILibraryService>();
            await librarySvc.InitializeAsync().ConfigureAwait(false);

            var mirrorRepo = provider.GetService<PortfolioMirrorRepository>();
            if (mirrorRepo is not null)
            {
                await mirrorRepo.InitializeAsync().ConfigureAwait(false);
            }
        }).GetAwaiter().GetResult();
    }

    private void InitializeCatalogStorage(IServiceProvider provider)
    {
        // Storage routing is installed only after the registry store has created its tables, so
        // path resolution never reaches an uninitialized store.
        Task.Run(async () =>
        {
            RemovableCatalogStorageStore store = provider.GetRequiredService<RemovableCatalogStorageStore>();
            await store.InitializeAsync().ConfigureAwait(false);
            CatalogStoragePathResolver.ConfigureVolumeStorage(
                provider.GetRequiredService<CatalogStorageManagementService>().ResolveRoute,
                store.RegisterOwnedCacheAsync);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Stops reconnection only. The desktop must remain attached while the
    /// main window's forced engine-exit protocol resolves their combined
    /// ownership; disposing the client here would revert to an ordinary close.
    /// </summary>
    internal void StopEngineLaunches()
    {
        engineClient?.StopReconnecting();
    }

    /// <summary>
    /// Repairs only a disconnected attachment before the adapter deliberately
    /// closes it.
    /// </summary>
    internal async Task RestoreExitConnectionAsync()
    {
        DesktopEngineConnection? connection = engineClient;
        if (connection is null)
        {
            return;
        }

        if (!connection.IsConnected)
        {
            // The handshake gets 2 seconds so a dead engine cannot hold up exit; failure is logged
            // at Debug level and exit continues on the old connection.
            using var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                // Windows named pipes are nominally bidirectional, but a
                // half-open write end can report Connected until a handshake
                // or one-way request fails. Treat that as stale so exit can
                // still replace it before resolving the last-desktop question.
                await connection.RestoreExitConnectionAsync(handshake.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[ENGINE] The original connection is unavailable at desktop exit.");
            }
        }
    }

    internal async Task<bool> PrepareForDesktopExitAsync(
        bool forUpdate,
        Action<EngineDesktopExitStatus> report)
    {
        DesktopEngineConnection? connection = engineClient;
        EngineWindowManager? windows = windowManager;
        if (connection is null || windows is null)
        {
            return false;
        }

        // Local work is drained before remote services are torn down, so queued calls still have a
        // live session to complete against.
        await connection.DrainLocalWorkAsync();

        // Stop catalog signalling before releasing process handles. The preparation call then first
        // asks the shared engine, under catalog exclusion, to dispose only repositories with no
        // attached desktop/update owners. Do not dispose those repositories merely because this
        // process is beginning shutdown: a concurrent peer may still need their live SQLite handles
        // before it reconfirms whether this exiting process was truly its last attached desktop.
        engineRemote?.Dispose();

        bool viewsReleased = false;
        try
        {
            EngineDesktopExitResult result;
            // Each pass gets a fresh 5-second budget, so a slow engine is retried indefinitely
            // rather than failing the exit; only the status checks below leave the loop.
            while (true)
            {
                using (var command = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    try
                    {
                        await connection.RestoreExitConnectionAsync(command.Token);
                        // Leases are released once per exit even when the loop repeats after a
                        // reconnect or a Waiting poll, because the flag survives across
                        // iterations.
                        if (!viewsReleased)
                        {
                            await windows.ReleaseDrainedDesktopLeasesAsync(command.Token);
                            viewsReleased = true;
                        }
                        result = await windows.PrepareDesktopExitAsync(forUpdate, command.Token);
                    }
                    catch (IOException) when (!connection.IsConnected && !command.IsCancellationRequested)
                    {
                        // The shared process may miss a lifetime message on a stale pipe. Replacing that exact
                        // connection reestablishes explicit ownership before cleanup's last-viewer decision.
                        await connection.RestoreExitConnectionAsync(command.Token);
                        continue;
                    }
                }

                report(result.Status);
                if (result.Status == EngineDesktopExitStatus.Exiting)
                {
                    break;
                }
                // For an ordinary close, another desktop still holds the engine, so this process
                // exits without waiting for it and reports false.
                if (result.Status is (EngineDesktopExitStatus.WindowClosed or EngineDesktopExitStatus.OtherWindowsOpen) && !forUpdate)
                {
                    return false;
                }
                // An engine restart (policy change or crash) severed this client only after the engine may
                // have accepted work. Leave that work durably queued or recoverable for the replacement
                // engine rather than deadlocking its exit on a delegate that disconnected mid-rendering.
                if (result.Status == EngineDesktopExitStatus.DesktopBusy && connection.SessionWasInterrupted)
                {
                    Log.Warning("[ENGINE] Unconfirmed work after a disconnected desktop session; leaving its leases for process-exit recovery.");
                    return false;
                }

                // Preserve final processing work already accepted from another attached producer until
                // the shared engine reports that its queues have actually drained.
                await Task.Delay(400);
            }

            // The selected replica owns its cleanup; disposing the socket here cannot cancel its drain.
            using EngineExitObservation observation = result.ObserveEngineExit();
            // The connection is disposed before waiting on the observation, and again in the
            // finally block, so Dispose must tolerate being called twice.
            connection.Dispose();

            await observation.WaitForExitAsync(forUpdate).ConfigureAwait(false);
            return true;
        }
        finally
        {
            connection.Dispose();
        }
    }

    // The bootstrapper owns the container and the engine connection; Dispose is idempotent.
    public void Dispose()
    {
        // Interlocked.Exchange makes disposal run at most once, even when it races across threads.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        engineClient?.StopReconnecting();
        // Cancel any deferred catalog preparation before the container disposes its data store; a
        // background connection opened after shutdown would otherwise keep SQLite's files busy.
        catalogStorageShutdown.Cancel();
        // Global resolver hooks are cleared before the container disposes the store they point
        // into, so later path lookups cannot call into disposed objects.
        CatalogStoragePathResolver.ConfigureVolumeStorage(null, null);
        CatalogStoragePathResolver.ConfigureVolumeCacheRoot(null);
        EngineWindowManager? windows = windowManager;
        // Leave the shared engine running. Every desktop that disappears is reflected in its lease count;
        // the process exits when the last one, regardless of whether this was tray Exit or a normal close,
        // unregisters. This is the complete lifetime rule rather than setting-dependent behavior.
        if (windows is not null && (engineClient?.IsConnected ?? false))
        {
            try
            {
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                Task.Run(() => windows.UnregisterAsync(deadline.Token)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // The engine's process-exit lease cleanup is only a safety backstop.
                Log.Debug(ex, "[ENGINE] Could not unregister the desktop window during shutdown.");
            }
            windowManager = null;
        }

        try
        {
            // Even if container disposal throws, the finally block still tears down the remote
            // session and the connection, in that order.
            serviceProvider?.Dispose();
        }
        finally
        {
            serviceProvider = null;
            engineRemote?.Dispose();
            engineRemote = null;
            engineClient?.Dispose();
            engineClient = null;
        }

        catalogStorageShutdown.Dispose();

        // This runs last so that messages logged during teardown are still written.
        Log.CloseAndFlush();
    }

    // --- Logging verbosity bootstrap (reads config.db early for the level switch) ---

    private static AppLoggingVerbosity LoadBootstrapLoggingVerbosity(string settingsDbPath)
    {
        try
        {
            string? storedLoggingVerbosity = LoadBootstrapSetting(settingsDbPath, KeyLoggingVerbosity);
            if (AppLoggingVerbosityExtensions.TryParse(storedLoggingVerbosity, out AppLoggingVerbosity parsedLoggingVerbosity))
            {
                // The explicit verbosity key takes precedence; the legacy boolean key is consulted
                // only when it is missing or cannot be parsed.
                return parsedLoggingVerbosity.Normalize();
            }

            string? storedDebugLoggingValue = LoadBootstrapSetting(settingsDbPath, KeyDebugLoggingEnabled);
            if (bool.TryParse(storedDebugLoggingValue, out bool debugLoggingEnabled))
            {
                // true maps to Debug and false to Quiet; any other stored value falls
                // through to the default.
                return debugLoggingEnabled ? AppLoggingVerbosity.Debug : AppLoggingVerbosity.Quiet;
            }
        }
        catch
        {
            // Keep the default path even when bootstrap settings cannot be read.
        }

        return GetDefaultLoggingVerbosity();
    }

    private static string? LoadBootstrapSetting(string settingsDbPath, string key)
    {
        // A first run with no config.db returns null, so the default verbosity applies without
        // creating the file.
        if (!File.Exists(settingsDbPath))
        {
            return null;
        }

        using var connection = new SqliteConnection($"Data Source={settingsDbPath}");
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT setting_value
FROM app_settings
WHERE setting_key = @Key
LIMIT 1
""";
        command.Parameters.AddWithValue("@Key", key);
        // A missing row, or a value that is not text, yields null.
        return command.ExecuteScalar() as string;
    }

    private static AppLoggingVerbosity GetDefaultLoggingVerbosity()
    {
        return AppLoggingVerbosity.Quiet;
    }
}

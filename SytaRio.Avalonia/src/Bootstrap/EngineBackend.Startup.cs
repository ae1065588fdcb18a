using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using SytaRio.Services;
using SytaRio.Services.Diagnostics;
using SytaRio.Services.Engine;
using SytaRio.Services.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Bootstrap;

internal sealed partial class EngineBackend
{
    /// <summary>
    /// Builds the engine's own container, connects the engine's own session to its server,
    /// registers the remoted services and starts the background work; the ready signal is set
    /// last, or faulted with the error that stopped startup.
    /// </summary>
    private async Task InitializeAsync(CancellationToken serverToken)
    {
        try
        {
            // Either the server stopping or the engine shutting down cancels every startup step
            // below.
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(serverToken, _shutdown.Token);
            var ct = startup.Token;
            // The storage roots and canonicalizer are process-wide settings, applied before the
            // container is built.
            CatalogStoragePathResolver.ConfigureGlobalStorageRoot(_sharedDataPath);
            CatalogStoragePathResolver.ConfigureVolumeCacheRoot(_userDataPath);
            CatalogStoragePathResolver.ConfigureNetworkStorageRoot(null);
            CatalogStoragePathResolver.ConfigurePathCanonicalizer(new MappedDrivePathCanonicalizer());
            ImagingMemoryPolicy.Apply();

            IServiceCollection services = new ServiceCollection();
            services.AddSingleton(new ApplicationStoragePaths(_sharedDataPath, _userDataPath));
            services.AddSytaRioServices(_sharedDataPath, _userDataPath);
            services.AddSytaRioOnnxRuntime();
            services.AddSingleton(CreateStore);
            // The resolved ILibraryService must be a LibraryService, or this cast throws when the
            // service is first resolved.
            services.AddSingleton(sp => new CatalogStorageManagementService(
                sp.GetRequiredService<IMediaVolumeEnumerator>(),
                sp.GetRequiredService<IStorageVolumeResolver>(),
                sp.GetRequiredService<RemovableCatalogStorageStore>(),
                (LibraryService)sp.GetRequiredService<ILibraryService>()));
            // The interface forwards to the concrete singleton, so both resolve to one instance.
            services.AddSingleton<ICatalogStorageManagementService>(sp => sp.GetRequiredService<CatalogStorageManagementService>());
            _provider = services.BuildServiceProvider();

            // The engine's own session: folder leases taken by engine-side work go through the
            // same registry as every desktop's, so they exclude each other.
            var client = await EngineClient.ConnectAsync(EngineEndpoint.GetPipeName(_userDataPath), ct).ConfigureAwait(false);
            _worker = new DesktopEngineConnection(_userDataPath, client);
            CatalogWorkAccess.Configure(new EngineCatalogWorkAccess(_worker, waitForWork: true));

            RegisterServices(_provider);
            await _provider.GetRequiredService<ILicensingService>().InitializeAsync(ct).ConfigureAwait(false);
            await _provider.GetRequiredService<ILibraryService>().InitializeAsync(ct).ConfigureAwait(false);
            // Optional: GetService returns null when the repository isn't registered, and the step
            // is skipped.
            if (_provider.GetService<PortfolioMirrorRepository>() is { } mirror)
                await mirror.InitializeAsync(ct).ConfigureAwait(false);

            var store = _provider.GetRequiredService<RemovableCatalogStorageStore>();
            await store.InitializeAsync(ct).ConfigureAwait(false);
            // Volume routing is handed to the resolver only after the store has finished
            // initializing.
            CatalogStoragePathResolver.ConfigureVolumeStorage(
                _provider.GetRequiredService<CatalogStorageManagementService>().ResolveRoute,
                store.RegisterOwnedCacheAsync);
            ConfigureMountedCatalogUpdates(_provider, store);

            var settings = await _provider.GetRequiredService<INavigationStateService>()
                .GetAiProviderSettingsAsync(ct).ConfigureAwait(false);
            // The settings may be null, in which case a null proxy is applied.
            _provider.GetRequiredService<IHttpProxyConfigurator>().Apply(settings?.Proxy);

            var indexer = _provider.GetRequiredService<IIdleIndexerService>();
            // Runs before Start, so indexing begins from normalized search states.
            await indexer.NormalizeSearchStatesOnStartupAsync(ct).ConfigureAwait(false);
            indexer.Start();
            _provider.GetRequiredService<IAttributionQueueService>().Start();
            _provider.GetRequiredService<ProcessMemoryMonitor>().Start();
            // Set only after every background service has started.
            _ready.TrySetResult();
            Log.Information("[ENGINE] Engine services are ready.");
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested || serverToken.IsCancellationRequested)
        {
            // Only cancellation from shutdown or the server token reports as cancelled; any other
            // OperationCanceledException faults the signal below.
            _ready.TrySetCanceled();
        }
        catch (Exception error)
        {
            Log.Error(error, "[ENGINE] Engine startup failed.");
            _ready.TrySetException(error);
        }
    }
}

/*
 * Hosts the engine side of the desktop app: it owns a service provider and answers RPC calls by
 * routing them through an EngineRpcDispatcher. DispatchAsync holds every request until the _ready
 * signal completes. It handles a few engine/ methods itself and wraps catalog-changing calls in a
 * per-session work-access scope tied to the worker connection; everything else is forwarded.
 * Mounted-media changes are serialized through a semaphore and tracked in _mountedWork so disposal
 * can wait for them. Licensing starts at most once, on request, and DisposeAsync tears everything
 * down in a fixed order.
 */
using System.Text.Json;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.Diagnostics;
using SytaRio.Services.Engine;
using SytaRio.Services.EngineRemote;
using SytaRio.Services.Licensing;
using SytaRio.Services.Trial;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Bootstrap;

internal sealed partial class EngineBackend(string userDataPath, string sharedDataPath) : IAsyncDisposable
{
    /// <summary>
    /// Caps each RPC message at 16 * 1024 * 1024 = 16,777,216 bytes; the value is handed to the
    /// dispatcher.
    /// </summary>
    private const int MaximumMessageBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Upper bound for folderPaths in engine/prepareWork: 1024 paths are accepted, 1025 throw
    /// ArgumentException.
    /// </summary>
    private const int MaximumLeaseFolderPaths = 1024;

    private readonly string _userDataPath = userDataPath;
    private readonly string _sharedDataPath = sharedDataPath;
    /// <summary>
    /// DispatchAsync awaits this gate and HasActiveWorkAsync checks it;
    /// RunContinuationsAsynchronously keeps waiting requests from running inline on the thread that
    /// completes it.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly EngineRpcDispatcher _dispatcher = new(MaximumMessageBytes);
    private readonly CancellationTokenSource _shutdown = new();
    private ServiceProvider? _provider;
    private DesktopEngineConnection? _worker;
    private Task? _startup;
    private Task? _licensing;
    /// <summary>
    /// These ints are used through Interlocked as 0/1 flags: _workCheckFailed throttles logging,
    /// _disposed makes DisposeAsync run once, and _licensingStarted makes licensing start once.
    /// </summary>
    private int _workCheckFailed;
    private int _disposed;
    private int _licensingStarted;
    /// <summary>
    /// Guards _mountedWork, because media events add to it, continuations remove from it, and
    /// DisposeAsync copies it.
    /// </summary>
    private readonly object _mountedGate = new();
    private readonly HashSet<Task> _mountedWork = [];
    private IRemovableMediaMonitor? _mediaMonitor;
    /// <summary>
    /// The handlers are kept in fields so DisposeAsync can unsubscribe the very same delegate
    /// instances from the monitor.
    /// </summary>
    private EventHandler? _snapshotReady;
    private EventHandler<MediaVolumesChangedEventArgs>? _volumesChanged;

    public Task StartAsync(CancellationToken serverToken)
    {
        // The startup task is kept so DisposeAsync can await it; the caller returns at once, and
        // requests wait on _ready instead.
        _startup = InitializeAsync(serverToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registers one resolved instance per service interface with the dispatcher, so forwarded
    /// calls can be routed to it.
    /// </summary>
    private void RegisterServices(IServiceProvider services)
    {
        _dispatcher.Register(services.GetRequiredService<ILibraryService>());
        _dispatcher.Register(services.GetRequiredService<INavigationStateService>());
        _dispatcher.Register(services.GetRequiredService<IAttributionQueueService>());
        _dispatcher.Register(services.GetRequiredService<IAiJobQueueService>());
        _dispatcher.Register(services.GetRequiredService<IAiJobStorageService>());
        _dispatcher.Register(services.GetRequiredService<IIdleIndexerService>());
        _dispatcher.Register(services.GetRequiredService<IOperationRecoveryService>());
        _dispatcher.Register(services.GetRequiredService<ICatalogStorageManagementService>());
        _dispatcher.Register(services.GetRequiredService<ISearchIndexService>());
        _dispatcher.Register(services.GetRequiredService<IStorageVolumeResolver>());
        _dispatcher.Register(services.GetRequiredService<ILicensingService>());
        _dispatcher.Register(services.GetRequiredService<ITrialService>());
        _dispatcher.Register(services.GetRequiredService<IMediaVolumeEnumerator>());
        _dispatcher.Register(services.GetRequiredService<IImageAttributionService>());
        _dispatcher.Register(services.GetRequiredService<IMediaAttributionService>());
        _dispatcher.Register(services.GetRequiredService<IGeoPlaceResolverService>());
    }

    public async Task<JsonElement> DispatchAsync(EngineRequestContext context, string method, JsonElement arguments, CancellationToken ct)
    {
        // Every request, including engine/ready, waits here until readiness is signalled or ct is
        // cancelled; if _ready faulted, the fault is rethrown.
        await _ready.Task.WaitAsync(ct).ConfigureAwait(false);
        if (method == "engine/ready")
            return JsonSerializer.SerializeToElement(new { ready = true, applicationBuildId = typeof(Program).Module.ModuleVersionId });
        if (method == "engine/startLicensing")
        {
            // Exchange returns the old value, so only the first call sees 0 and starts
            // maintenance; later calls just get an empty object back.
            if (Interlocked.Exchange(ref _licensingStarted, 1) == 0)
                _licensing = MaintainLicensingAsync();
            return JsonSerializer.SerializeToElement(new { });
        }
        if (method == "engine/prepareWork")
        {
            // A missing folderPaths property makes GetProperty throw; a JSON null deserializes to
            // null and raises the ArgumentException.
            var folderPaths = JsonSerializer.Deserialize<string[]>(arguments.GetProperty("folderPaths"))
                ?? throw new ArgumentException("Work folders are required.");
            if (folderPaths.Length > MaximumLeaseFolderPaths)
                throw new ArgumentException("Too many work folders.");
            var indexer = _provider!.GetRequiredService<IIdleIndexerService>();
            var snapshot = await indexer.GetSnapshotAsync(ct).ConfigureAwait(false);
            // The indexer's current folder wins; the search-rebuild catalog path is used only when
            // no folder is being indexed.
            var workingFolder = snapshot.CurrentFolderPath ?? snapshot.CurrentSearchRebuildCatalogPath;
            // includeDescendants defaults to false when the property is absent; GetBoolean throws
            // if it is present but not a boolean.
            var includesDescendants = arguments.TryGetProperty("includeDescendants", out var descendants)
                && descendants.GetBoolean();
            // With includeDescendants the overlap test is used, otherwise the exact-match test; if
            // any requested folder passes, indexing stops for the working folder's tree.
            if (workingFolder is not null && folderPaths.Any(folder => includesDescendants
                ? EngineEndpoint.CatalogDirectoriesOverlap(workingFolder, folder)
                : EngineEndpoint.CatalogDirectoriesMatch(workingFolder, folder)))
            {
                await indexer.StopWorkForFolderTreeAsync(workingFolder, ct).ConfigureAwait(false);
            }
            return JsonSerializer.SerializeToElement(new { });
        }
        // Lifecycle calls are acknowledged with a null result and no events, and never reach the
        // dispatcher or the services.
        if (IsLifecycleMethod(method))
            return JsonSerializer.SerializeToElement(new { result = (object?)null, events = Array.Empty<object>() });
        if (method.StartsWith(nameof(ILibraryService) + '/', StringComparison.Ordinal)
            || method.StartsWith(nameof(IOperationRecoveryService) + '/', StringComparison.Ordinal)
            || method.StartsWith(nameof(ICatalogStorageManagementService) + '/', StringComparison.Ordinal)
            || method.StartsWith(nameof(IAttributionQueueService) + "/ApproveItemAsync(", StringComparison.Ordinal))
        {
            // A claim is used only when the property is a string that parses as a GUID; anything
            // else counts as no claim.
            Guid? transferClaimId = arguments.TryGetProperty("transferClaimId", out var transferElement)
                && transferElement.ValueKind == JsonValueKind.String
                && transferElement.TryGetGuid(out var parsedTransferId)
                    ? parsedTransferId : null;
            // For the length of this dispatch, the using scope installs work access for this
            // session over _worker, so _worker must already be set.
            using var access = CatalogWorkAccess.UseProvider(new EngineCatalogWorkAccess(
                _worker!, context.SessionId, transferClaimId: transferClaimId));
            return await _dispatcher.DispatchAsync(context.SessionId, method, arguments, ct).ConfigureAwait(false);
        }
        var result = await _dispatcher.DispatchAsync(context.SessionId, method, arguments, ct).ConfigureAwait(false);
        // Proxy changes affect every engine-side client immediately, not only the window that asked.
        if (method.StartsWith(nameof(INavigationStateService) + "/SaveAiProviderSettingsAsync(", StringComparison.Ordinal))
        {
            // Re-reads the saved settings instead of parsing the arguments, then applies the
            // proxy, which may be null, after the save has returned.
            var settings = await _provider!.GetRequiredService<INavigationStateService>()
                .GetAiProviderSettingsAsync(ct).ConfigureAwait(false);
            _provider!.GetRequiredService<IHttpProxyConfigurator>().Apply(settings?.Proxy);
        }
        return result;
    }

    /// <summary>
    /// Failures are logged instead of thrown, so awaiting _licensing in DisposeAsync does not
    /// throw.
    /// </summary>
    private async Task MaintainLicensingAsync()
    {
        try
        {
            var lifecycle = _provider!.GetRequiredService<LicensingStartupCoordinator>();
            await lifecycle.RunStartupAsync(null, _shutdown.Token).ConfigureAwait(false);
            lifecycle.StartBackgroundMaintenance(null);
        }
        catch (Exception error) { Log.Warning(error, "[ENGINE] Could not start licensing maintenance."); }
    }

    /// <summary>
    /// Subscribes to removable-media events and re-validates mounted catalogs on each one; the
    /// one-slot semaphore lets only one revalidation run at a time.
    /// </summary>
    private void ConfigureMountedCatalogUpdates(IServiceProvider services, RemovableCatalogStorageStore store)
    {
        var library = (LibraryService)services.GetRequiredService<ILibraryService>();
        var search = services.GetRequiredService<ISearchIndexService>();
        var monitor = services.GetRequiredService<IRemovableMediaMonitor>();
        var changes = new SemaphoreSlim(1, 1);
        _mediaMonitor = monitor;
        async Task RevalidateAsync(IReadOnlyList<MediaVolume> volumes)
        {
            try
            {
                // Waiting with _shutdown lets disposal cancel queued revalidations; if the wait is
                // cancelled, the inner finally is skipped because the slot was never taken.
                await changes.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                try
                {
                    // Volumes without a mounted id are dropped and duplicate ids are removed
                    // before the ids go to the store.
                    var mountedVolumeIds = volumes
                        .Select(volume => volume.MountedVolumeId)
                        .OfType<string>()
                        .Distinct()
                        .ToArray();
                    await store.ObserveAsync(mountedVolumeIds, _shutdown.Token).ConfigureAwait(false);
                    var rebound = await library.RebindMountedCatalogsAsync(volumes, search, _shutdown.Token)
                        .ConfigureAwait(false);
                    // Each catalog returned by the rebind is announced to the indexer in turn, in
                    // the order it was returned.
                    foreach (var catalogId in rebound)
                    {
                        await services.GetRequiredService<IIdleIndexerService>()
                            .NotifyMediaCatalogMountedAsync(catalogId, _shutdown.Token).ConfigureAwait(false);
                    }
                }
                finally { changes.Release(); }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
            catch (Exception error) { Log.Warning(error, "[ENGINE] Could not refresh mounted catalogs."); }
        }
        void Configure()
        {
            lock (_mountedGate)
            {
                // Checked under the lock: DisposeAsync cancels before copying _mountedWork under
                // the same lock, so no work is added after that copy.
                if (_shutdown.IsCancellationRequested) return;
                // Volumes are read from the monitor at event time, not taken from the event
                // arguments.
                var work = RevalidateAsync(monitor.CurrentVolumes);
                _mountedWork.Add(work);
                // Removes the task when it finishes, so the set holds only running work; if it
                // already finished, the continuation runs inline and re-enters the lock, which
                // Monitor allows.
                _ = work.ContinueWith(
                    completed =>
                    {
                        lock (_mountedGate) _mountedWork.Remove(completed);
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
        _snapshotReady = (_, _) => Configure();
        _volumesChanged = (_, _) => Configure();
        monitor.SnapshotReady += _snapshotReady;
        monitor.VolumesChanged += _volumesChanged;
    }

    /// <summary>
    /// Matches the interface name, method name and opening parenthesis, so every overload of a
    /// listed method matches.
    /// </summary>
    private static bool IsLifecycleMethod(string method)
        => method.StartsWith(nameof(IIdleIndexerService) + "/NormalizeSearchStatesOnStartupAsync(", StringComparison.Ordinal)
            || method.StartsWith(nameof(IIdleIndexerService) + "/StopAsync(", StringComparison.Ordinal)
            || method.StartsWith(nameof(IIdleIndexerService) + "/RequestGracefulStop(", StringComparison.Ordinal)
            || method.StartsWith(nameof(IAttributionQueueService) + "/StopAsync(", StringComparison.Ordinal)
            || method.StartsWith(nameof(IAiJobQueueService) + "/StopAsync(", StringComparison.Ordinal);
    public void RemoveSession(Guid sessionId) => _dispatcher.RemoveSession(sessionId);

    public void RequestGracefulStop()
    {
        // Does nothing until the provider exists.
        _provider?.GetRequiredService<IIdleIndexerService>().RequestGracefulStop();
    }

    public async Task<bool> HasActiveWorkAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Before startup finishes, work is reported as active so a shutdown poller keeps waiting;
        // a failed or cancelled startup reports no work.
        if (!_ready.Task.IsCompleted) return true;
        if (!_ready.Task.IsCompletedSuccessfully) return false;
        try
        {
            var provider = _provider!;
            // Casts to the concrete types to reach IsBusy and the attribution queue's active-job
            // check.
            var active = ((IdleIndexerService)provider.GetRequiredService<IIdleIndexerService>()).IsBusy;
            active = active || await provider.GetRequiredService<AttributionQueueService>()
                .HasActiveJobsAsync(ct).ConfigureAwait(false);
            // A successful check resets the flag so the next failure is logged again.
            Interlocked.Exchange(ref _workCheckFailed, 0);
            return active;
        }
        catch (Exception error) when (!ct.IsCancellationRequested)
        {
            // Do not let shutdown polling turn a persistent backend fault into a log flood.
            if (Interlocked.Exchange(ref _workCheckFailed, 1) == 0)
                Log.Warning(error, "[ENGINE] Could not check background work before shutdown.");
            // When the check fails, work is assumed to be active.
            return true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call runs the shutdown sequence; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // Cancelling first ends queued revalidations and licensing startup before they are
            // awaited below.
            _shutdown.Cancel();
            _worker?.Dispose();
            // A faulted startup task rethrows here and ends disposal at this point.
            if (_startup is not null) await _startup.ConfigureAwait(false);
            if (_mediaMonitor is not null)
            {
                // Unsubscribing before disposing the monitor stops new revalidations from being
                // queued.
                _mediaMonitor.SnapshotReady -= _snapshotReady;
                _mediaMonitor.VolumesChanged -= _volumesChanged;
                ((IDisposable)_mediaMonitor).Dispose();
            }
            Task[] pending;
            // Copied under the lock because continuations remove finished tasks concurrently.
            lock (_mountedGate) pending = [.. _mountedWork];
            await Task.WhenAll(pending).ConfigureAwait(false);
            if (_licensing is not null) await _licensing.ConfigureAwait(false);
            if (_provider is not null)
            {
                // Stops use CancellationToken.None so they run to completion even though _shutdown
                // is already cancelled; all three finish before the provider is disposed.
                await _provider.GetRequiredService<IIdleIndexerService>().StopAsync(CancellationToken.None).ConfigureAwait(false);
                await _provider.GetRequiredService<IAttributionQueueService>().StopAsync(CancellationToken.None).ConfigureAwait(false);
                await _provider.GetRequiredService<ProcessMemoryMonitor>().StopAsync().ConfigureAwait(false);
                await _provider.DisposeAsync().ConfigureAwait(false);
            }
            _dispatcher.Dispose();
            _worker?.Dispose();
            _shutdown.Dispose();
        }
    }

    /// <summary>
    /// The registry and shared config live under the shared data folder and the per-user config
    /// under the user data folder; the provider parameter is ignored.
    /// </summary>
    private RemovableCatalogStorageStore CreateStore(IServiceProvider _)
        => new(
            Path.Combine(_sharedDataPath, "catalog_registry.db"),
            CatalogStoragePathResolver.VolumeCacheRoot,
            null,
            Path.Combine(_sharedDataPath, "config.db"),
            Path.Combine(_userDataPath, "config.db"));
}

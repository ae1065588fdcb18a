/*
 * Runs catalog maintenance in the background while the user is idle, and exposes methods to
 * control and query it. Those methods toggle indexing globally or per folder, manage excluded
 * folders, queue search-index rebuilds and force a folder reindex, and they persist their changes
 * through the library service. Start launches a loop on the thread pool. On each timer tick the
 * loop checks the graceful-stop flag, the stored enabled setting, catalog readiness and idleness,
 * and only then calls RunNextCatalogAsync. Fields describing the current work are read and written
 * under _stateLock. _runLock lets only one holder run a catalog at a time. Callers wait on
 * _currentWorkCompletion to learn when the current work has finished.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SytaRio.Services;

public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    /// <summary>
    /// Setting names used with the library service; the enabled flag is written as the text "true"
    /// or "false".
    /// </summary>
    private const string KeyEnabled = "idle_indexer_enabled";
    private const string KeyResourceStates = "idle_indexer_resource_states";
    private const string KeyLastOpenedFolder = "last_opened_folder_path";
    private const int DeviceMapFoldersPerCycle = 64;
    private const int VisualFingerprintBackfillBatchSize = 8;
    private const int VisualFingerprintBackfillProbeCatalogLimit = 6;
    private const int ContentHashBackfillBatchSize = 4;
    private const int ContentHashBackfillProbeCatalogLimit = 6;
    private const int MetadataBaselineBatchSize = 16;
    private const int MetadataBaselineProbeCatalogLimit = 6;
    private const int VersionSweepCatalogsPerPass = 8;
    private const double MinimumImageShare = 0.30;
    /// <summary>
    /// These three services come from optional constructor parameters, so each may be null.
    /// </summary>
    private readonly IFileHashService? _fileHashService;
    private readonly IMetadataBaselineService? _metadataBaselineService;
    private readonly IArchiveVersionCleanupService? _archiveVersionCleanupService;
    /// <summary>
    /// These start at DateTime.MinValue, the earliest representable time, until something assigns
    /// them.
    /// </summary>
    private DateTime _lastContentHashBackfillUtc = DateTime.MinValue;
    private DateTime _lastMetadataBaselineUtc = DateTime.MinValue;
    private DateTime _lastVersionSweepUtc = DateTime.MinValue;
    private int _nextVersionSweepIndex;
    private readonly ILibraryService _libraryService;
    private readonly ICatalogService _catalogService;
    private readonly IThumbnailService _thumbnailService;
    private readonly IFileMetadataService _fileMetadataService;
    private readonly IVisualFingerprintService _visualFingerprintService;
    private readonly SearchIndexRebuildJob _searchIndexRebuildJob;
    private readonly ISearchIndexService _searchIndexService;
    private readonly IDiscoveryService _discoveryService;
    private readonly IProgressReportingService _progressReportingService;
    private readonly ILogger<IdleIndexerService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Created with a count of 1, so only one caller holds it at a time. ReindexFolderNowAsync
    /// waits on it before processing a catalog.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);
    /// <summary>
    /// Guards _isBusy, _isEnabled, the current-work fields and _currentWorkCompletion, so readers
    /// see them in a consistent state.
    /// </summary>
    private readonly Lock _stateLock = new();
    private readonly string _logPath;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// Its token drives LoopAsync. StopAsync and Dispose cancel it, which ends the loop.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Keyed by catalog id. NormalizeSearchStatesOnStartupAsync treats an entry here as a build
    /// that is still in progress.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, SearchIndexProgressState> _searchIndexProgressByCatalog = new();
    /// <summary>
    /// Uses an ordinal comparer, so paths that differ only in letter case are separate keys.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _mapKeySpellingByPath = new(StringComparer.Ordinal);
    private Task? _loopTask;
    private bool _isEnabled = true;
    private bool _isBusy;
    private bool _isCurrentCatalogScanActive;
    /// <summary>
    /// Volatile so the loop thread sees a value set from another thread without taking a lock.
    /// </summary>
    private volatile bool _gracefulStopRequested;
    private CancellationTokenSource? _currentWorkCts;
    private CatalogService? _currentCatalogService;
    private IdleIndexerWorkKind _currentWorkKind;
    private string? _currentFolderPath;
    private string? _currentSearchRebuildCatalogPath;
    /// <summary>
    /// Replaced with a fresh TaskCompletionSource when a manual run begins and completed in a
    /// finally, so waiters learn when that run ends.
    /// </summary>
    private TaskCompletionSource<bool> _currentWorkCompletion = CreateCompletedSignal();
    private DateTime? _lastCycleUtc;

    /// <summary>
    /// Win32 GetLastInputInfo fills the struct with the tick count of the last keyboard or mouse
    /// input. It is marked Windows-only.
    /// </summary>
    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);

    /// <summary>
    /// Win32 GetForegroundWindow returns the handle of the window the user is working in.
    /// </summary>
    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Win32 GetWindowThreadProcessId returns the thread id and, through the out parameter, the
    /// process id that own a window handle.
    /// </summary>
    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// The last three services are optional. The log file is placed in appDataPath, and the catalog
    /// service events hooked here are unhooked in Dispose.
    /// </summary>
    public IdleIndexerService(
        ILibraryService libraryService,
        ICatalogService catalogService,
        IThumbnailService thumbnailService,
        IFileMetadataService fileMetadataService,
        IVisualFingerprintService visualFingerprintService,
        SearchIndexRebuildJob searchIndexRebuildJob,
        ISearchIndexService searchIndexService,
        IDiscoveryService discoveryService,
        IProgressReportingService progressReportingService,
        ILogger<IdleIndexerService> logger,
        ILoggerFactory loggerFactory,
        string appDataPath,
        IFileHashService? fileHashService = null,
        IMetadataBaselineService? metadataBaselineService = null,
        IArchiveVersionCleanupService? archiveVersionCleanupService = null)
    {
        _fileHashService = fileHashService;
        _metadataBaselineService = metadataBaselineService;
        _archiveVersionCleanupService = archiveVersionCleanupService;
        _libraryService = libraryService;
        _catalogService = catalogService;
        _thumbnailService = thumbnailService;
        _fileMetadataService = fileMetadataService;
        _visualFingerprintService = visualFingerprintService;
        _searchIndexRebuildJob = searchIndexRebuildJob;
        _searchIndexService = searchIndexService;
        _discoveryService = discoveryService;
        _progressReportingService = progressReportingService;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _logPath = Path.Combine(appDataPath, "idle-indexer.log");

        // While subscribed, the catalog service holds a reference to this instance until Dispose
        // removes the handlers.
        _catalogService.CurrentChanged += CatalogService_CurrentChanged;
        _catalogService.ScanProgress += CatalogService_ScanProgress;
    }

    public bool IsBusy
    {
        // EnterScope releases the lock when the scope is disposed at the end of the statement,
        // even if the read throws.
        get { using (_stateLock.EnterScope()) return _isBusy; }
    }

    public event EventHandler? StateChanged;

    public void Start()
    {
        // A repeated Start leaves the existing loop in place instead of starting a second one.
        if (_loopTask != null) return;
        // Passes the lifetime token, so cancelling _lifetimeCts is what ends this loop.
        _loopTask = Task.Run(() => LoopAsync(_lifetimeCts.Token));
        _loopTask.Observe(_logger, "Idle indexer loop");
    }

    public void RequestGracefulStop()
    {
        // LoopAsync reads this flag only after a timer tick and then breaks. Work that is already
        // running is left to complete.
        _gracefulStopRequested = true;
        // Do NOT cancel _currentWorkCts — let the current catalog finish its batch naturally.
    }

    public async Task WaitForCurrentWorkAsync(CancellationToken ct = default)
    {
        Task signal;
        // The task is captured under the lock, so the caller waits for the work that was current
        // at call time even if a new signal is installed later.
        using (_stateLock.EnterScope()) signal = _currentWorkCompletion.Task;
        // The token cancels only this wait, not the background work.
        await signal.WaitAsync(ct);
    }

    public async Task StopWorkForFolderTreeAsync(string folderPath, CancellationToken ct = default)
    {
        string normalizedPath = NormalizePath(folderPath);
        Task waitForCurrent;
        bool shouldCancel;

        using (_stateLock.EnterScope())
        {
            string? currentPath = _currentFolderPath;
            waitForCurrent = _currentWorkCompletion.Task;
            // No current folder means no work is tied to a path, so nothing is cancelled.
            // Otherwise the current folder is compared against the requested tree with
            // IsSameOrDescendantPath.
            shouldCancel = currentPath != null &&
                           IsSameOrDescendantPath(currentPath, normalizedPath);
        }

        if (!shouldCancel) return;

        RuntimeLogger.Log(_loggerFactory, "idle-indexer", $"Yielding background work for selected folder tree: {normalizedPath}");
        await WriteLogAsync($"Yielding background work for selected folder tree: {normalizedPath}").ConfigureAwait(false);
        // Cancels first, then awaits the signal captured before cancelling, so the method returns
        // once that particular work has stopped.
        CancelCurrentWork();
        await waitForCurrent.WaitAsync(ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Cancels before checking _loopTask, so a service that was never started still ends up in
        // the cancelled state.
        _lifetimeCts.Cancel();
        if (_loopTask == null) return;
        // LoopAsync catches OperationCanceledException, so this wait finishes normally after
        // cancellation.
        await _loopTask.WaitAsync(ct).ConfigureAwait(false);
    }

    public async Task<IdleIndexerSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        // Reads the stored setting rather than the cached field, and copies it into _isEnabled
        // below.
        bool enabled = await LoadEnabledAsync(ct);
        bool isBusy;
        IdleIndexerWorkKind currentWorkKind;
        string? currentFolderPath;
        string? currentSearchRebuildCatalogPath;
        DateTime? lastCycleUtc;
        // All fields are copied in one locked section, so the snapshot never mixes values from two
        // different work items.
        lock (_stateLock)
        {
            _isEnabled = enabled;
            isBusy = _isBusy;
            currentWorkKind = _currentWorkKind;
            currentFolderPath = _currentFolderPath;
            currentSearchRebuildCatalogPath = _currentSearchRebuildCatalogPath;
            lastCycleUtc = _lastCycleUtc;
        }

        // The snapshot lists every catalog, suppressed ones included.
        var resources = await LoadMergedResourcesAsync(ct, includeSuppressedCatalogs: true);
        // The rebuild-all flag and its start time come from the library service, not from
        // in-memory state.
        var rebuildState = await _libraryService.GetSearchRebuildStateAsync(ct);
        return new IdleIndexerSnapshot
        {
            IsEnabled = enabled,
            IsBusy = isBusy,
            CurrentWorkKind = currentWorkKind,
            CurrentFolderPath = currentFolderPath,
            CurrentSearchRebuildCatalogPath = currentSearchRebuildCatalogPath,
            LastCycleUtc = lastCycleUtc,
            RebuildAllActive = rebuildState.RebuildAllActive,
            RebuildAllStartedUtc = rebuildState.StartedUtc,
            Resources = resources
        };
    }

    /// <summary>
    /// Persists first, then updates the cached flag, then notifies, so listeners that read the
    /// setting see the new value.
    /// </summary>
    public async Task SetEnabledAsync(bool isEnabled, CancellationToken ct = default)
    {
        await _libraryService.SetSettingAsync(KeyEnabled, isEnabled ? "true" : "false", ct);
        lock (_stateLock)
        {
            _isEnabled = isEnabled;
        }

        RaiseStateChanged();
        await WriteLogAsync($"Global state changed: enabled={isEnabled}");
    }

    public async Task SetResourceEnabledAsync(string folderPath, bool isEnabled, CancellationToken ct = default)
    {
        // A blank path returns without error and without changing anything.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        string normalizedPath = NormalizePath(folderPath);
        var states = await LoadStatesAsync(ct);

        // Matches case-insensitively. When no entry matches, a new entry is created and appended,
        // so each call leaves exactly one matching state in the list.
        var state = states.FirstOrDefault(item =>
            string.Equals(item.FolderPath, normalizedPath, StringComparison.OrdinalIgnoreCase));

        if (state == null)
        {
            state = new IdleIndexerResourceStatePersisted { FolderPath = normalizedPath };
            states.Add(state);
        }

        // Setting the flag either way also clears any recorded disable reason, disable time and
        // last error.
        state.IsEnabled = isEnabled;
        state.DisabledReason = null;
        state.DisabledAtUtc = null;
        state.LastError = null;
        // The whole list is written back, not only the entry that changed.
        await SaveStatesAsync(states, ct);
        RaiseStateChanged();
        await WriteLogAsync($"Resource state changed: path={normalizedPath}, enabled={isEnabled}");
    }

    public Task<IReadOnlyList<ExcludedFolderRecord>> GetExcludedFoldersAsync(CancellationToken ct = default)
    {
        return _libraryService.GetExcludedFoldersAsync(ct);
    }

    public async Task<ExcludedFolderImpact> GetExcludeFolderImpactAsync(string folderPath, CancellationToken ct = default)
    {
        // The requested path and every excluded path are normalized the same way before
        // IsPathExcluded compares them.
        var normalizedPath = NormalizePath(folderPath);
        var excludedFolders = await _libraryService.GetExcludedFoldersAsync(ct);
        var excludedPaths = excludedFolders
            .Select(item => NormalizePath(item.Path))
            .ToArray();
        // The catalog is found by comparing normalized folder paths case-insensitively. No match
        // leaves CatalogId and the database path null.
        var catalog = (await _libraryService.GetCatalogsAsync(ct))
            .FirstOrDefault(item => string.Equals(NormalizePath(item.FolderPath), normalizedPath, StringComparison.OrdinalIgnoreCase));

        return new ExcludedFolderImpact
        {
            Path = normalizedPath,
            IsAlreadyExcluded = IsPathExcluded(normalizedPath, excludedPaths),
            IsIndexedCatalog = catalog != null,
            CatalogId = catalog?.CatalogId,
            CatalogDatabasePath = catalog?.DbPath
        };
    }

    public async Task AddExcludedFolderAsync(string folderPath, bool removeIndexedCatalog, CancellationToken ct = default)
    {
        // The exclusion is recorded even when removeIndexedCatalog is false or the folder has no
        // catalog.
        var impact = await GetExcludeFolderImpactAsync(folderPath, ct);
        await _libraryService.AddExcludedFolderAsync(impact.Path, ct);

        if (impact.IsIndexedCatalog && removeIndexedCatalog)
        {
            if (impact.CatalogId.HasValue)
            {
                // Order matters: search-index entries go first, then the catalog registration,
                // then the database files on disk.
                await _searchIndexService.DeleteCatalogAsync(impact.CatalogId.Value, ct);
                await _libraryService.RemoveCatalogAsync(impact.Path, ct);
                if (!string.IsNullOrWhiteSpace(impact.CatalogDatabasePath))
                {
                    try
                    {
                        var dbPath = Path.GetFullPath(impact.CatalogDatabasePath);
                        DeleteIfExists(dbPath);
                        // SQLite's write-ahead-log mode keeps the -wal and -shm files beside the
                        // database, so they are deleted along with it.
                        DeleteIfExists(dbPath + "-wal");
                        DeleteIfExists(dbPath + "-shm");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete catalog database for excluded folder {FolderPath}", impact.Path);
                        await WriteLogAsync($"Excluded folder cleanup warning: path={impact.Path}, dbDeleteFailed={ex.Message}");
                    }
                }
            }
        }

        RaiseStateChanged();
        // The logged flag is true only when a catalog existed and removal was requested.
        await WriteLogAsync($"Excluded folder added: path={impact.Path}, removedIndexedCatalog={impact.IsIndexedCatalog && removeIndexedCatalog}");
    }

    public async Task RemoveExcludedFolderAsync(string folderPath, CancellationToken ct = default)
    {
        string normalizedPath = NormalizePath(folderPath);
        await _libraryService.RemoveExcludedFolderAsync(normalizedPath, ct);
        RaiseStateChanged();
        await WriteLogAsync($"Excluded folder removed: path={normalizedPath}");
    }

    /// <summary>
    /// A catalog stuck in Building with no entry in _searchIndexProgressByCatalog is reset to
    /// Missing, keeping its LastBuiltUtc and version. For example, catalogs in the states Building,
    /// Failed and Ready give buildingNormalized=1 and pending=2.
    /// </summary>
    public async Task NormalizeSearchStatesOnStartupAsync(CancellationToken ct = default)
    {
        var catalogs = await _libraryService.GetCatalogsAsync(ct);
        if (catalogs.Count == 0)
        {
            await WriteLogAsync("Search state startup normalization skipped: no catalogs registered.");
            return;
        }

        int pendingCount = 0;
        int normalizedBuildingCount = 0;
        foreach (var catalog in catalogs)
        {
            // Cancellation is checked once per catalog, so a long list can be abandoned partway
            // through.
            ct.ThrowIfCancellationRequested();
            CatalogSearchStateRecord state = await _libraryService.EnsureCatalogSearchStateAsync(catalog.CatalogId, ct);
            bool hasActiveProgress = _searchIndexProgressByCatalog.ContainsKey(catalog.CatalogId);

            if (state.SearchIndexState == CatalogSearchIndexState.Building && !hasActiveProgress)
            {
                await _libraryService.SetCatalogSearchStateAsync(
                    catalog.CatalogId,
                    CatalogSearchIndexState.Missing,
                    state.LastBuiltUtc,
                    state.SearchIndexVersion,
                    ct);
                normalizedBuildingCount++;
                pendingCount++;
                // The continue stops a reset catalog from being counted a second time by the
                // Missing/Failed check below.
                continue;
            }

            if (state.SearchIndexState is CatalogSearchIndexState.Missing or CatalogSearchIndexState.Failed)
            {
                pendingCount++;
            }
        }

        RaiseStateChanged();
        await WriteLogAsync($"Search state startup normalization completed: catalogs={catalogs.Count}, pending={pendingCount}, buildingNormalized={normalizedBuildingCount}");
    }

    public async Task ScheduleSearchIndexRebuild(string catalogId, CancellationToken ct = default)
    {
        // A blank id and a non-GUID id each throw ArgumentException. An unknown or
        // already-building catalog is only logged and returns.
        if (string.IsNullOrWhiteSpace(catalogId))
        {
            throw new ArgumentException("Catalog id is required.", nameof(catalogId));
        }

        if (!Guid.TryParse(catalogId, out var parsedCatalogId))
        {
            throw new ArgumentException("Catalog id must be a valid GUID.", nameof(catalogId));
        }

        var catalogs = await _libraryService.GetCatalogsAsync(ct);
        if (!catalogs.Any(catalog => catalog.CatalogId == parsedCatalogId))
        {
            await WriteLogAsync($"Search index rebuild ignored: catalog not found, catalogId={parsedCatalogId}");
            return;
        }

        // The rebuild-all state only chooses the log wording; the catalog is marked Missing either
        // way.
        var rebuildState = await _libraryService.GetSearchRebuildStateAsync(ct);

        var state = await _libraryService.EnsureCatalogSearchStateAsync(parsedCatalogId, ct);
        if (state.SearchIndexState == CatalogSearchIndexState.Building)
        {
            await WriteLogAsync($"Search index rebuild ignored: catalog already building, catalogId={parsedCatalogId}");
            return;
        }

        // Marking the catalog Missing is what queues it. Because the version argument is skipped
        // through the named ct, it takes its parameter default.
        await _libraryService.SetCatalogSearchStateAsync(
            parsedCatalogId,
            CatalogSearchIndexState.Missing,
            state.LastBuiltUtc,
            ct: ct);
        RaiseStateChanged();
        await WriteLogAsync(rebuildState.RebuildAllActive
            ? $"Search index rebuild merged into DB state during rebuild-all: catalogId={parsedCatalogId}"
            : $"Search index rebuild scheduled via DB state: catalogId={parsedCatalogId}");
    }

    public async Task StartRebuildAllSearchIndexesAsync(CancellationToken ct = default)
    {
        var catalogs = await _libraryService.GetCatalogsAsync(ct);
        if (catalogs.Count == 0)
        {
            // With no catalogs, listeners are still notified so any UI waiting on this call
            // refreshes.
            RaiseStateChanged();
            await WriteLogAsync("Search rebuild-all ignored: no catalogs registered.");
            return;
        }

        var rebuildState = await _libraryService.GetSearchRebuildStateAsync(ct);
        // If rebuild-all is already active, this returns after notifying and does not restart it
        // or change its start time.
        if (rebuildState.RebuildAllActive)
        {
            RaiseStateChanged();
            return;
        }

        var startedUtc = DateTime.UtcNow;
        // The flag is set before the catalogs are marked, so a concurrent schedule request logs
        // under rebuild-all wording.
        await _libraryService.SetSearchRebuildStateAsync(true, startedUtc, ct);

        foreach (var catalog in catalogs)
        {
            var state = await _libraryService.EnsureCatalogSearchStateAsync(catalog.CatalogId, ct);
            // Catalogs already Missing, Failed or Building keep their state; any other state
            // becomes Missing. For example, Ready becomes Missing while Failed stays Failed.
            if (state.SearchIndexState is not (CatalogSearchIndexState.Missing or CatalogSearchIndexState.Failed or CatalogSearchIndexState.Building))
            {
                await _libraryService.SetCatalogSearchStateAsync(
                    catalog.CatalogId,
                    CatalogSearchIndexState.Missing,
                    state.LastBuiltUtc,
                    ct: ct);
            }
        }

        RaiseStateChanged();
        await WriteLogAsync($"Search rebuild-all activated: catalogs={catalogs.Count}, startedUtc={startedUtc:O}");
    }

    public async Task RunOnceAsync(CancellationToken ct = default)
    {
        await WriteLogAsync("Manual run requested: search rebuild jobs remain idle-only.");
        // Runs one catalog step immediately, passing "manual" as the reason instead of waiting for
        // idleness.
        await RunNextCatalogAsync("manual", ct);
    }

    public async Task QueueFolderForReindexAsync(string folderPath, CancellationToken ct = default)
    {
        string normalizedPath = NormalizePath(folderPath);
        // Checks run in order: blank path, then missing directory, then exclusion. Each throws a
        // different exception type.
        if (string.IsNullOrWhiteSpace(normalizedPath))
            throw new ArgumentException("Folder path is required.", nameof(folderPath));

        if (!Directory.Exists(normalizedPath))
            throw new DirectoryNotFoundException("Directory not found: " + normalizedPath);
        if (await IsExcludedFolderAsync(normalizedPath, ct))
            throw new InvalidOperationException("This folder is excluded from idle indexing.");

            // The folder is only prepared here; the actual work is picked up later by a loop pass
            // or a manual run.
            await PrepareFolderForReindexAsync(normalizedPath, ct);
            await WriteLogAsync("Manual reindex queued: path=" + normalizedPath);
    }

    public async Task NotifyMediaCatalogMountedAsync(string folderPath, CancellationToken ct = default)
    {
        // An excluded folder is ignored silently, unlike the reindex methods, which throw.
        if (await IsExcludedFolderAsync(folderPath, ct).ConfigureAwait(false)) return;

        var device = await TryGetMappedFolderEntryAsync(folderPath, ct).ConfigureAwait(false);
        if (device is not null)
        {
            // Setting the next probe to now makes the mapped device entry due right away.
            device.NextProbeUtc = DateTime.UtcNow;
            await _libraryService.UpsertIdleIndexerFolderMapsAsync([device], ct).ConfigureAwait(false);
        }

        await UpdateResourceStateAsync(folderPath, state =>
        {
            // Disabled resources, or those with a recorded disable reason, are left unchanged.
            // Otherwise clearing the last success and unavailable-probe times and stamping a
            // priority time marks the folder for early work.
            if (!state.IsEnabled || state.DisabledReason != null) return;
            state.LastSuccessUtc = null;
            state.NextUnavailableProbeUtc = null;
            state.PriorityQueuedAtUtc = DateTime.UtcNow;
        }, ct).ConfigureAwait(false);
    }

    public async Task ReindexFolderNowAsync(string folderPath, IProgress<ScanProgressEventArgs>? progress = null, CancellationToken ct = default)
    {
        string normalizedPath = NormalizePath(folderPath);
        if (string.IsNullOrWhiteSpace(normalizedPath))
            throw new ArgumentException("Folder path is required.", nameof(folderPath));
        if (!Directory.Exists(normalizedPath))
            throw new DirectoryNotFoundException("Directory not found: " + normalizedPath);
        if (await IsExcludedFolderAsync(normalizedPath, ct))
            throw new InvalidOperationException("This folder is excluded from idle indexing.");

        // Preparation happens before waiting on _runLock, so the folder is marked for reindex even
        // if the wait is cancelled.
        await PrepareFolderForReindexAsync(normalizedPath, ct);
        // If this wait is cancelled, it throws before the try, so the finally block never releases
        // a lock this call did not take.
        await _runLock.WaitAsync(ct);

        try
        {
            lock (_stateLock)
            {
                // A new, uncompleted signal installed under the lock lets
                // StopWorkForFolderTreeAsync and WaitForCurrentWorkAsync wait on this run.
                // RunContinuationsAsynchronously keeps waiter continuations off the completing
                // thread.
                _currentWorkCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            progress?.Report(new ScanProgressEventArgs { FolderPath = normalizedPath, Phase = "Opening catalog...", Current = 0, Total = 0 });
            // forceRescan: true makes ProcessCatalogAsync rescan the folder whether or not it
            // would otherwise be due.
            await ProcessCatalogAsync(normalizedPath, "manual-folder", ct, progress, forceRescan: true);
        }
        finally
        {
            // Completes whichever signal is current when the run ends. TrySetResult does not throw
            // if it was already completed.
            TaskCompletionSource<bool> signal;
            lock (_stateLock) signal = _currentWorkCompletion;
            signal.TrySetResult(true);
            // Released last, after the signal is set, so the next holder cannot install its signal
            // before this run's waiters are released.
            _runLock.Release();
        }
    }

    /// <summary>
    /// Unhooks the events and cancels the loop but does not wait for it; StopAsync is the call that
    /// waits.
    /// </summary>
    public void Dispose()
    {
        _catalogService.CurrentChanged -= CatalogService_CurrentChanged;
        _catalogService.ScanProgress -= CatalogService_ScanProgress;
        _lifetimeCts.Cancel();
        _runLock.Dispose();
        _lifetimeCts.Dispose();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            // The enabled flag is loaded before the first tick, so readers of _isEnabled have a
            // value from startup on.
            _isEnabled = await LoadEnabledAsync(ct);
            await CleanupDotPrefixedStateAsync(ct);
            await WriteLogAsync("Idle indexer started.");

            // PollInterval sets the spacing between checks. A run that takes longer than the
            // interval delays the next check rather than overlapping it.
            using var timer = new PeriodicTimer(PollInterval);
            while (await timer.WaitForNextTickAsync(ct))
            {
                // A graceful stop ends the loop at the next tick without cancelling anything.
                if (_gracefulStopRequested) break;
                // The setting is re-read from storage every tick, so a change made through
                // SetEnabledAsync takes effect on the next check.
                if (!await LoadEnabledAsync(ct)) continue;
                // The checks are ordered cheapest first, with the idle test last before work is
                // started.
                if (!IsCurrentCatalogReadyForIdle()) continue;
                if (!IsEffectivelyIdle()) continue;
                await RunNextCatalogAsync("idle", ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception is logged and ends the loop; nothing here restarts it.
            _logger.LogError(ex, "Idle indexer loop crashed");
            await WriteLogAsync($"Fatal loop failure: {ex.GetType().Name}: {ex.Message}");
        }
    }

}

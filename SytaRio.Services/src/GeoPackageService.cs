/*
 * Manages two local SQLite geographic databases, Lite and Extended, kept in a GeoData folder under
 * the user data path. For each one it reports whether it is installed and valid, works out the
 * runtime mode from that, and installs or removes packages. An install waits for a setup-status
 * endpoint to report "ready", then downloads a zip and extracts the named database into a staged
 * file. It checks that the expected tables exist, swaps the staged file in for the active one and
 * deletes the other package's database. A FileSystemWatcher debounces changes to either database
 * file and rebuilds the state; if a valid package turns invalid outside a controlled install or
 * remove, a restart-required failure is latched. A semaphore serializes lifecycle work, while a
 * lock guards the snapshot fields, and events are raised after that lock is released.
 */
using System.Data;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class GeoPackageService : IGeoPackageService, IDisposable
{
    /// <summary>
    /// Message carried by RuntimeFailureDetected when a valid package is seen to become invalid
    /// outside a controlled change.
    /// </summary>
    private const string RuntimeFailureMessage = "Geo Context database is damaged or unavailable. Application restart is required.";
    private const string SetupStatusUrl = "https://downloads.example/api/setup/status";
    /// <summary>
    /// Quiet period after the last relevant watcher event before state is rebuilt; each new event
    /// restarts it.
    /// </summary>
    private static readonly TimeSpan WatcherDebounceDelay = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// Window opened at the start and again at the end of an install or remove, during which
    /// watcher events are dropped so the service's own file operations are not taken for outside
    /// damage.
    /// </summary>
    private static readonly TimeSpan ControlledMutationWatcherIgnoreDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Overall budget for waiting on the download service to report ready.
    /// </summary>
    private static readonly TimeSpan SetupStatusTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Pause between readiness probes, shortened when less budget remains.
    /// </summary>
    private static readonly TimeSpan SetupStatusProbeDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Cap for a single readiness probe; also shortened to the remaining budget.
    /// </summary>
    private static readonly TimeSpan SetupStatusRequestTimeout = TimeSpan.FromSeconds(10);

    private readonly ILogger<GeoPackageService> _logger;
    private readonly string _geoDataRoot;
    /// <summary>
    /// Shared by the readiness probes and the download; its own timeout is turned off in the
    /// constructor, so each call is bounded only by the cancellation tokens it receives.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Serializes refreshes, installs and removals. It is not reentrant, so code that already holds
    /// it calls RefreshStateCore directly instead of RefreshStateAsync.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards the snapshot fields below and the debounce token source; it is never held across an
    /// await.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly FileSystemWatcher _watcher;

    /// <summary>
    /// Token source for the pending debounced refresh; each relevant event cancels it and replaces
    /// it.
    /// </summary>
    private CancellationTokenSource? _watcherDebounceCts;
    /// <summary>
    /// Watcher events that arrive before this UTC time are ignored.
    /// </summary>
    private DateTime _ignoreWatcherEventsUntilUtc = DateTime.MinValue;
    private bool _disposed;
    /// <summary>
    /// Latch: RefreshStateCore only ever moves this from false to true, and while it is set the
    /// runtime mode is forced to Unavailable.
    /// </summary>
    private bool _runtimeFailureDetected;
    private GeoRuntimeMode _currentRuntimeMode;
    /// <summary>
    /// Always holds an entry for both Lite and Extended; it is replaced as a whole on each refresh,
    /// never edited in place.
    /// </summary>
    private IReadOnlyDictionary<GeoPackageType, GeoPackageInfo> _packageInfos;

    public GeoPackageService(string userDataPath, ILogger<GeoPackageService> logger)
    {
        _logger = logger;
        _geoDataRoot = Path.Combine(userDataPath, "GeoData");
        // Without this, the client's default 100-second limit could cut a long package download
        // short.
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        Directory.CreateDirectory(_geoDataRoot);

        // The first snapshot is built directly with no failure latched, so construction raises no
        // events.
        _packageInfos = BuildPackageInfos();
        _currentRuntimeMode = DetermineRuntimeMode(_packageInfos, runtimeFailureDetected: false);

        // Only top-level files are watched; the handlers then filter events down to the two
        // database file names.
        _watcher = new FileSystemWatcher(_geoDataRoot)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
        };
        _watcher.Changed += Watcher_Changed;
        _watcher.Created += Watcher_Changed;
        _watcher.Deleted += Watcher_Changed;
        // Renames have their own handler because a database name can be either the old or the new
        // path.
        _watcher.Renamed += Watcher_Renamed;
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Raised when the package snapshot, the runtime mode or the failure flag changes. It can fire
    /// on a thread-pool thread after a debounced watcher refresh.
    /// </summary>
    public event EventHandler? StateChanged;
    /// <summary>
    /// Raised only on the refresh that first latches the failure, after StateChanged for that same
    /// refresh.
    /// </summary>
    public event EventHandler<GeoRuntimeFailureEventArgs>? RuntimeFailureDetected;

    public GeoRuntimeMode CurrentRuntimeMode
    {
        get
        {
            lock (_stateGate)
            {
                return _currentRuntimeMode;
            }
        }
    }

    public bool RestartRequired
    {
        get
        {
            lock (_stateGate)
            {
                return _runtimeFailureDetected;
            }
        }
    }

    public async Task<IReadOnlyList<GeoPackageInfo>> GetPackagesAsync(CancellationToken ct = default)
    {
        // Every call rescans the disk and reopens both databases. It waits behind any install or
        // remove in progress, and it can itself latch the runtime failure.
        await RefreshStateAsync(triggerRuntimeFailureOnInvalidTransition: true, controlledChange: false, ct).ConfigureAwait(false);

        lock (_stateGate)
        {
            // Sorted by the enum value of the package type.
            return _packageInfos.Values
                .OrderBy(info => info.PackageType)
                .ToArray();
        }
    }

    public async Task<GeoPackageInfo> GetPackageAsync(GeoPackageType packageType, CancellationToken ct = default)
    {
        var packages = await GetPackagesAsync(ct).ConfigureAwait(false);
        // The snapshot holds only Lite and Extended, so any other type makes First throw.
        return packages.First(info => info.PackageType == packageType);
    }

    public async Task<GeoPackageInfo> InstallPackageAsync(
        GeoPackageType packageType,
        IProgress<GeoPackageInstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // The gate is taken before the try block, so a cancelled wait never reaches the Release in
        // finally.
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);

        var definition = GetDefinition(packageType);
        // The random prefix keeps temporary names distinct on every call. Neither this name nor
        // the ".staged" name below matches a database file name, so the watcher ignores them.
        var tempZipPath = Path.Combine(_geoDataRoot, $"{Guid.NewGuid():N}-{definition.ZipFileName}");
        var stagedDbPath = Path.Combine(_geoDataRoot, $"{Guid.NewGuid():N}-{definition.DatabaseFileName}.staged");
        // Fixed backup path: File.Replace moves the old active file here, and the path is cleared
        // both before the swap and in finally.
        var backupDbPath = Path.Combine(_geoDataRoot, $"{definition.DatabaseFileName}.bak");

        try
        {
            ct.ThrowIfCancellationRequested();
            // Opens the ignore window early. A long download can outlast it, but the files written
            // during the download have names the watcher filter rejects anyway.
            BeginControlledMutation();

            // Progress scale used across the install: 0 while waiting, 5 to 70 while downloading,
            // 75 extracting, 90 validating, 97 activating, 100 done.
            progress?.Report(new GeoPackageInstallProgress
            {
                Status = $"Preparing {definition.DisplayName} package...",
                CompletedUnits = 0,
                TotalUnits = 100,
            });

            // Throws TimeoutException if the service never reports ready in time; nothing has been
            // written to disk at that point.
            await EnsureDownloadServiceReadyAsync(definition, progress, ct).ConfigureAwait(false);
            await DownloadZipAsync(definition, tempZipPath, progress, ct).ConfigureAwait(false);

            progress?.Report(new GeoPackageInstallProgress
            {
                Status = $"Extracting {definition.DatabaseFileName}...",
                CompletedUnits = 75,
                TotalUnits = 100,
            });
            await ExtractDatabaseFromArchiveAsync(tempZipPath, stagedDbPath, definition.DatabaseFileName, ct).ConfigureAwait(false);

            progress?.Report(new GeoPackageInstallProgress
            {
                Status = $"Validating {definition.DatabaseFileName}...",
                CompletedUnits = 90,
                TotalUnits = 100,
            });
            // Validation runs on the staged copy, so a bad archive throws here and leaves the
            // active database untouched.
            await ValidateDatabaseAsync(stagedDbPath, definition.ExpectedTables, ct).ConfigureAwait(false);

            progress?.Report(new GeoPackageInstallProgress
            {
                Status = $"Activating {definition.DisplayName} package...",
                CompletedUnits = 97,
                TotalUnits = 100,
            });

            ActivateDatabaseFile(stagedDbPath, definition.DatabasePath, backupDbPath);
            // Only one package is kept on disk: installing Extended deletes Lite's files, and
            // installing Lite deletes Extended's.
            DeleteDatabaseArtifacts(GetObsoleteDefinition(packageType).DatabasePath);
            // Runs as a controlled change, so losing the other package, which may have been valid,
            // does not latch the runtime failure; StateChanged can still fire.
            RefreshStateCore(triggerRuntimeFailureOnInvalidTransition: false, controlledChange: true);

            progress?.Report(new GeoPackageInstallProgress
            {
                Status = $"{definition.DisplayName} package installed.",
                CompletedUnits = 100,
                TotalUnits = 100,
            });

            return GetPackageSnapshot(packageType);
        }
        finally
        {
            // Extends the ignore window from now, covering watcher events that arrive late for the
            // swap and the deletions.
            EndControlledMutation();
            // Cleanup runs on success, failure and cancellation alike. TryDeleteFile swallows
            // errors, so a file that cannot be deleted does not replace the exception already in
            // flight.
            TryDeleteFile(tempZipPath);
            TryDeleteFile(stagedDbPath);
            TryDeleteFile(backupDbPath);
            _lifecycleGate.Release();
        }
    }

    public async Task<GeoPackageInfo> RemovePackageAsync(GeoPackageType packageType, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            ct.ThrowIfCancellationRequested();
            BeginControlledMutation();

            var definition = GetDefinition(packageType);
            // Removes the database and its -wal and -shm files. Missing files are not an error, so
            // removing an absent package still succeeds and returns a snapshot with Installed
            // false.
            DeleteDatabaseArtifacts(definition.DatabasePath);
            RefreshStateCore(triggerRuntimeFailureOnInvalidTransition: false, controlledChange: true);

            return GetPackageSnapshot(packageType);
        }
        finally
        {
            EndControlledMutation();
            _lifecycleGate.Release();
        }
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Events are stopped before the handlers are unhooked and the watcher is disposed.
        _watcher.EnableRaisingEvents = false;
        _watcher.Changed -= Watcher_Changed;
        _watcher.Created -= Watcher_Changed;
        _watcher.Deleted -= Watcher_Changed;
        _watcher.Renamed -= Watcher_Renamed;
        _watcher.Dispose();

        // Cancels any pending debounced refresh; that task catches the resulting cancellation or
        // ObjectDisposedException.
        lock (_stateGate)
        {
            _watcherDebounceCts?.Cancel();
            _watcherDebounceCts?.Dispose();
            _watcherDebounceCts = null;
        }

        _httpClient.Dispose();
        _lifecycleGate.Dispose();
    }

    private GeoPackageInfo GetPackageSnapshot(GeoPackageType packageType)
    {
        lock (_stateGate)
        {
            // Returns the shared snapshot entry for the type.
            return _packageInfos[packageType];
        }
    }

    private async Task RefreshStateAsync(bool triggerRuntimeFailureOnInvalidTransition, bool controlledChange, CancellationToken ct)
    {
        // Checked before waiting, so calls made after Dispose fail fast with
        // ObjectDisposedException.
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            RefreshStateCore(triggerRuntimeFailureOnInvalidTransition, controlledChange);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// The caller must hold _lifecycleGate. This rebuilds both package infos, decides whether to
    /// latch the failure, commits the new state, and then notifies subscribers.
    /// </summary>
    private void RefreshStateCore(bool triggerRuntimeFailureOnInvalidTransition, bool controlledChange)
    {
        // Handlers are copied inside the lock and invoked after it, so subscribers can read
        // CurrentRuntimeMode, which takes the same lock, without running under it.
        EventHandler? stateChangedHandler = null;
        EventHandler<GeoRuntimeFailureEventArgs>? runtimeFailureHandler = null;

        lock (_stateGate)
        {
            var previousInfos = _packageInfos;
            var previousMode = _currentRuntimeMode;
            var previousRuntimeFailureDetected = _runtimeFailureDetected;
            // Opens both SQLite files while the state lock is held, so property readers wait for
            // these disk checks to finish.
            var nextInfos = BuildPackageInfos();
            var nextRuntimeFailureDetected = previousRuntimeFailureDetected;

            // Latches only once, only on uncontrolled refreshes that ask for it, and only on a
            // valid-to-invalid change. For example, if Extended was valid and its file is deleted
            // from outside, the failure latches and the mode becomes Unavailable even if Lite is
            // still valid.
            if (!controlledChange
                && triggerRuntimeFailureOnInvalidTransition
                && !previousRuntimeFailureDetected
                && HasValidPackageBecomeInvalid(previousInfos, nextInfos))
            {
                nextRuntimeFailureDetected = true;
                runtimeFailureHandler = RuntimeFailureDetected;
                _logger.LogWarning("Geo Context runtime was disabled because a previously valid database became invalid or unavailable.");
            }

            var nextMode = DetermineRuntimeMode(nextInfos, nextRuntimeFailureDetected);
            // A change in either the package infos or the mode and failure flag is enough to raise
            // StateChanged.
            var packageInfosChanged = !ArePackageDictionariesEqual(previousInfos, nextInfos);
            var runtimeStateChanged = previousMode != nextMode || previousRuntimeFailureDetected != nextRuntimeFailureDetected;

            _packageInfos = nextInfos;
            _runtimeFailureDetected = nextRuntimeFailureDetected;
            _currentRuntimeMode = nextMode;

            if (packageInfosChanged || runtimeStateChanged)
            {
                stateChangedHandler = StateChanged;
            }
        }

        // StateChanged fires first, so failure subscribers already see the Unavailable mode.
        stateChangedHandler?.Invoke(this, EventArgs.Empty);
        runtimeFailureHandler?.Invoke(this, new GeoRuntimeFailureEventArgs(RuntimeFailureMessage));
    }

    private void BeginControlledMutation()
    {
        lock (_stateGate)
        {
            // Starts the window from the current time.
            _ignoreWatcherEventsUntilUtc = DateTime.UtcNow.Add(ControlledMutationWatcherIgnoreDelay);
        }
    }

    private void EndControlledMutation()
    {
        lock (_stateGate)
        {
            // Restarts the window from the end of the mutation, so trailing events from the
            // service's own file operations are also dropped.
            _ignoreWatcherEventsUntilUtc = DateTime.UtcNow.Add(ControlledMutationWatcherIgnoreDelay);
        }
    }

    private void Watcher_Changed(object? sender, FileSystemEventArgs e)
    {
        // Only the two database names count; -wal, -shm, backup and temporary files are ignored.
        if (!IsRelevantGeoDatabasePath(e.FullPath))
        {
            return;
        }

        ScheduleWatcherValidation();
    }

    private void Watcher_Renamed(object? sender, RenamedEventArgs e)
    {
        // Counts if either the old or the new name is a database file.
        if (!IsRelevantGeoDatabasePath(e.FullPath) && !IsRelevantGeoDatabasePath(e.OldFullPath))
        {
            return;
        }

        ScheduleWatcherValidation();
    }

    private void ScheduleWatcherValidation()
    {
        // Read without the lock. A dispose that races with this check ends in the task's
        // cancellation or ObjectDisposedException handlers.
        if (_disposed)
        {
            return;
        }

        CancellationToken token;
        lock (_stateGate)
        {
            // Events inside the ignore window are dropped entirely, not deferred until it closes.
            if (DateTime.UtcNow < _ignoreWatcherEventsUntilUtc)
            {
                return;
            }

            // Each event cancels the pending refresh, so a burst of events produces a single
            // refresh 750 ms after the last one.
            _watcherDebounceCts?.Cancel();
            _watcherDebounceCts?.Dispose();
            _watcherDebounceCts = new CancellationTokenSource();
            token = _watcherDebounceCts.Token;
        }

        // Fire-and-forget. The token is also passed to Task.Run, so a schedule superseded before
        // it starts never runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(WatcherDebounceDelay, token).ConfigureAwait(false);
                // Waits on the lifecycle gate, so a refresh triggered during an install runs only
                // after the install has finished.
                await RefreshStateAsync(triggerRuntimeFailureOnInvalidTransition: true, controlledChange: false, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed, so no fire-and-forget task ends
                // faulted.
                _logger.LogWarning(ex, "Failed while revalidating Geo Context packages after a file system change.");
            }
        }, token);
    }

    /// <summary>
    /// Builds a fresh pair of infos from disk, opening each database to validate it.
    /// </summary>
    private IReadOnlyDictionary<GeoPackageType, GeoPackageInfo> BuildPackageInfos()
    {
        var liteDefinition = GetDefinition(GeoPackageType.Lite);
        var extendedDefinition = GetDefinition(GeoPackageType.Extended);
        var liteInfo = BuildPackageInfo(liteDefinition);
        var extendedInfo = BuildPackageInfo(extendedDefinition);

        return new Dictionary<GeoPackageType, GeoPackageInfo>
        {
            [GeoPackageType.Lite] = liteInfo,
            [GeoPackageType.Extended] = extendedInfo,
        };
    }

    private GeoPackageInfo BuildPackageInfo(GeoPackageDefinition definition)
    {
        // Installed means only that the database file exists.
        var installed = File.Exists(definition.DatabasePath);
        long? size = null;

        if (installed)
        {
            try
            {
                size = new FileInfo(definition.DatabasePath).Length;
            }
            catch
            {
                // If reading the size fails, the size stays null while Installed stays true.
                size = null;
            }
        }

        // An existing file is valid only if it opens read-only and contains every expected table.
        var valid = installed && ValidateDatabase(definition.DatabasePath, definition.ExpectedTables);

        return new GeoPackageInfo
        {
            PackageType = definition.PackageType,
            Installed = installed,
            Valid = valid,
            DbPath = definition.DatabasePath,
            DbSizeBytes = size,
            Version = null,
        };
    }

    /// <summary>
    /// A latched failure overrides everything else. After that, Extended is preferred over Lite
    /// when both are valid, and Unavailable is returned when neither is.
    /// </summary>
    private static GeoRuntimeMode DetermineRuntimeMode(
        IReadOnlyDictionary<GeoPackageType, GeoPackageInfo> packageInfos,
        bool runtimeFailureDetected)
    {
        if (runtimeFailureDetected)
        {
            return GeoRuntimeMode.Unavailable;
        }

        if (packageInfos[GeoPackageType.Extended].Valid)
        {
            return GeoRuntimeMode.Extended;
        }

        if (packageInfos[GeoPackageType.Lite].Valid)
        {
            return GeoRuntimeMode.Lite;
        }

        return GeoRuntimeMode.Unavailable;
    }

    private static bool HasValidPackageBecomeInvalid(
        IReadOnlyDictionary<GeoPackageType, GeoPackageInfo> previousInfos,
        IReadOnlyDictionary<GeoPackageType, GeoPackageInfo> nextInfos)
    {
        // Only a valid-to-invalid change counts. A package that stays missing or invalid, or that
        // has just become valid, does not.
        foreach (var packageType in new[] { GeoPackageType.Lite, GeoPackageType.Extended })
        {
            if (previousInfos.TryGetValue(packageType, out var previousInfo)
                && previousInfo.Valid
                && nextInfos.TryGetValue(packageType, out var nextInfo)
                && !nextInfo.Valid)
            {
                return true;
            }
        }

        return false;
    }

    private static bool ArePackageDictionariesEqual(
        IReadOnlyDictionary<GeoPackageType, GeoPackageInfo> left,
        IReadOnlyDictionary<GeoPackageType, GeoPackageInfo> right)
    {
        foreach (var packageType in new[] { GeoPackageType.Lite, GeoPackageType.Extended })
        {
            // A missing key on either side counts as a difference.
            if (!left.TryGetValue(packageType, out var leftInfo) || !right.TryGetValue(packageType, out var rightInfo))
            {
                return false;
            }

            // Entries are compared with GeoPackageInfo's != operator.
            if (leftInfo != rightInfo)
            {
                return false;
            }
        }

        return true;
    }

    private async Task DownloadZipAsync(
        GeoPackageDefinition definition,
        string targetPath,
        IProgress<GeoPackageInstallProgress>? progress,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, definition.DownloadUrl);
        // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory; a
        // non-2xx status throws HttpRequestException on the next line.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Can be null when the server sends no length, in which case progress is reported as 0 of
        // 0.
        var totalBytes = response.Content.Headers.ContentLength;

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[81920];
        long downloadedBytes = 0;
        int read;

        // Copies in 81,920-byte chunks and reports progress after each write.
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            downloadedBytes += read;

            // Maps the download onto units 5 to 70. For example, 50 MB of 200 MB gives 5 +
            // round(65 × 0.25) = 5 + 16 = 21, and a complete download gives 70.
            progress?.Report(new GeoPackageInstallProgress
            {
                Status = BuildDownloadStatus(definition.ZipFileName, downloadedBytes, totalBytes),
                CompletedUnits = totalBytes is > 0 ? 5 + (int)Math.Round(65d * downloadedBytes / totalBytes.Value) : 0,
                TotalUnits = totalBytes is > 0 ? 100 : 0,
            });
        }
    }

    /// <summary>
    /// Polls the setup status until it reports "ready" (any letter case), then returns. It throws
    /// TimeoutException once the two-minute budget runs out, or OperationCanceledException if the
    /// caller cancels.
    /// </summary>
    private async Task EnsureDownloadServiceReadyAsync(
        GeoPackageDefinition definition,
        IProgress<GeoPackageInstallProgress>? progress,
        CancellationToken ct)
    {
        // Linked to the caller's token, so caller cancellation also stops the loop.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(SetupStatusTimeout);

        var startedAtUtc = DateTime.UtcNow;
        var attempt = 0;
        Exception? lastError = null;

        while (!timeoutCts.IsCancellationRequested)
        {
            ct.ThrowIfCancellationRequested();
            attempt++;

            progress?.Report(new GeoPackageInstallProgress
            {
                Status = attempt == 1
                    ? $"Waiting for {definition.DisplayName} download service readiness..."
                    : $"Waiting for {definition.DisplayName} download service readiness (attempt {attempt})...",
                CompletedUnits = 0,
                TotalUnits = 100
            });

            // Measured on the wall clock from the start, independent of how long each probe and
            // pause took.
            var remaining = SetupStatusTimeout - (DateTime.UtcNow - startedAtUtc);
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }

            using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // For example, with 5 seconds of budget left the probe is limited to 5 seconds instead
            // of 10.
            requestCts.CancelAfter(remaining < SetupStatusRequestTimeout ? remaining : SetupStatusRequestTimeout);

            try
            {
                var status = await GetSetupStatusAsync(requestCts.Token).ConfigureAwait(false);
                if (string.Equals(status, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation(
                        "Geo package download service is ready for {PackageType}. Attempt={Attempt} Status={Status}",
                        definition.PackageType,
                        attempt,
                        status);
                    return;
                }

                // Kept so the final warning log can include the last status that was not "ready".
                lastError = new InvalidOperationException($"Setup status returned '{status}'.");
                _logger.LogInformation(
                    "Geo package download service is not ready yet for {PackageType}. Attempt={Attempt} Status={Status}",
                    definition.PackageType,
                    attempt,
                    status);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                lastError = ex;
                if (timeoutCts.IsCancellationRequested)
                {
                    // The overall budget is spent, so the loop stops instead of pausing again.
                    break;
                }

                _logger.LogInformation(
                    ex,
                    "Geo package setup status probe timed out for {PackageType} on attempt {Attempt}. Remaining={RemainingSeconds:F1}s",
                    definition.PackageType,
                    attempt,
                    Math.Max(0, remaining.TotalSeconds));
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
            {
                lastError = ex;
                _logger.LogInformation(
                    ex,
                    "Geo package setup status probe failed for {PackageType} on attempt {Attempt}. Remaining={RemainingSeconds:F1}s",
                    definition.PackageType,
                    attempt,
                    Math.Max(0, remaining.TotalSeconds));
            }

            var delay = remaining < SetupStatusProbeDelay ? remaining : SetupStatusProbeDelay;
            if (delay > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(delay, timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && timeoutCts.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        // Caller cancellation takes precedence over reporting a timeout.
        ct.ThrowIfCancellationRequested();
        _logger.LogWarning(
            lastError,
            "Geo package download service did not become ready for {PackageType} within {TimeoutSeconds} seconds.",
            definition.PackageType,
            SetupStatusTimeout.TotalSeconds);
        throw new TimeoutException(
            $"Geo package download service is unavailable. Setup status did not become 'ready' within {SetupStatusTimeout.TotalMinutes:F0} minutes.");
    }

    private async Task<string> GetSetupStatusAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, SetupStatusUrl);
        // Asks caches not to serve or store the response, so an earlier "not ready" answer is not
        // reused.
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Geo package download service returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Malformed JSON throws JsonException, and a root that is not an object makes
        // TryGetProperty throw InvalidOperationException; the caller retries on both.
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

        if (!document.RootElement.TryGetProperty("status", out var statusElement)
            || statusElement.ValueKind != JsonValueKind.String)
        {
            throw new InvalidOperationException("Geo package download service returned JSON without a valid 'status' field.");
        }

        // Trimmed before comparison, so " Ready " matches "ready" in the caller.
        var status = statusElement.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(status))
        {
            throw new InvalidOperationException("Geo package download service returned an empty 'status' value.");
        }

        return status;
    }

    private static string BuildDownloadStatus(string zipFileName, long downloadedBytes, long? totalBytes)
    {
        var downloadedLabel = FormatStorageSize(downloadedBytes);
        // Shows "unknown" when the server sent no positive length.
        var totalLabel = totalBytes is > 0 ? FormatStorageSize(totalBytes.Value) : "unknown";
        return $"Downloading {zipFileName}... {downloadedLabel} / {totalLabel}";
    }

    private static async Task ExtractDatabaseFromArchiveAsync(string archivePath, string stagedDbPath, string databaseFileName, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        // Matches on the entry's file name, ignoring folders and letter case, and takes the first
        // match, so the database can sit in any folder of the archive.
        var databaseEntry = archive.Entries.FirstOrDefault(item => string.Equals(item.Name, databaseFileName, StringComparison.OrdinalIgnoreCase));
        if (databaseEntry is null)
        {
            throw new InvalidOperationException($"Archive does not contain '{databaseFileName}'.");
        }

        await using var input = databaseEntry.Open();
        // FileMode.Create overwrites any existing file at the staged path.
        await using var output = new FileStream(stagedDbPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        await input.CopyToAsync(output, ct).ConfigureAwait(false);
    }

    private static async Task ValidateDatabaseAsync(string databasePath, IReadOnlyList<string> expectedTables, CancellationToken ct)
    {
        // Runs the synchronous check on the thread pool; the token only stops it from starting.
        await Task.Run(() =>
        {
            if (!ValidateDatabase(databasePath, expectedTables))
            {
                throw new InvalidOperationException(
                    $"Geo database '{Path.GetFileName(databasePath)}' is missing required tables or could not be opened.");
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Any exception, including a file that cannot be opened as SQLite, yields false instead of
    /// throwing.
    /// </summary>
    private static bool ValidateDatabase(string databasePath, IReadOnlyList<string> expectedTables)
    {
        try
        {
            if (!File.Exists(databasePath))
            {
                return false;
            }

            var fileInfo = new FileInfo(databasePath);
            // A zero-length file is rejected before any connection is opened.
            if (fileInfo.Length <= 0)
            {
                return false;
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT name
FROM sqlite_master
WHERE type = 'table'
""";
            using var reader = command.ExecuteReader();
            // Table names are compared ignoring case; only tables are listed, not views.
            var availableTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    availableTables.Add(reader.GetString(0));
                }
            }

            // Extra tables are allowed, and an empty expected list always passes.
            return expectedTables.All(availableTables.Contains);
        }
        catch
        {
            return false;
        }
    }

    private static void ActivateDatabaseFile(string stagedDbPath, string activeDbPath, string backupDbPath)
    {
        // Releases pooled SQLite connections so open handles do not block the file swap.
        SqliteConnection.ClearAllPools();
        // Clears any backup and its side files left from an earlier run before the swap.
        DeleteDatabaseArtifacts(backupDbPath);

        if (File.Exists(activeDbPath))
        {
            // Swaps the staged file in as the active database and moves the old one to the backup
            // path; when there is no active file, a plain move is used.
            File.Replace(stagedDbPath, activeDbPath, backupDbPath, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(stagedDbPath, activeDbPath);
        }

        DeleteDatabaseArtifacts(backupDbPath);
        // The -wal and -shm files belonged to the replaced database and must not be paired with
        // the new one.
        TryDeleteFile(activeDbPath + "-wal");
        TryDeleteFile(activeDbPath + "-shm");
    }

    private static void DeleteDatabaseArtifacts(string databasePath)
    {
        SqliteConnection.ClearAllPools();
        TryDeleteFile(databasePath);
        TryDeleteFile(databasePath + "-wal");
        TryDeleteFile(databasePath + "-shm");
    }

    /// <summary>
    /// Returns true when the file is gone or never existed and false on any error; the callers here
    /// ignore the result.
    /// </summary>
    private static bool TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares file names only, ignoring the folder and letter case.
    /// </summary>
    private bool IsRelevantGeoDatabasePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var fileName = Path.GetFileName(path);
        return string.Equals(fileName, GetDefinition(GeoPackageType.Lite).DatabaseFileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, GetDefinition(GeoPackageType.Extended).DatabaseFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses 1024-based units up to TB. For example, 1536 gives "1.5 KB" and 5,368,709,120 gives
    /// "5.0 GB".
    /// </summary>
    private static string FormatStorageSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        string[] units = { "KB", "MB", "GB", "TB" };
        double size = bytes / 1024d;
        var unitIndex = 0;
        while (size >= 1024d && unitIndex < units.Length - 1)
        {
            size /= 1024d;
            unitIndex++;
        }

        return $"{size:F1} {units[unitIndex]}";
    }

    /// <summary>
    /// Creates a new definition on every call, with paths under _geoDataRoot; any other enum value
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private GeoPackageDefinition GetDefinition(GeoPackageType packageType)
    {
        return packageType switch
        {
            GeoPackageType.Lite => new GeoPackageDefinition(
                PackageType: GeoPackageType.Lite,
                DisplayName: "Lite",
                ZipFileName: "geodata-lite.zip",
                DownloadUrl: "https://downloads.example/f/ad740c61-6e51-4ad4-9680-30467903a0f2",
                DatabasePath: Path.Combine(_geoDataRoot, "geodata-lite.db"),
                DatabaseFileName: "geodata-lite.db",
                ExpectedTables: ["countries", "admin1", "admin2", "settlements"]),
            GeoPackageType.Extended => new GeoPackageDefinition(
                PackageType: GeoPackageType.Extended,
                DisplayName: "Extended",
                ZipFileName: "geodata-extended.zip",
                DownloadUrl: "https://downloads.example/f/fc05172b-7f9d-463c-a31c-16bca64b34e1",
                DatabasePath: Path.Combine(_geoDataRoot, "geodata-extended.db"),
                DatabaseFileName: "geodata-extended.db",
                ExpectedTables: ["countries", "admin1", "admin2", "geo_objects"]),
            _ => throw new ArgumentOutOfRangeException(nameof(packageType), packageType, null),
        };
    }

    /// <summary>
    /// Extended maps to Lite, and every other type maps to Extended.
    /// </summary>
    private GeoPackageDefinition GetObsoleteDefinition(GeoPackageType installedPackageType)
    {
        var obsoleteType = installedPackageType == GeoPackageType.Extended
            ? GeoPackageType.Lite
            : GeoPackageType.Extended;

        return GetDefinition(obsoleteType);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Static description of a package: where to download it, which archive entry to extract, where
    /// it lives on disk, and which tables make it valid.
    /// </summary>
    private sealed record GeoPackageDefinition(
        GeoPackageType PackageType,
        string DisplayName,
        string ZipFileName,
        string DownloadUrl,
        string DatabasePath,
        string DatabaseFileName,
        IReadOnlyList<string> ExpectedTables);
}

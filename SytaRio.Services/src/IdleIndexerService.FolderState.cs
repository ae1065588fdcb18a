/*
 * Maintains the per-folder map and per-folder resource state that drive background indexing, and
 * decides whether idle work may keep running. BuildFolderMapEntry scans one directory level and
 * classifies the folder as Candidate, Container or Ignored. It returns the child folders so a
 * caller can walk the tree level by level. LoadMergedResourcesAsync joins catalogs, mapped
 * candidates, exclusions, persisted states and search-index state into one sorted snapshot list.
 * Index outcomes come back through UpdateMappedFolderIndexStateAsync and UpdateResourceStateAsync,
 * which load, change and persist records. Scan-progress events set _isCurrentCatalogScanActive,
 * and ShouldContinueIdleWork reads that flag before an idle pass goes on.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Services;

/// <summary>
/// Background service that incrementally indexes mapped folders.
/// </summary>
public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    /// <summary>
    /// Looks at a single folder level only and builds its map entry from live file counts, catalog
    /// presence and the previous entry for the same normalized path. It returns the visible child
    /// folders, normalized, so the caller decides whether to descend into them.
    /// </summary>
    private (IdleIndexerFolderMapEntry Entry, IReadOnlyList<string> ChildFolders) BuildFolderMapEntry(
        string folderPath,
        IdleIndexerDeviceMap deviceMap,
        IReadOnlyDictionary<string, IdleIndexerFolderMapEntry> existingEntries,
        DateTime nowUtc)
    {
        // Enumeration does not recurse and skips entries with the System attribute. With
        // IgnoreInaccessible set, entries that cannot be accessed are skipped instead of throwing
        // during enumeration.
        var enumerationOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.System
        };

        var childFolders = new List<string>();
        foreach (var child in Directory.EnumerateDirectories(folderPath, "*", enumerationOptions))
        {
            // Hidden children and any child whose path has a dot-prefixed segment are left out, so
            // they are neither counted in SubfolderCount nor returned for further mapping.
            if (IsHidden(child) || IsDotPrefixedDirectoryPath(child))
                continue;
            childFolders.Add(NormalizePath(child));
        }

        var imageFileCount = 0;
        var otherFileCount = 0;
        // Each non-hidden file counts as either an image or an "other" file, so the two counts
        // always add up to the number of visible files.
        foreach (var file in Directory.EnumerateFiles(folderPath, "*", enumerationOptions))
        {
            if (IsHidden(file))
                continue;

            if (MediaFileSupport.IsPreviewableImagePath(file))
                imageFileCount++;
            else
                otherFileCount++;
        }

        // The catalog check asks whether the resolved database file exists, and a folder that has
        // one becomes a Candidate whatever files it holds.
        var libraryDbPath = CatalogStoragePathResolver.ResolveDatabasePath(folderPath, false);
        var hasCatalog = SytaRio.Data.StorageAvailabilityHelper.FileExistsSafe(libraryDbPath);
        // The previous entry is found by normalized path, so a prior LastIndexCheckUtc and a
        // NextProbeUtc that is still in the future survive a rescan of the folder.
        existingEntries.TryGetValue(NormalizePath(folderPath), out var previous);

        // Example: 3 images and 1 other file give a share of 3 / 4 = 0.75, and the folder
        // qualifies only if that reaches MinimumImageShare. A folder with images and no other
        // files always qualifies. A folder with no images qualifies only through a catalog.
        var isCandidate = hasCatalog
                          || (imageFileCount > 0
                              && (otherFileCount == 0
                                  || (double)imageFileCount / (imageFileCount + otherFileCount) >= MinimumImageShare));
        // A folder counts as a Container only when it is not a Candidate and has at least one
        // visible child. A folder that is neither is Ignored.
        var isContainer = !isCandidate && childFolders.Count > 0;
        // The schedule is recomputed when the folder was never index-checked, has no probe time,
        // or its probe time is due. In that case a Candidate is due now, a Container after
        // CandidateProbeInterval, and an Ignored folder after IgnoredProbeInterval. Otherwise the
        // existing future probe time is kept.
        var nextProbeUtc = previous?.LastIndexCheckUtc is null || previous?.NextProbeUtc is null || previous.NextProbeUtc <= nowUtc
            ? (isCandidate ? nowUtc : isContainer ? nowUtc.Add(CandidateProbeInterval) : nowUtc.Add(IgnoredProbeInterval))
            : previous.NextProbeUtc;

        // Each rebuild stamps the device map's current generation and clears LastError, so an
        // entry that scans successfully no longer carries an earlier failure.
        var entry = new IdleIndexerFolderMapEntry
        {
            FolderPath = NormalizePath(folderPath),
            DeviceKey = deviceMap.DeviceKey,
            ParentPath = GetParentPath(folderPath, deviceMap.RootPath),
            State = isCandidate ? "Candidate" : isContainer ? "Container" : "Ignored",
            LastSeenUtc = nowUtc,
            LastIndexCheckUtc = previous?.LastIndexCheckUtc,
            NextProbeUtc = nextProbeUtc,
            ImageFileCount = imageFileCount,
            OtherFileCount = otherFileCount,
            SubfolderCount = childFolders.Count,
            HasCatalog = hasCatalog,
            GenerationId = deviceMap.CurrentGenerationId,
            LastError = null
        };

        return (entry, childFolders);
    }

    /// <summary>
    /// Gets whether the background indexer should continue its current pass.
    /// </summary>
    private bool ShouldContinueIdleWork(string trigger)
    {
        // The checks run in order: a graceful stop overrides everything, and a manual trigger
        // skips both the catalog-readiness check and the idle check.
        if (_gracefulStopRequested)
            return false;

        if (IsManualTrigger(trigger))
            return true;

        if (!IsCurrentCatalogReadyForIdle())
            return false;

        return IsEffectivelyIdle();
    }

    /// <summary>
    /// Gets whether the desktop has been idle long enough for background work to start.
    /// </summary>
    private bool IsSystemIdle() => GetSystemIdleTime() >= RequiredIdle;

    /// <summary>
    /// Gets whether the app should keep consuming CPU and I/O with idle work.
    /// </summary>
    private bool IsEffectivelyIdle()
    {
        // Idle time is read once and used for both thresholds, so the two comparisons agree with
        // each other.
        var idleFor = GetSystemIdleTime();
        if (idleFor < RequiredIdle)
            return false;

        // While the app's own window is in front, the user must be idle for RequiredIdle plus
        // ForegroundIdleDelay before work continues. With another window in front, RequiredIdle
        // alone is enough.
        if (IsApplicationInForeground() && idleFor < RequiredIdle + ForegroundIdleDelay)
            return false;

        // Any active operation reported by the progress service stops idle work, even after a long
        // idle period.
        return _progressReportingService.GetActiveOperations().Count == 0;
    }

    /// <summary>
    /// Gets whether SytaRio is the foreground Windows application.
    /// Other platforms always report the application as being in the foreground.
    /// </summary>
    private static bool IsApplicationInForeground()
    {
        if (!OperatingSystem.IsWindows())
            return true;

        try
        {
            // A zero window handle or a zero process id counts as "not in foreground", and so does
            // any exception from the native calls.
            var foregroundWindow = GetForegroundWindow();
            if (foregroundWindow == IntPtr.Zero)
                return false;

            GetWindowThreadProcessId(foregroundWindow, out var processId);
            if (processId == 0)
                return false;

            return processId == Environment.ProcessId;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only the two trigger strings "manual" and "manual-folder" count, compared without regard to
    /// case. Any other value, including null, is treated as an idle trigger.
    /// </summary>
    private static bool IsManualTrigger(string trigger)
        => string.Equals(trigger, "manual", StringComparison.OrdinalIgnoreCase)
           || string.Equals(trigger, "manual-folder", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The drive type string is matched against the name of DriveType.Removable. Every other value,
    /// including null, gets the fixed-device TTL.
    /// </summary>
    private static TimeSpan GetDeviceMapTtl(string driveType)
        => string.Equals(driveType, DriveType.Removable.ToString(), StringComparison.OrdinalIgnoreCase)
            ? RemovableDeviceMapTtl
            : FixedDeviceMapTtl;

    /// <summary>
    /// A mapped entry is rejected if its path is blank, dot-prefixed or system-excluded. Otherwise
    /// it passes if it has a catalog or its stored state is "Candidate", compared without regard to
    /// case.
    /// </summary>
    private bool IsMappedFolderCandidate(IdleIndexerFolderMapEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.FolderPath))
            return false;

        if (IsDotPrefixedDirectoryPath(entry.FolderPath))
            return false;

        if (IsSystemExcludedPath(entry.FolderPath))
            return false;

        return entry.HasCatalog || string.Equals(entry.State, "Candidate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The root is compared as given against the normalized folder path, so callers are expected to
    /// pass an already normalized root. The root itself is never excluded from the map.
    /// </summary>
    private bool ShouldExcludeFolderFromMap(string folderPath, string rootPath)
    {
        var normalizedPath = NormalizePath(folderPath);
        if (string.Equals(normalizedPath, rootPath, StringComparison.OrdinalIgnoreCase))
            return false;

        if (IsDotPrefixedDirectoryPath(normalizedPath))
            return true;

        if (string.Equals(Path.GetFileName(normalizedPath), ".sytario", StringComparison.OrdinalIgnoreCase))
            return true;

        return IsSystemExcludedPath(normalizedPath);
    }

    /// <summary>
    /// The device root has no parent in the map. Beneath it, the parent is the normalized full path
    /// of the directory one level up.
    /// </summary>
    private static string? GetParentPath(string folderPath, string rootPath)
    {
        if (string.Equals(NormalizePath(folderPath), rootPath, StringComparison.OrdinalIgnoreCase))
            return null;

        var parent = Directory.GetParent(folderPath);
        return parent is null ? null : NormalizePath(parent.FullName);
    }

    /// <summary>
    /// The device key is the normalized path root. For example, "C:\Photos" has the root "C:\",
    /// which NormalizePath trims to "C:". A path with no root, or one that throws, gives null.
    /// </summary>
    private static string? GetDeviceKeyForFolder(string folderPath)
    {
        try
        {
            var root = Path.GetPathRoot(folderPath);
            if (string.IsNullOrWhiteSpace(root))
                return null;

            return NormalizePath(root);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If the attributes cannot be read, the path is treated as not hidden, so it is still
    /// enumerated and counted.
    /// </summary>
    private static bool IsHidden(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.Hidden) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The path is checked relative to its root. For example, "D:\Photos\.cache\x" gives the
    /// segments Photos, .cache and x, and the path matches because of ".cache". A single "."
    /// segment does not match because its length is 1, and the root alone returns false.
    /// </summary>
    private static bool IsDotPrefixedDirectoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            var normalizedPath = NormalizePath(path);
            var root = Path.GetPathRoot(normalizedPath);
            var relativePath = string.IsNullOrWhiteSpace(root)
                ? normalizedPath
                : Path.GetRelativePath(root, normalizedPath);
            if (string.IsNullOrWhiteSpace(relativePath) || string.Equals(relativePath, ".", StringComparison.Ordinal))
                return false;

            return relativePath
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
                .Any(segment => segment.Length > 1 && segment[0] == '.');
        }
        catch
        {
            return false;
        }
    }

    private async Task<IReadOnlyList<IdleIndexerResourceSnapshot>> LoadMergedResourcesAsync(
        CancellationToken cancellationToken,
        bool includeSuppressedCatalogs = true)
    {
        var catalogs = await _libraryService.GetCatalogsAsync(cancellationToken);
        // When suppressed catalogs are left out, the query gets every normalized catalog path plus
        // any alternate spelling stored in _mapKeySpellingByPath. Otherwise it gets null in place
        // of the path list.
        var mappedCandidates = await _libraryService.GetIdleIndexerFolderMapCandidatesAsync(
            DateTime.UtcNow,
            includeSuppressedCatalogs
                ? null
                : catalogs
                    .Select(catalog => NormalizePath(catalog.FolderPath))
                    .SelectMany(path => _mapKeySpellingByPath.TryGetValue(path, out var spelling)
                        ? [path, spelling]
                        : new[] { path })
                    .ToArray(),
            cancellationToken);
        var excludedPaths = (await _libraryService.GetExcludedFoldersAsync(cancellationToken))
            .Select(item => NormalizePath(item.Path))
            .ToArray();
        var stateList = await LoadStatesAsync(cancellationToken);
        // Entries that differ only in case or trailing separators collapse to one key, and the
        // first entry found wins.
        var mappedEntriesByPath = mappedCandidates
            .GroupBy(entry => NormalizePath(entry.FolderPath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Persisted states are keyed by their stored FolderPath as it stands, without normalizing
        // it again.
        var statesByPath = stateList
            .GroupBy(item => item.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var catalogsByPath = catalogs
            .GroupBy(item => NormalizePath(item.FolderPath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Search states are requested for all catalogs at once, and Task.WhenAll waits for every
        // request to finish.
        var searchStateTasks = catalogs
            .Select(async catalog => new
            {
                catalog.CatalogId,
                State = await _libraryService.GetCatalogSearchStateAsync(catalog.CatalogId, cancellationToken),
            });
        var searchStates = await Task.WhenAll(searchStateTasks);
        var searchStatesByCatalogId = searchStates.ToDictionary(item => item.CatalogId, item => item.State);
        var candidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Catalog folders are included unless they are excluded or dot-prefixed. When suppressed
        // catalogs are left out, a catalog also drops if its map entry exists but is no longer a
        // candidate. A catalog with no map entry is kept.
        foreach (var catalog in catalogs)
        {
            var folderPath = NormalizePath(catalog.FolderPath);
            if (IsPathExcluded(folderPath, excludedPaths) || IsDotPrefixedDirectoryPath(folderPath))
                continue;

            if (!includeSuppressedCatalogs
                && mappedEntriesByPath.TryGetValue(folderPath, out var mappedEntry)
                && !IsMappedFolderCandidate(mappedEntry))
            {
                continue;
            }

            candidatePaths.Add(folderPath);
        }

        // Mapped candidates go into the same case-insensitive set, so a folder that is both a
        // catalog and a mapped candidate appears only once.
        foreach (var entry in mappedCandidates.Where(IsMappedFolderCandidate))
        {
            var folderPath = NormalizePath(entry.FolderPath);
            if (IsPathExcluded(folderPath, excludedPaths) || IsDotPrefixedDirectoryPath(folderPath))
                continue;

            candidatePaths.Add(folderPath);
        }

        // A folder with no persisted state defaults to enabled, and one with no progress record
        // reports zero progress. The result is sorted by path, ignoring case.
        return candidatePaths
            .Select(path =>
            {
                statesByPath.TryGetValue(path, out var state);
                catalogsByPath.TryGetValue(path, out var catalog);
                var searchState = catalog is not null && searchStatesByCatalogId.TryGetValue(catalog.CatalogId, out var foundSearchState)
                    ? foundSearchState
                    : null;
                var progress = catalog is not null && _searchIndexProgressByCatalog.TryGetValue(catalog.CatalogId, out var foundProgress)
                    ? foundProgress
                    : null;
                return new IdleIndexerResourceSnapshot
                {
                    CatalogId = catalog?.CatalogId,
                    FolderPath = path,
                    IsEnabled = state?.IsEnabled ?? true,
                    DisabledReason = state?.DisabledReason,
                    DisabledAtUtc = state?.DisabledAtUtc,
                    LastAttemptUtc = state?.LastAttemptUtc,
                    LastIncompleteUtc = state?.LastIncompleteUtc,
                    LastSuccessUtc = state?.LastSuccessUtc,
                    PriorityQueuedAtUtc = state?.PriorityQueuedAtUtc,
                    NextUnavailableProbeUtc = state?.NextUnavailableProbeUtc,
                    LastFingerprintBackfillUtc = state?.LastFingerprintBackfillUtc,
                    LastContentHashBackfillUtc = state?.LastContentHashBackfillUtc,
                    LastMetadataBaselineUtc = state?.LastMetadataBaselineUtc,
                    LastError = state?.LastError,
                    SearchIndexState = searchState?.SearchIndexState,
                    SearchIndexProgressPercent = progress?.Percent ?? 0,
                    SearchIndexProcessedFiles = progress?.ProcessedFiles ?? 0,
                    SearchIndexTotalFiles = progress?.TotalFiles ?? 0,
                };
            })
            .OrderBy(item => item.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The exclusion list is read again on every call, so exclusions added since the last pass take
    /// effect at once.
    /// </summary>
    private async Task<bool> IsExcludedFolderAsync(string folderPath, CancellationToken cancellationToken)
    {
        var normalizedPath = NormalizePath(folderPath);
        var excludedPaths = (await _libraryService.GetExcludedFoldersAsync(cancellationToken))
            .Select(item => NormalizePath(item.Path))
            .ToArray();
        return IsPathExcluded(normalizedPath, excludedPaths);
    }

    /// <summary>
    /// The separator is appended before the prefix test. So excluding "D:\Photos" matches
    /// "D:\Photos" and "D:\Photos\2020" but not "D:\PhotosOld".
    /// </summary>
    private static bool IsPathExcluded(string folderPath, IReadOnlyList<string> excludedPaths)
    {
        foreach (var excludedPath in excludedPaths)
        {
            if (string.Equals(folderPath, excludedPath, StringComparison.OrdinalIgnoreCase))
                return true;

            if (folderPath.StartsWith(excludedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Each call reads the whole state list, changes one record and saves the whole list back. A
    /// folder with no record gets a new enabled record first. Listeners are notified only after the
    /// save completes.
    /// </summary>
    private async Task UpdateResourceStateAsync(
        string folderPath,
        Action<IdleIndexerResourceStatePersisted> update,
        CancellationToken cancellationToken)
    {
        var states = await LoadStatesAsync(cancellationToken);
        var state = states.FirstOrDefault(item => string.Equals(item.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            state = new IdleIndexerResourceStatePersisted { FolderPath = folderPath, IsEnabled = true };
            states.Add(state);
        }

        update(state);
        await SaveStatesAsync(states, cancellationToken);
        RaiseStateChanged();
    }

    private async Task MarkResourceUnavailableAsync(string folderPath, string errorMessage, CancellationToken cancellationToken)
    {
        // Missing devices are expected workflow states. Do not write ERROR rows for every probe;
        // this keeps idle discovery usable when users unplug external drives for long periods.
        var nextProbeUtc = DateTime.UtcNow.Add(ResourceUnavailableRetryInterval);
        await UpdateResourceStateAsync(folderPath, state =>
        {
            state.LastAttemptUtc = DateTime.UtcNow;
            state.LastIncompleteUtc = null;
            state.PriorityQueuedAtUtc = null;
            state.NextUnavailableProbeUtc = nextProbeUtc;
            // A blank error message is replaced with a generic text so the record always explains
            // why the folder is marked.
            state.LastError = string.IsNullOrWhiteSpace(errorMessage) ? "Resource became unavailable." : errorMessage;
        }, cancellationToken);
    }

    /// <summary>
    /// The method returns without writing anything when the folder has no device key or no map
    /// entry on that device. Success reschedules the folder after CandidateProbeInterval. A pending
    /// resume reschedules it after IncompleteResumeInterval and clears the error. A non-blank error
    /// marks it Unavailable and reschedules it after UnavailableProbeInterval. In every case except
    /// the error case, a folder with a catalog or at least one image is set back to Candidate.
    /// </summary>
    private async Task UpdateMappedFolderIndexStateAsync(
        string folderPath,
        bool success,
        string? error,
        CancellationToken cancellationToken,
        bool resumePending = false)
    {
        var normalizedPath = NormalizePath(folderPath);
        var deviceKey = GetDeviceKeyForFolder(normalizedPath);
        if (deviceKey is null)
            return;

        var entries = await _libraryService.GetIdleIndexerFolderMapsByDeviceAsync(deviceKey, cancellationToken);
        var entry = entries.FirstOrDefault(item => string.Equals(item.FolderPath, normalizedPath, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return;

        var now = DateTime.UtcNow;
        entry.LastIndexCheckUtc = now;
        entry.LastError = error;

        if (success)
        {
            entry.NextProbeUtc = now.Add(CandidateProbeInterval);
            if (entry.HasCatalog || entry.ImageFileCount > 0)
                entry.State = "Candidate";
        }
        else if (resumePending)
        {
            entry.NextProbeUtc = now.Add(IncompleteResumeInterval);
            entry.LastError = null;
            if (entry.HasCatalog || entry.ImageFileCount > 0)
                entry.State = "Candidate";
        }
        else if (!string.IsNullOrWhiteSpace(error))
        {
            entry.NextProbeUtc = now.Add(UnavailableProbeInterval);
            entry.State = "Unavailable";
        }
        else
        {
            entry.NextProbeUtc = now.Add(CandidateProbeInterval);
        }

        if (success || resumePending || string.IsNullOrWhiteSpace(error))
        {
            if (entry.HasCatalog || entry.ImageFileCount > 0)
                entry.State = "Candidate";
        }

        await _libraryService.UpsertIdleIndexerFolderMapsAsync([entry], cancellationToken);
    }

    /// <summary>
    /// If the folder has no map entry yet, child seeding is run and the lookup is tried once more.
    /// Whatever entry exists is then forced to Candidate and made due now. The resource state is
    /// re-enabled, its success, unavailable and error marks are cleared, and it is queued as a
    /// priority.
    /// </summary>
    private async Task PrepareFolderForReindexAsync(string folderPath, CancellationToken cancellationToken)
    {
        var normalizedPath = NormalizePath(folderPath);
        var folderEntry = await TryGetMappedFolderEntryAsync(normalizedPath, cancellationToken);

        if (folderEntry is null)
        {
            await SeedChildFoldersForMappingAsync(normalizedPath, cancellationToken);
            folderEntry = await TryGetMappedFolderEntryAsync(normalizedPath, cancellationToken);
        }

        if (folderEntry is not null)
        {
            folderEntry.State = "Candidate";
            folderEntry.NextProbeUtc = DateTime.UtcNow;
            folderEntry.LastError = null;
            await _libraryService.UpsertIdleIndexerFolderMapsAsync([folderEntry], cancellationToken);
        }

        await UpdateResourceStateAsync(normalizedPath, state =>
        {
            state.IsEnabled = true;
            state.DisabledReason = null;
            state.DisabledAtUtc = null;
            state.LastSuccessUtc = null;
            state.NextUnavailableProbeUtc = null;
            state.LastError = null;
            state.PriorityQueuedAtUtc = DateTime.UtcNow;
        }, cancellationToken);
    }

    private async Task WriteLogAsync(string message)
    {
        try
        {
            // The log timestamp uses local time, while the state records use UTC.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}";
            await File.AppendAllTextAsync(_logPath, line);
        }
        catch
        {
            // Logging must never disrupt indexing.
        }
    }

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When no catalog is open, idle work is allowed. An active scan of the current catalog, or a
    /// catalog that needs a rescan, holds idle work back.
    /// </summary>
    private bool IsCurrentCatalogReadyForIdle()
    {
        var current = _catalogService.Current;
        if (current is null)
            return true;

        if (_isCurrentCatalogScanActive)
            return false;

        return !current.NeedsRescan;
    }

    private void CatalogService_CurrentChanged(object? sender, CatalogState? e)
    {
        // The scan flag is cleared only when the current catalog becomes null. Switching from one
        // catalog to another leaves the flag as it was.
        if (e is null)
            _isCurrentCatalogScanActive = false;
    }

    private void CatalogService_ScanProgress(object? sender, ScanProgressEventArgs e)
    {
        var current = _catalogService.Current;
        // Progress events for folders other than the current catalog are ignored.
        if (current is null || !string.Equals(
                NormalizePath(current.FolderPath),
                NormalizePath(e.FolderPath),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Every phase other than "Complete" marks the scan as active. "Complete", compared without
        // regard to case, marks it inactive.
        _isCurrentCatalogScanActive = !string.Equals(e.Phase, "Complete", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Paths are made absolute and trailing separators are trimmed, so "D:\Photos\" and "D:\Photos"
    /// become the same key and "D:\" becomes "D:". All the case-insensitive lookups in this class
    /// depend on this form.
    /// </summary>
    private static string NormalizePath(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}

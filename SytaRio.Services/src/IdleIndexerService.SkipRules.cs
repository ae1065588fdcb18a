/*
 * Decides whether an idle-indexing folder resource should be skipped, and holds the scheduling
 * constants and small helpers used by the rest of the idle indexer. ShouldSkipResourceAsync runs
 * its checks in a fixed order: configured exclusions, system paths, dot-prefixed directories, the
 * unavailable-probe backoff, the folder-map entry if one exists, and finally the share of image
 * files among the folder's top-level files. Most skips stamp LastAttemptUtc or mark the resource
 * unavailable, then write a log line. A folder with too few images gets itself and its children
 * upserted into the folder map through SeedChildFoldersForMappingAsync, so the children can be
 * judged one by one. The remaining helpers cover disk-full detection, Windows input-idle time, an
 * already-completed signal, ulong blob encoding, and the shape of persisted per-folder state.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Microsoft.Data.Sqlite;

#nullable disable

namespace SytaRio.Services;

public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RequiredIdle = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan ForegroundIdleDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RescanCooldown = TimeSpan.FromHours(6);

    /// <summary>
    /// Of this group, only ResourceUnavailableRetryInterval is read in this part, and only to print
    /// the next probe time in skip log lines.
    /// </summary>
    private static readonly TimeSpan FixedDeviceMapTtl = TimeSpan.FromDays(7);
    private static readonly TimeSpan RemovableDeviceMapTtl = TimeSpan.FromDays(1);
    private static readonly TimeSpan CandidateProbeInterval = TimeSpan.FromHours(12);
    private static readonly TimeSpan IgnoredProbeInterval = TimeSpan.FromDays(21);
    private static readonly TimeSpan UnavailableProbeInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan ResourceUnavailableRetryInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan IncompleteResumeInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromDays(3);
    private static readonly TimeSpan ContentHashBackfillInterval = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan MetadataBaselineInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan VersionSweepInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Matched only against the last path segment, ignoring case, so a folder such as
    /// D:\Backup\AppData is skipped on any drive and at any depth.
    /// </summary>
    private static readonly HashSet<string> ExcludedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows",
        "Program Files",
        "Program Files (x86)",
        "ProgramData",
        "$Recycle.Bin",
        "System Volume Information",
        "Recovery",
        "PerfLogs",
        "MSOCache",
        "AppData"
    };
    /// <summary>
    /// Built once when the type is initialized, by lowercasing each supported image and raw
    /// extension.
    /// </summary>
    private static readonly string[] VisualFingerprintBackfillImageExtensions = SytaRio.Core.Models.MediaFileSupport.SupportedImageAndRawExtensions
        .Select(static extension => extension.ToLowerInvariant())
        .ToArray();

    /// <summary>
    /// Checks against the root followed by a separator rather than the bare root, so a root of
    /// C:\Photos matches C:\Photos\2020 but not C:\Photos2. Both separator characters are accepted,
    /// and a blank argument on either side gives false.
    /// </summary>
    private static bool IsSameOrDescendantPath(string candidatePath, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(rootPath))
            return false;

        var normalizedCandidate = NormalizePath(candidatePath);
        var normalizedRoot = NormalizePath(rootPath);

        return string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase)
               || normalizedCandidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || normalizedCandidate.StartsWith(normalizedRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when the resource should be skipped, and the order of the checks decides which
    /// reason gets logged. allowLowImageShareBypass overrides the unavailable backoff, the map
    /// state and a low image share. It does not override the path exclusions or a mapped folder
    /// that has gone missing.
    /// </summary>
    private async Task<bool> ShouldSkipResourceAsync(
        SytaRio.Core.Models.IdleIndexerResourceSnapshot resource,
        CancellationToken ct,
        bool allowLowImageShareBypass = false)
    {
        var folderPath = resource.FolderPath;
        if (await IsExcludedFolderAsync(folderPath, ct))
        {
            await UpdateResourceStateAsync(folderPath, state => state.LastAttemptUtc = DateTime.UtcNow, ct);
            await WriteLogAsync($"Skipped resource: path={folderPath}, reason=excluded-path");
            return true;
        }

        if (IsSystemExcludedPath(folderPath))
        {
            await UpdateResourceStateAsync(folderPath, state => state.LastAttemptUtc = DateTime.UtcNow, ct);
            await WriteLogAsync($"Skipped resource: path={folderPath}, reason=system-path");
            return true;
        }
        if (IsDotPrefixedDirectoryPath(folderPath))
        {
            await UpdateResourceStateAsync(folderPath, state => state.LastAttemptUtc = DateTime.UtcNow, ct);
            await WriteLogAsync($"Skipped resource: path={folderPath}, reason=dot-prefixed-directory");
            return true;
        }

        // Backoff skip: while the next probe time is still in the future, the resource is skipped
        // without touching state or writing a log.
        if (resource.NextUnavailableProbeUtc is { } nextUnavailableProbeUtc
            && nextUnavailableProbeUtc > DateTime.UtcNow
            && !allowLowImageShareBypass)
            return true;

        // When the folder has a map entry, that entry alone decides the outcome, and the image
        // share is never computed for it.
        var mappedEntry = await TryGetMappedFolderEntryAsync(folderPath, ct);
        if (mappedEntry is not null)
        {
            // A mapped folder that has vanished is marked unavailable in both the folder map and
            // the resource state.
            if (!StorageAvailabilityHelper.DirectoryExistsSafe(folderPath))
            {
                await UpdateMappedFolderIndexStateAsync(
                        folderPath,
                        success: false,
                        error: "Mapped folder is unavailable.",
                        ct);
                await MarkResourceUnavailableAsync(folderPath, "Mapped folder is unavailable.", ct)
                    .ConfigureAwait(false);
                await WriteLogAsync(
                    $"Skipped resource: path={folderPath}, reason=resource-unavailable, details=Mapped folder is unavailable., nextProbeUtc={DateTime.UtcNow.Add(ResourceUnavailableRetryInterval):O}");
                return true;
            }

            if (allowLowImageShareBypass)
            {
                // The bypass promotes the entry to Candidate with an immediate probe time and a
                // cleared error, and saves it before the folder is indexed. The log line that
                // follows shows the updated state.
                if (!string.Equals(mappedEntry.State, "Candidate", StringComparison.OrdinalIgnoreCase))
                {
                    mappedEntry.State = "Candidate";
                    mappedEntry.NextProbeUtc = DateTime.UtcNow;
                    mappedEntry.LastError = null;
                    await _libraryService.UpsertIdleIndexerFolderMapsAsync(new[] { mappedEntry }, ct);
                }

                await WriteLogAsync($"Manual bypass: path={folderPath}, mappedState={mappedEntry.State}");
                return false;
            }

            // The skip reason carries the entry's own State text, so each map state gets its own
            // reason.
            if (!IsMappedFolderCandidate(mappedEntry))
            {
                await UpdateResourceStateAsync(folderPath, state => state.LastAttemptUtc = DateTime.UtcNow, ct);
                await WriteLogAsync($"Skipped resource: path={folderPath}, reason=map-state-{mappedEntry.State}");
                return true;
            }

            return false;
        }

        // Null means either the directory does not exist or it has no countable top-level files. A
        // null share never causes a skip.
        double? fileShare;
        try
        {
            // Only exceptions that StorageAvailabilityHelper classifies as unavailability are
            // caught here; any other exception reaches the caller.
            fileShare = GetIndexedFileShare(folderPath);
        }
        catch (Exception ex) when (StorageAvailabilityHelper.TryClassifyUnavailable(
                                       folderPath,
                                       ex,
                                       out _,
                                       out _,
                                       out var unavailableMessage))
        {
            await MarkResourceUnavailableAsync(folderPath, unavailableMessage, ct).ConfigureAwait(false);
            await WriteLogAsync(
                $"Skipped resource: path={folderPath}, reason=resource-unavailable, details={unavailableMessage}, nextProbeUtc={DateTime.UtcNow.Add(ResourceUnavailableRetryInterval):O}");
            return true;
        }

        // Example: 3 previewable images among 20 counted files gives 0.15, and the folder is
        // skipped if that is below MinimumImageShare.
        if (fileShare.HasValue && fileShare.Value < MinimumImageShare)
        {
            if (allowLowImageShareBypass)
            {
                await WriteLogAsync(
                    $"Manual bypass: path={folderPath}, reason=low-image-share, share={fileShare.Value:P0}, threshold={MinimumImageShare:P0}");
                return false;
            }

            // The returned count leaves out the parent entry, so the log reports only the child
            // folders that were queued for mapping.
            var seededChildren = await SeedChildFoldersForMappingAsync(folderPath, ct);
            await UpdateResourceStateAsync(folderPath, state => state.LastAttemptUtc = DateTime.UtcNow, ct);
            await WriteLogAsync(
                $"Skipped resource: path={folderPath}, reason=low-image-share, share={fileShare.Value:P0}, threshold={MinimumImageShare:P0}, seededChildren={seededChildren}");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns 0 without writing anything when the folder has no device key. The generation ID
    /// comes from the device map if it has one, otherwise from the first non-blank ID among the
    /// device's existing entries, otherwise from a new GUID written as 32 hex digits.
    /// </summary>
    private async Task<int> SeedChildFoldersForMappingAsync(string folderPath, CancellationToken ct)
    {
        var normalizedPath = NormalizePath(folderPath);
        var deviceKey = GetDeviceKeyForFolder(normalizedPath);
        if (string.IsNullOrWhiteSpace(deviceKey))
            return 0;

        var existingMaps = await _libraryService.GetIdleIndexerFolderMapsByDeviceAsync(deviceKey, ct);
        // If two stored entries have the same FolderPath apart from letter case, ToDictionary
        // throws ArgumentException.
        var existingEntries = existingMaps.ToDictionary(entry => entry.FolderPath, StringComparer.OrdinalIgnoreCase);
        var deviceMaps = await _libraryService.GetIdleIndexerDeviceMapsAsync(ct);
        var deviceMap = deviceMaps.FirstOrDefault(map => string.Equals(map.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase));
        var generationId = deviceMap?.CurrentGenerationId;
        if (string.IsNullOrWhiteSpace(generationId))
        {
            generationId = existingEntries.Values.Select(entry => entry.GenerationId).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                           ?? Guid.NewGuid().ToString("N");
        }

        // Any field the stored device map lacks gets a default: the device key becomes the root,
        // the drive type is probed, the state is Ready and the frontier list is empty.
        var selectedDeviceMap = new IdleIndexerDeviceMap
        {
            DeviceKey = deviceKey,
            RootPath = deviceMap?.RootPath ?? deviceKey,
            DriveType = deviceMap?.DriveType ?? TryGetDriveType(deviceKey),
            State = deviceMap?.State ?? IdleIndexerDeviceMapState.Ready,
            CurrentGenerationId = generationId,
            FrontierPaths = deviceMap?.FrontierPaths ?? Array.Empty<string>()
        };
        var nowUtc = DateTime.UtcNow;
        var updatedEntries = new List<IdleIndexerFolderMapEntry>();
        var discoveredParent = BuildFolderMapEntry(normalizedPath, selectedDeviceMap, existingEntries, nowUtc);
        updatedEntries.Add(discoveredParent.Entry);
        // Children are visited in case-insensitive order so the upsert batch comes out the same
        // each time, and each child is filtered against the device root.
        foreach (var child in discoveredParent.ChildFolders.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            if (ShouldExcludeFolderFromMap(child, selectedDeviceMap.RootPath))
                continue;

            updatedEntries.Add(BuildFolderMapEntry(child, selectedDeviceMap, existingEntries, nowUtc).Entry);
        }

        if (updatedEntries.Count == 0)
            return 0;

        await _libraryService.UpsertIdleIndexerFolderMapsAsync(updatedEntries, ct);
        // The parent is always the first entry. For example, a parent plus 4 kept children makes 5
        // entries and returns 4.
        return Math.Max(0, updatedEntries.Count - 1);
    }

    private async Task<IdleIndexerFolderMapEntry?> TryGetMappedFolderEntryAsync(
        string folderPath,
        CancellationToken ct)
    {
        // The lookup ignores case and fetches every entry for the device before picking the one
        // that matches.
        var normalizedPath = NormalizePath(folderPath);
        var deviceKey = GetDeviceKeyForFolder(normalizedPath);
        if (deviceKey is null)
            return null;

        var mappedEntry = (await _libraryService.GetIdleIndexerFolderMapsByDeviceAsync(deviceKey, ct))
            .FirstOrDefault(entry => string.Equals(entry.FolderPath, normalizedPath, StringComparison.OrdinalIgnoreCase));
        // When the stored spelling differs from the normalized path only in case, the stored
        // spelling is recorded under the normalized path in _mapKeySpellingByPath.
        if (mappedEntry is not null && !string.Equals(mappedEntry.FolderPath, normalizedPath, StringComparison.Ordinal))
        {
            _mapKeySpellingByPath[normalizedPath] = mappedEntry.FolderPath;
        }

        return mappedEntry;
    }

    /// <summary>
    /// Returns the DriveType enum name as text. If DriveInfo throws for any reason, such as a key
    /// that is not a valid drive, it reports "Fixed".
    /// </summary>
    private static string TryGetDriveType(string deviceKey)
    {
        try
        {
            return new DriveInfo(deviceKey).DriveType.ToString();
        }
        catch
        {
            return DriveType.Fixed.ToString();
        }
    }

    /// <summary>
    /// A path is excluded if its last segment is in ExcludedFolderNames, or if it equals or lies
    /// under one of the seven special folders. Special folders that resolve to an empty string are
    /// ignored.
    /// </summary>
    private static bool IsSystemExcludedPath(string folderPath)
    {
        var normalizedPath = NormalizePath(folderPath);
        var folderName = Path.GetFileName(normalizedPath);
        if (ExcludedFolderNames.Contains(folderName))
            return true;

        foreach (var knownPath in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                     Environment.GetFolderPath(Environment.SpecialFolder.System),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                 })
        {
            if (string.IsNullOrWhiteSpace(knownPath))
                continue;

            var normalizedKnownPath = NormalizePath(knownPath);
            // Only Path.DirectorySeparatorChar is tried as the joining character here, not the
            // alternate separator.
            if (string.Equals(normalizedPath, normalizedKnownPath, StringComparison.OrdinalIgnoreCase)
                || normalizedPath.StartsWith(
                    normalizedKnownPath + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts only the folder's direct files. It skips inaccessible entries and system-attributed
    /// files during enumeration, then drops hidden files after a per-file attribute read. Example:
    /// 12 counted files with 9 previewable images gives 0.75.
    /// </summary>
    private static double? GetIndexedFileShare(string folderPath)
    {
        if (!Directory.Exists(folderPath))
            return null;

        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.System
        };

        var totalFiles = 0;
        var imageFiles = 0;
        foreach (var filePath in Directory.EnumerateFiles(folderPath, "*", options))
        {
            var fileAttributes = File.GetAttributes(filePath);
            if ((fileAttributes & FileAttributes.Hidden) != 0)
                continue;

            totalFiles++;
            if (MediaFileSupport.IsPreviewableImagePath(filePath))
                imageFiles++;
        }

        // Returning null here prevents a division by zero, and it means an empty folder never
        // counts as having a low image share.
        if (totalFiles == 0)
            return null;

        return (double)imageFiles / totalFiles;
    }

    /// <summary>
    /// Only a disk-full condition produces an automatic disable message; for any other error, null
    /// means there is no reason to disable.
    /// </summary>
    private static string? TryGetDisableReason(Exception ex)
    {
        if (IsDiskFullException(ex))
            return "Disabled automatically: no free disk space for thumbnails or database writes.";

        return null;
    }

    private static bool IsDiskFullException(Exception ex)
    {
        // SQLite result code 13 is SQLITE_FULL.
        if (ex is SqliteException sqliteEx && sqliteEx.SqliteErrorCode == 13)
        {
            return true;
        }

        if (ex is IOException ioEx)
        {
            // The Win32 error code sits in the low 16 bits of the HResult, so the mask lets the
            // check work whatever facility bits are set.
            const int errorDiskFull = 112;
            if ((ioEx.HResult & 0xFFFF) == errorDiskFull)
                return true;
        }

        // Walks the InnerException chain recursively, so a disk-full error wrapped by other layers
        // is still recognized.
        return ex.InnerException is not null && IsDiskFullException(ex.InnerException);
    }

    /// <summary>
    /// On non-Windows systems, or when the input query fails, this returns zero, which reads as no
    /// idle time at all.
    /// </summary>
    private static TimeSpan GetSystemIdleTime()
    {
        if (!OperatingSystem.IsWindows())
            return TimeSpan.Zero;

        if (!TryGetLastInputInfo(out var info))
            return TimeSpan.Zero;

        // Both values are 32-bit millisecond tick counts, and unsigned wraparound keeps the
        // difference correct across a rollover. Example: DwTime 4294967000 and a tick count of 200
        // give 496 ms.
        var idleMilliseconds = unchecked((uint)Environment.TickCount - info.DwTime);
        return TimeSpan.FromMilliseconds(idleMilliseconds);
    }

    [SupportedOSPlatform("windows")]
    private static bool TryGetLastInputInfo(out LastInputInfo info)
    {
        // Win32 requires the size field to be set to the struct's size before GetLastInputInfo is
        // called.
        info = new LastInputInfo
        {
            CbSize = (uint)Marshal.SizeOf<LastInputInfo>(),
            DwTime = 0
        };

        return GetLastInputInfo(ref info);
    }

    /// <summary>
    /// Hands back a source that has already completed, so code that awaits its Task continues at
    /// once; continuations of later sources made this way run asynchronously.
    /// </summary>
    private static TaskCompletionSource<bool> CreateCompletedSignal()
    {
        var signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.TrySetResult(true);
        return signal;
    }

    /// <summary>
    /// A null value stays null. Otherwise the result is 8 bytes in the machine's byte order, so on
    /// little-endian hardware 1 becomes 01 followed by seven zero bytes.
    /// </summary>
    private static byte[]? EncodeUInt64Blob(ulong? value)
    {
        if (value is null)
            return null;

        var bytes = BitConverter.GetBytes(value.Value);
        return bytes.Length == sizeof(ulong) ? bytes : bytes.Take(sizeof(ulong)).ToArray();
    }

    private sealed record VisualFingerprintBackfillCandidate(Guid FileId, string RelativePath);

    /// <summary>
    /// Per-folder scheduling and error state. A new instance has an empty path and is enabled, and
    /// each timestamp is null until set.
    /// </summary>
    private sealed class IdleIndexerResourceStatePersisted
    {
        public string FolderPath { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        public string? DisabledReason { get; set; }
        public DateTime? DisabledAtUtc { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        public DateTime? LastIncompleteUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
        public DateTime? PriorityQueuedAtUtc { get; set; }
        public DateTime? NextUnavailableProbeUtc { get; set; }
        public DateTime? LastFingerprintBackfillUtc { get; set; }
        public DateTime? LastContentHashBackfillUtc { get; set; }
        public DateTime? LastMetadataBaselineUtc { get; set; }
        public DateTime? LastMaintenanceUtc { get; set; }
        public string? LastError { get; set; }
    }

    private sealed record SearchIndexProgressState(
        int Percent,
        int ProcessedFiles,
        int TotalFiles,
        string Phase);
}

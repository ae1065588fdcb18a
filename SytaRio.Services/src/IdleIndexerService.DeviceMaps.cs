/*
 * Manages the idle indexer's persisted work state: it writes image fingerprint batches, runs
 * discovery slices and keeps per-drive device maps current. Device maps flow through one cycle.
 * SyncLocalDeviceMapsAsync merges the ready local drives with the stored maps and upserts them.
 * NeedsDeviceMapWork and the ordering in RunNextDeviceMapSliceAsync then pick one map for
 * ProcessDeviceMapSliceAsync, and PrepareDeviceMapForProcessing decides whether that map starts a
 * new mapping generation or resumes its frontier. Busy state is shared through _stateLock and
 * announced with RaiseStateChanged. CleanupDotPrefixedStateAsync removes dot-prefixed folder paths
 * from every stored structure: resource states, folder maps, device maps and discovery state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services
{
    public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
    {
        /// <summary>
        /// Replaces the stored whole-image fingerprint of each record's file within a single
        /// transaction. Both commands are built once, and only their parameter values change per
        /// record.
        /// </summary>
        private async Task PersistVisualFingerprintBackfillBatchAsync(string databasePath, IReadOnlyList<VisualFingerprintRecord> records, CancellationToken ct)
        {
            // An empty batch returns before any connection, transaction or coordinator call is
            // made.
            if (records.Count == 0)
            {
                return;
            }

            // The work is passed to SqliteWriteCoordinator as a delegate, and that delegate uses
            // writeCt rather than the outer token for its database calls.
            await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async (CancellationToken writeCt) =>
            {
                await using SqliteConnection connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
                await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(writeCt);

                await using SqliteCommand deleteCommand = connection.CreateCommand();
                deleteCommand.Transaction = transaction;
                // Only rows with a NULL timestamp_ms and type "image" are removed, so any
                // timestamped fingerprints for the same file are left in place.
                deleteCommand.CommandText = "DELETE FROM visual_fingerprints\nWHERE file_id = @FileId\n  AND fingerprint_type = @FingerprintType\n  AND timestamp_ms IS NULL;";
                SqliteParameter deleteFileId = deleteCommand.Parameters.Add("@FileId", SqliteType.Text);
                deleteCommand.Parameters.AddWithValue("@FingerprintType", "image");

                await using SqliteCommand insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = "INSERT INTO visual_fingerprints (\n    fingerprint_id,\n    file_id,\n    fingerprint_type,\n    fingerprint_profile,\n    timestamp_ms,\n    dhash64,\n    phash64,\n    source_width,\n    source_height,\n    created_at_utc\n)\nVALUES (\n    @FingerprintId,\n    @FileId,\n    @FingerprintType,\n    @FingerprintProfile,\n    NULL,\n    @DHash64,\n    @PHash64,\n    @SourceWidth,\n    @SourceHeight,\n    @CreatedAtUtc\n);";
                SqliteParameter insertFingerprintId = insertCommand.Parameters.Add("@FingerprintId", SqliteType.Text);
                SqliteParameter insertFileId = insertCommand.Parameters.Add("@FileId", SqliteType.Text);
                insertCommand.Parameters.AddWithValue("@FingerprintType", "image");
                SqliteParameter insertProfile = insertCommand.Parameters.Add("@FingerprintProfile", SqliteType.Text);
                SqliteParameter insertDHash64 = insertCommand.Parameters.Add("@DHash64", SqliteType.Blob);
                SqliteParameter insertPHash64 = insertCommand.Parameters.Add("@PHash64", SqliteType.Blob);
                SqliteParameter insertSourceWidth = insertCommand.Parameters.Add("@SourceWidth", SqliteType.Integer);
                SqliteParameter insertSourceHeight = insertCommand.Parameters.Add("@SourceHeight", SqliteType.Integer);
                SqliteParameter insertCreatedAtUtc = insertCommand.Parameters.Add("@CreatedAtUtc", SqliteType.Text);

                // Each record's delete runs before its insert. If two records share a MediaFileId,
                // the second delete removes the first insert, so the last one in the list is the
                // row that remains.
                foreach (VisualFingerprintRecord record in records)
                {
                    deleteFileId.Value = record.MediaFileId.ToString("D");
                    await deleteCommand.ExecuteNonQueryAsync(writeCt);

                    insertFingerprintId.Value = record.Id.ToString("D");
                    insertFileId.Value = record.MediaFileId.ToString("D");
                    insertProfile.Value = record.FingerprintProfile;
                    byte[] dHashBlob = EncodeUInt64Blob(record.DHash64);
                    byte[] pHashBlob = EncodeUInt64Blob(record.PHash64);
                    // A null result from EncodeUInt64Blob is stored as SQL NULL, because the
                    // parameter needs DBNull.Value rather than a C# null.
                    insertDHash64.Value = dHashBlob != null ? dHashBlob : DBNull.Value;
                    insertPHash64.Value = pHashBlob != null ? pHashBlob : DBNull.Value;
                    insertSourceWidth.Value = record.SourceWidth.HasValue ? record.SourceWidth.Value : DBNull.Value;
                    insertSourceHeight.Value = record.SourceHeight.HasValue ? record.SourceHeight.Value : DBNull.Value;
                    // The "O" round-trip format keeps the full precision and kind of CreatedAtUtc
                    // in the text column.
                    insertCreatedAtUtc.Value = record.CreatedAtUtc.ToString("O");
                    await insertCommand.ExecuteNonQueryAsync(writeCt);
                }

                // All deletes and inserts become visible together at this commit. If an exception
                // or cancellation happens earlier, the transaction is disposed without committing.
                await transaction.CommitAsync(writeCt);
            }, ct);
        }

        /// <summary>
        /// Runs one discovery slice and returns whether it did any work. While it runs, it mirrors
        /// the folder being scanned into the shared busy state.
        /// </summary>
        private async Task<bool> RunNextDiscoverySliceAsync(string trigger, CancellationToken ct)
        {
            // Every reported path marks the indexer busy with Discovery and updates the current
            // folder under _stateLock. It then raises a state change outside the lock.
            var progress = new Progress<string>(path =>
            {
                lock (_stateLock)
                {
                    _isBusy = true;
                    _currentWorkKind = IdleIndexerWorkKind.Discovery;
                    // A blank path shows as "Discovery"; any other path is normalized before it is
                    // displayed.
                    _currentFolderPath = string.IsNullOrWhiteSpace(path) ? "Discovery" : NormalizePath(path);
                    _lastCycleUtc = DateTime.UtcNow;
                }

                RaiseStateChanged();
            });

            try
            {
                // The continuation delegate re-checks ShouldContinueIdleWork on each call, so the
                // slice can stop as soon as idle conditions lapse.
                var result = await _discoveryService.RunNextSliceAsync(trigger, () => ShouldContinueIdleWork(trigger), progress, ct);
                return result.DidWork;
            }
            finally
            {
                lock (_stateLock)
                {
                    // The busy state is cleared when the folder is the "Discovery" placeholder, or
                    // when a folder is set and no search-rebuild catalog path is active. The state
                    // change is raised even when nothing was cleared.
                    if (string.Equals(_currentFolderPath, "Discovery", StringComparison.OrdinalIgnoreCase)
                        || _currentFolderPath != null && _currentSearchRebuildCatalogPath == null)
                    {
                        _isBusy = false;
                        _currentWorkKind = IdleIndexerWorkKind.None;
                        _currentFolderPath = null;
                    }
                }

                RaiseStateChanged();
            }
        }

        /// <summary>
        /// A missing or blank setting counts as enabled. For example, "False" yields false, while
        /// "no" fails to parse and yields true.
        /// </summary>
        private async Task<bool> LoadEnabledAsync(CancellationToken ct)
        {
            string value = await _libraryService.GetSettingAsync(KeyEnabled, ct);
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // bool.TryParse ignores case, so "TRUE" and "false" are both accepted.
            return bool.TryParse(value, out bool enabled) ? enabled : true;
        }

        /// <summary>
        /// Reads the resource-state list from a JSON setting and falls back to an empty list.
        /// </summary>
        private async Task<List<IdleIndexerResourceStatePersisted>> LoadStatesAsync(CancellationToken ct)
        {
            string json = await _libraryService.GetSettingAsync(KeyResourceStates, ct);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<IdleIndexerResourceStatePersisted>();
            }

            // Malformed JSON, and JSON that deserializes to null, both give an empty list instead
            // of an exception.
            try
            {
                return JsonSerializer.Deserialize<List<IdleIndexerResourceStatePersisted>>(json, _jsonOptions)
                    ?? new List<IdleIndexerResourceStatePersisted>();
            }
            catch
            {
                return new List<IdleIndexerResourceStatePersisted>();
            }
        }

        /// <summary>
        /// Overwrites the whole stored list, so callers pass the complete set of states to keep.
        /// </summary>
        private async Task SaveStatesAsync(List<IdleIndexerResourceStatePersisted> states, CancellationToken ct)
        {
            string json = JsonSerializer.Serialize(states, _jsonOptions);
            await _libraryService.SetSettingAsync(KeyResourceStates, json, ct);
        }

        /// <summary>
        /// The four counters only feed the summary log line. The log is written only when at least
        /// one store actually changed.
        /// </summary>
        private async Task CleanupDotPrefixedStateAsync(CancellationToken ct)
        {
            int removedStateCount = 0;
            int removedFolderMapCount = 0;
            int updatedDeviceMapCount = 0;
            bool updatedDiscoveryState = false;

            List<IdleIndexerResourceStatePersisted> states = await LoadStatesAsync(ct);
            // States are saved only when filtering removed one. For example, 5 loaded and 3 kept
            // gives removedStateCount 2 and one save.
            List<IdleIndexerResourceStatePersisted> keptStates = states
                .Where(state => !IsDotPrefixedDirectoryPath(state.FolderPath))
                .ToList();
            if (keptStates.Count != states.Count)
            {
                removedStateCount = states.Count - keptStates.Count;
                await SaveStatesAsync(keptStates, ct);
            }

            IReadOnlyList<IdleIndexerDeviceMap> deviceMaps = await _libraryService.GetIdleIndexerDeviceMapsAsync(ct);
            var folderPathsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var updatedDeviceMaps = new List<IdleIndexerDeviceMap>();

            foreach (IdleIndexerDeviceMap deviceMap in deviceMaps)
            {
                // Dot-prefixed folder-map paths from all devices are gathered into one
                // case-insensitive set, so duplicates across devices are deleted with a single
                // call.
                foreach (IdleIndexerFolderMapEntry entry in await _libraryService.GetIdleIndexerFolderMapsByDeviceAsync(deviceMap.DeviceKey, ct))
                {
                    if (IsDotPrefixedDirectoryPath(entry.FolderPath))
                    {
                        folderPathsToDelete.Add(entry.FolderPath);
                    }
                }

                // Distinct also merges paths that differ only in case. For example, ["D:\\a",
                // "d:\\A"] becomes one entry, and the changed count alone causes the map to be
                // rewritten.
                string[] frontierPaths = deviceMap.FrontierPaths
                    .Where(path => !IsDotPrefixedDirectoryPath(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // A null LastCompletedPath is checked as an empty string, and a dot-prefixed path
                // is reset to null.
                string lastCompletedPath = IsDotPrefixedDirectoryPath(deviceMap.LastCompletedPath ?? string.Empty) ? null : deviceMap.LastCompletedPath;

                // A map is rewritten only if its frontier shrank or its last completed path was
                // cleared. Unchanged maps are not upserted.
                if (frontierPaths.Length != deviceMap.FrontierPaths.Count
                    || !string.Equals(lastCompletedPath, deviceMap.LastCompletedPath, StringComparison.OrdinalIgnoreCase))
                {
                    // A new map is built with every field copied, so only the frontier and the
                    // last completed path differ from the stored one.
                    updatedDeviceMaps.Add(new IdleIndexerDeviceMap
                    {
                        DeviceKey = deviceMap.DeviceKey,
                        RootPath = deviceMap.RootPath,
                        DriveType = deviceMap.DriveType,
                        State = deviceMap.State,
                        LastSeenUtc = deviceMap.LastSeenUtc,
                        LastMapStartedUtc = deviceMap.LastMapStartedUtc,
                        LastMapCompletedUtc = deviceMap.LastMapCompletedUtc,
                        MapExpiryUtc = deviceMap.MapExpiryUtc,
                        LastCompletedPath = lastCompletedPath,
                        CurrentGenerationId = deviceMap.CurrentGenerationId,
                        FrontierPaths = frontierPaths,
                        LastError = deviceMap.LastError
                    });
                }
            }

            // Folder-map deletion and device-map upsert each happen at most once, after all
            // devices have been scanned.
            if (folderPathsToDelete.Count > 0)
            {
                removedFolderMapCount = folderPathsToDelete.Count;
                await _libraryService.DeleteIdleIndexerFolderMapsAsync(folderPathsToDelete.ToArray(), ct);
            }

            if (updatedDeviceMaps.Count > 0)
            {
                updatedDeviceMapCount = updatedDeviceMaps.Count;
                await _libraryService.UpsertIdleIndexerDeviceMapsAsync(updatedDeviceMaps, ct);
            }

            DiscoveryStateRecord discoveryState = await _libraryService.GetDiscoveryStateAsync(ct);
            // Discovery state gets the same treatment: a dot-prefixed current path becomes null,
            // and dot-prefixed pending roots are dropped.
            string currentPath = IsDotPrefixedDirectoryPath(discoveryState.CurrentPath ?? string.Empty) ? null : discoveryState.CurrentPath;
            string[] pendingRoots = discoveryState.PendingRoots
                .Where(path => !IsDotPrefixedDirectoryPath(path))
                .ToArray();

            if (!string.Equals(currentPath, discoveryState.CurrentPath, StringComparison.OrdinalIgnoreCase)
                || pendingRoots.Length != discoveryState.PendingRoots.Count)
            {
                updatedDiscoveryState = true;
                // IsRunning is kept only while pending roots remain, so removing the last root
                // also ends the stored run.
                await _libraryService.SetDiscoveryStateAsync(new DiscoveryStateRecord
                {
                    LastRunUtc = discoveryState.LastRunUtc,
                    CurrentPath = currentPath,
                    PendingRoots = pendingRoots,
                    IsRunning = discoveryState.IsRunning && pendingRoots.Length != 0
                }, ct);
            }

            // The log shows per-store counts, so a run that changed nothing writes no log line.
            if (removedStateCount > 0 || removedFolderMapCount > 0 || updatedDeviceMapCount > 0 || updatedDiscoveryState)
            {
                await WriteLogAsync($"Dot-path cleanup completed: removedResourceStates={removedStateCount}, removedFolderMaps={removedFolderMapCount}, updatedDeviceMaps={updatedDeviceMapCount}, updatedDiscoveryState={updatedDiscoveryState}");
            }
        }

        /// <summary>
        /// Syncs drives first so the pick sees fresh availability. It returns false only when no
        /// map needs work.
        /// </summary>
        private async Task<bool> RunNextDeviceMapSliceAsync(string trigger, CancellationToken ct)
        {
            List<IdleIndexerDeviceMap> deviceMaps = (await SyncLocalDeviceMapsAsync(ct)).ToList();
            DateTime nowUtc = DateTime.UtcNow;
            // Maps already in Mapping state come first. Next come maps that never completed
            // (MinValue), then those with the oldest completion time, then maps in root-path
            // order. For example, an in-progress E:\ is chosen before a C:\ that never completed.
            IdleIndexerDeviceMap nextMap = deviceMaps
                .Where(NeedsDeviceMapWork)
                .OrderBy(map => map.State == IdleIndexerDeviceMapState.Mapping ? 0 : 1)
                .ThenBy(map => map.LastMapCompletedUtc ?? DateTime.MinValue)
                .ThenBy(map => map.RootPath, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (nextMap is null)
            {
                return false;
            }

            await ProcessDeviceMapSliceAsync(nextMap, trigger, nowUtc, ct);
            return true;
        }

        /// <summary>
        /// Builds the full list of maps to persist: ready local drives keep their stored progress,
        /// and stored maps whose drive was not found become Unavailable.
        /// </summary>
        private async Task<IReadOnlyList<IdleIndexerDeviceMap>> SyncLocalDeviceMapsAsync(CancellationToken ct)
        {
            DateTime nowUtc = DateTime.UtcNow;
            List<IdleIndexerDeviceMap> existingMaps = (await _libraryService.GetIdleIndexerDeviceMapsAsync(ct)).ToList();
            // Keys are looked up case-insensitively, matching the normalized root paths used as
            // DeviceKey.
            Dictionary<string, IdleIndexerDeviceMap> existingByKey = existingMaps.ToDictionary(map => map.DeviceKey, StringComparer.OrdinalIgnoreCase);
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var updatedMaps = new List<IdleIndexerDeviceMap>();

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (TryCreateReadyLocalDriveMap(drive, nowUtc, existingByKey, out IdleIndexerDeviceMap deviceMap))
                {
                    seenKeys.Add(deviceMap.DeviceKey);
                    updatedMaps.Add(deviceMap);
                }
            }

            // A vanished drive keeps its frontier and generation but is parked until now plus
            // UnavailableProbeInterval. NeedsDeviceMapWork then probes it again after that time.
            foreach (IdleIndexerDeviceMap missing in existingMaps.Where(map => !seenKeys.Contains(map.DeviceKey)))
            {
                updatedMaps.Add(new IdleIndexerDeviceMap
                {
                    DeviceKey = missing.DeviceKey,
                    RootPath = missing.RootPath,
                    DriveType = missing.DriveType,
                    State = IdleIndexerDeviceMapState.Unavailable,
                    LastSeenUtc = missing.LastSeenUtc,
                    LastMapStartedUtc = missing.LastMapStartedUtc,
                    LastMapCompletedUtc = missing.LastMapCompletedUtc,
                    MapExpiryUtc = nowUtc.Add(UnavailableProbeInterval),
                    LastCompletedPath = missing.LastCompletedPath,
                    CurrentGenerationId = missing.CurrentGenerationId,
                    FrontierPaths = missing.FrontierPaths,
                    LastError = "Device is not currently available."
                });
            }

            // Ready and missing maps are upserted together, and the same list is returned for
            // selection.
            await _libraryService.UpsertIdleIndexerDeviceMapsAsync(updatedMaps, ct);
            return updatedMaps;
        }

        /// <summary>
        /// Returns true only for a ready, non-excluded local drive. The returned map carries over
        /// stored progress under the normalized root-path key.
        /// </summary>
        private bool TryCreateReadyLocalDriveMap(DriveInfo drive, DateTime nowUtc, IReadOnlyDictionary<string, IdleIndexerDeviceMap> existingMaps, out IdleIndexerDeviceMap deviceMap)
        {
            deviceMap = null;
            try
            {
                if (!drive.IsReady)
                {
                    return false;
                }

                // Network, unknown, CD-ROM and RAM drives are never mapped. Fixed and removable
                // drives, among others, pass this check.
                if (drive.DriveType == DriveType.Network
                    || drive.DriveType == DriveType.Unknown
                    || drive.DriveType == DriveType.CDRom
                    || drive.DriveType == DriveType.Ram)
                {
                    return false;
                }

                string rootPath = NormalizePath(drive.RootDirectory.FullName);
                if (IsSystemExcludedPath(rootPath))
                {
                    return false;
                }

                // A missing entry leaves existing null, so a new drive starts Pending with an
                // empty frontier and no timestamps.
                existingMaps.TryGetValue(rootPath, out IdleIndexerDeviceMap existing);
                deviceMap = new IdleIndexerDeviceMap
                {
                    DeviceKey = rootPath,
                    RootPath = rootPath,
                    DriveType = drive.DriveType.ToString(),
                    State = existing?.State ?? IdleIndexerDeviceMapState.Pending,
                    LastSeenUtc = nowUtc,
                    LastMapStartedUtc = existing?.LastMapStartedUtc,
                    LastMapCompletedUtc = existing?.LastMapCompletedUtc,
                    MapExpiryUtc = existing?.MapExpiryUtc,
                    LastCompletedPath = existing?.LastCompletedPath,
                    CurrentGenerationId = existing?.CurrentGenerationId,
                    FrontierPaths = existing?.FrontierPaths ?? Array.Empty<string>(),
                    LastError = existing?.LastError
                };

                // A drive that was Unavailable or in Error is revived. It resumes Mapping if it
                // still has frontier paths, otherwise it restarts as Pending, and the stale error
                // is cleared either way.
                if (deviceMap.State == IdleIndexerDeviceMapState.Unavailable || deviceMap.State == IdleIndexerDeviceMapState.Error)
                {
                    deviceMap.State = deviceMap.FrontierPaths.Count > 0 ? IdleIndexerDeviceMapState.Mapping : IdleIndexerDeviceMapState.Pending;
                    deviceMap.LastError = null;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a map is eligible for a slice. Each branch is checked in order.
        /// </summary>
        private static bool NeedsDeviceMapWork(IdleIndexerDeviceMap map)
        {
            // Unavailable maps qualify only once their probe expiry has passed, or when they have
            // no expiry at all.
            if (map.State == IdleIndexerDeviceMapState.Unavailable)
            {
                return !map.MapExpiryUtc.HasValue || map.MapExpiryUtc.Value <= DateTime.UtcNow;
            }

            // Remaining frontier paths mean unfinished mapping, whatever the state.
            if (map.FrontierPaths.Count > 0)
            {
                return true;
            }

            if (map.State != IdleIndexerDeviceMapState.Completed)
            {
                return true;
            }

            // A completed map with an empty frontier qualifies again only after its expiry, or
            // when it has none.
            return !map.MapExpiryUtc.HasValue || map.MapExpiryUtc.Value <= DateTime.UtcNow;
        }

        /// <summary>
        /// Readies the chosen map for ProcessDeviceMapSliceAsync by changing it in place. It either
        /// starts a new generation or resumes the current one.
        /// </summary>
        private void PrepareDeviceMapForProcessing(IdleIndexerDeviceMap deviceMap, DateTime nowUtc)
        {
            // A new generation starts when the map is Pending, when it is Completed with a missing
            // or past expiry, or when it has no generation id. For example, a Completed map whose
            // expiry was an hour ago restarts from its root.
            bool startNewGeneration = deviceMap.State == IdleIndexerDeviceMapState.Pending
                || (deviceMap.State == IdleIndexerDeviceMapState.Completed
                    && (!deviceMap.MapExpiryUtc.HasValue || deviceMap.MapExpiryUtc.Value <= nowUtc))
                || string.IsNullOrWhiteSpace(deviceMap.CurrentGenerationId);

            if (startNewGeneration)
            {
                deviceMap.State = IdleIndexerDeviceMapState.Mapping;
                deviceMap.LastMapStartedUtc = nowUtc;
                deviceMap.LastMapCompletedUtc = null;
                deviceMap.MapExpiryUtc = null;
                deviceMap.LastCompletedPath = null;
                deviceMap.CurrentGenerationId = Guid.NewGuid().ToString("N");
                deviceMap.FrontierPaths = [deviceMap.RootPath];
                deviceMap.LastError = null;
                return;
            }

            // A resumed map with an empty frontier falls back to its root, so a slice always has a
            // path to work from.
            if (deviceMap.FrontierPaths.Count == 0)
            {
                deviceMap.FrontierPaths = [deviceMap.RootPath];
            }

            deviceMap.State = IdleIndexerDeviceMapState.Mapping;
            // An existing start time is kept, so a resumed generation still reports when it first
            // began.
            deviceMap.LastMapStartedUtc ??= nowUtc;
        }
    }
}

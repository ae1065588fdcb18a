/*
 * Runs small idle-time backfill and cleanup passes over library roots, each picking a bounded set
 * of enabled resources from the snapshots and doing at most one small batch of work. The content
 * hash and metadata baseline passes return true as soon as one root yields work, so a caller can
 * tell whether the idle slot was used. The version sweep always returns false, even after
 * sweeping. Per-resource timestamps written through UpdateResourceStateAsync feed the ordering of
 * later passes, and the version sweep keeps its own cursor in _nextVersionSweepIndex. The two
 * static query helpers open a catalog's SQLite database and return short batches of rows that
 * still lack a content hash or a visual fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services
{
    public sealed partial class IdleIndexerService : IIdleIndexerService
    {
        /// <summary>
        /// Processes at most one catalog per call: it stops at the first candidate with pending
        /// rows, hands them to ProcessContentHashBackfillAsync and returns true. It returns false
        /// when there is no hash service, no catalog, or no candidate had rows to hash.
        /// </summary>
        private async Task<bool> TryRunContentHashBackfillAsync(
            string trigger,
            IReadOnlyList<IdleIndexerResourceSnapshot> resources,
            string? activeFolderPath,
            CancellationToken ct)
        {
            if (_fileHashService is null)
                return false;

            var catalogs = await _libraryService.GetCatalogsAsync(ct);
            if (catalogs.Count == 0)
                return false;

            // Catalogs whose database is a disposable volume cache are left out, so their
            // resources fail the ContainsKey filter below. ToDictionary throws if two catalogs
            // share a CatalogId.
            var catalogsById = catalogs
                .Where(item => !CatalogStoragePathResolver.IsDisposableVolumeCache(item.DbPath))
                .ToDictionary(item => item.CatalogId);

            var normalizedActiveFolderPath = string.IsNullOrWhiteSpace(activeFolderPath)
                ? null
                : NormalizePath(activeFolderPath);

            // Only roots with a recorded success and no pending incomplete scan qualify. Sorting
            // descending on a bool puts the active folder first. Next come roots with the oldest
            // backfill stamp, and a null stamp counts as DateTime.MinValue. For example, a root
            // never backfilled sorts ahead of one stamped yesterday. Ties are broken by oldest
            // success and then by path, and at most six roots are kept.
            var candidates = resources
                .Where(item => item.CatalogId.HasValue)
                .Where(item => item.IsEnabled)
                .Where(item => catalogsById.ContainsKey(item.CatalogId!.Value))
                .Where(item => item.LastSuccessUtc.HasValue)
                .Where(item => !item.LastIncompleteUtc.HasValue)
                .OrderByDescending(item => !string.IsNullOrWhiteSpace(normalizedActiveFolderPath) &&
                               string.Equals(item.FolderPath, normalizedActiveFolderPath, StringComparison.OrdinalIgnoreCase))
                .ThenBy(item => item.LastContentHashBackfillUtc ?? DateTime.MinValue)
                .ThenBy(item => item.LastSuccessUtc ?? DateTime.MinValue)
                .ThenBy(item => item.FolderPath, StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .ToList();

            foreach (var resource in candidates)
            {
                // The lookup is repeated to obtain the catalog instance; the filters above already
                // ensure it succeeds.
                if (!resource.CatalogId.HasValue || !catalogsById.TryGetValue(resource.CatalogId.Value, out var catalog))
                    continue;
                // Honours the retry backoff of a resource marked unavailable until its next probe
                // time passes.
                if (resource.NextUnavailableProbeUtc.HasValue && resource.NextUnavailableProbeUtc.Value > DateTime.UtcNow)
                    continue;
                if (await ShouldSkipResourceAsync(resource, ct, allowLowImageShareBypass: false))
                    continue;

                // The database can disappear between listing and use, for example on removable
                // storage. The log reports a next probe time of now plus
                // ResourceUnavailableRetryInterval.
                if (!StorageAvailabilityHelper.FileExistsSafe(catalog.DbPath))
                {
                    await MarkResourceUnavailableAsync(resource.FolderPath, "Catalog database became unavailable.", ct);
                    await WriteLogAsync(
                        $"Content hash backfill skipped: path={resource.FolderPath}, reason=catalog-db-unavailable, " +
                        $"nextProbeUtc={DateTime.UtcNow.Add(ResourceUnavailableRetryInterval):O}");
                    continue;
                }

                List<string> pendingItems;
                try
                {
                    pendingItems = await LoadMissingContentHashCandidatesAsync(catalog, ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the whole idle pass stops; any other load error
                    // only skips this root.
                    throw;
                }
                catch (Exception ex)
                {
                    await WriteLogAsync($"Content hash backfill skipped: path={resource.FolderPath}, error={ex.GetType().Name}: {ex.Message}");
                    continue;
                }

                // Stamping the backfill time on an empty result moves this root behind the others
                // in the next pass's ordering and clears any earlier error.
                if (pendingItems.Count == 0)
                {
                    await UpdateResourceStateAsync(resource.FolderPath, state =>
                    {
                        state.LastContentHashBackfillUtc = DateTime.UtcNow;
                        state.LastError = null;
                    }, ct);
                    continue;
                }

                await ProcessContentHashBackfillAsync(catalog, pendingItems, trigger, ct);
                return true;
            }

            // Reached only when no candidate had pending rows, or every candidate was skipped.
            await WriteLogAsync(
                $"Content hash backfill found nothing to do: resources={resources.Count}, eligible={candidates.Count}, catalogs={catalogs.Count}");
            return false;
        }

        /// <summary>
        /// Version backstop: on an idle pass, sweeps orphaned archived versions and stray blobs for a bounded
        /// number of enabled roots, rotating across passes.
        /// </summary>
        private async Task<bool> TryRunVersionSweepAsync(
            IReadOnlyList<IdleIndexerResourceSnapshot> resources,
            string? activeFolderPath,
            CancellationToken ct)
        {
            // Every path returns false, so a sweep never reports that the idle slot was used.
            if (_archiveVersionCleanupService is null)
                return false;

            // The active folder is excluded, unlike the backfills, which put it first.
            var candidates = resources
                .Where(item => item.IsEnabled)
                .Where(item => string.IsNullOrWhiteSpace(activeFolderPath) ||
                               !string.Equals(item.FolderPath, NormalizePath(activeFolderPath!), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidates.Count == 0)
                return false;

            // Probe a bounded number of roots per pass (not just one) — bounded work, spread over passes.
            const int maxRootsPerPass = 8;
            var taken = 0;
            // Round-robin across passes. With 10 candidates and the cursor at 7, this sweeps
            // indices 7, 8, 9, 0, 1, 2, 3, 4 and leaves the cursor at 5. With 3 candidates, each
            // root is swept once.
            while (taken < maxRootsPerPass && taken < candidates.Count)
            {
                ct.ThrowIfCancellationRequested();
                // The modulo is applied on read too, because the candidate list may have shrunk
                // since the cursor was last stored.
                var resource = candidates[_nextVersionSweepIndex % candidates.Count];
                _nextVersionSweepIndex = (_nextVersionSweepIndex + 1) % candidates.Count;

                try
                {
                    var result = await _archiveVersionCleanupService.SweepOrphanedVersionsAsync(resource.FolderPath, ct).ConfigureAwait(false);
                    // Sweeps that ran but reclaimed nothing are not logged.
                    if (result.Skipped)
                    {
                        await WriteLogAsync($"Version sweep skipped: path={resource.FolderPath}, reason={result.SkipReason}");
                    }
                    else if (result.OrphanedVersionsReleased > 0 || result.StrayBlobsRemoved > 0)
                    {
                        await WriteLogAsync(
                            $"Version sweep: path={resource.FolderPath}, released={result.OrphanedVersionsReleased}, " +
                            $"strays={result.StrayBlobsRemoved}, bytes={result.BytesReclaimed}");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed sweep still counts toward the per-pass limit, so one failing root
                    // cannot hold up the pass.
                    await WriteLogAsync($"Version sweep failed: path={resource.FolderPath}, error={ex.GetType().Name}: {ex.Message}");
                }

                taken++;
            }

            return false;
        }

        /// <summary>
        /// Returns true at the first root whose batch examined any item, after logging the counts.
        /// Roots that examine nothing are probed in turn.
        /// </summary>
        private async Task<bool> TryRunMetadataBaselineBackfillAsync(
            string trigger,
            IReadOnlyList<IdleIndexerResourceSnapshot> resources,
            string? activeFolderPath,
            CancellationToken ct)
        {
            if (_metadataBaselineService is null)
                return false;

            // Active resource first, then the least-recently-probed others; the probe stamp keeps the rotation moving.
            var candidates = SelectMetadataBaselineCandidates(resources, activeFolderPath, limit: 6);
            foreach (var resource in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // Skips roots still inside their unavailable retry window without stamping them.
                if (resource.NextUnavailableProbeUtc.HasValue && resource.NextUnavailableProbeUtc.Value > DateTime.UtcNow)
                    continue;

                MetadataBaselineBatchResult result;
                try
                {
                    result = await _metadataBaselineService.RunBaselineBatchAsync(
                        resource.FolderPath, MetadataBaselineBatchSize, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    await WriteLogAsync($"Metadata baseline backfill skipped: path={resource.FolderPath}, error={ex.GetType().Name}: {ex.Message}");
                    // Stamping after a failure moves the root to the back of the rotation, so one
                    // failing root does not block the others.
                    await StampMetadataBaselineProbeAsync(resource.FolderPath, ct);
                    continue;
                }

                await StampMetadataBaselineProbeAsync(resource.FolderPath, ct);
                // Examined == 0 means this root has no baseline work left, so the loop moves on.
                if (result.Examined != 0)
                {
                    await WriteLogAsync(
                        $"Metadata baseline backfill: trigger={trigger}, path={resource.FolderPath}, " +
                        $"examined={result.Examined}, captured={result.Captured}, skipped={result.Skipped}");
                    return true;
                }
            }

            // Lists only the first three probed paths to keep the log line short.
            await WriteLogAsync(
                $"Metadata baseline backfill found nothing to do: resources={resources.Count}, " +
                $"eligible={candidates.Count}, probed={string.Join("; ", candidates.Take(3).Select(item => item.FolderPath))}");
            return false;
        }

        /// <summary>
        /// The active resource needs only to be enabled; it does not need LastSuccessUtc. It is
        /// prepended outside the limit, so the list can hold limit + 1 items: with limit 6 and an
        /// active match, up to 7. Other roots sort by oldest baseline stamp, with never-probed
        /// roots first.
        /// </summary>
        internal static List<IdleIndexerResourceSnapshot> SelectMetadataBaselineCandidates(
            IReadOnlyList<IdleIndexerResourceSnapshot> resources,
            string? activeFolderPath,
            int limit)
        {
            // Active resource first, then least-recently-probed others (round-robin across the libraries).
            var normalizedActiveFolderPath = string.IsNullOrWhiteSpace(activeFolderPath)
                ? null
                : NormalizePath(activeFolderPath);
            IdleIndexerResourceSnapshot? activeResource = normalizedActiveFolderPath is null
                ? null
                : resources.FirstOrDefault(item => item.IsEnabled &&
                    string.Equals(item.FolderPath, normalizedActiveFolderPath, StringComparison.OrdinalIgnoreCase));
            var others = resources.Where(item => item.IsEnabled)
                .Where(item => item.LastSuccessUtc.HasValue)
                .Where(item => activeResource is null || !ReferenceEquals(item, activeResource))
                .OrderBy(item => item.LastMetadataBaselineUtc ?? DateTime.MinValue)
                .ThenBy(item => item.FolderPath, StringComparer.OrdinalIgnoreCase)
                .Take(limit);
            return activeResource is null
                ? others.ToList()
                : new[] { activeResource }.Concat(others).ToList();
        }

        /// <summary>
        /// Catches every exception, including cancellation, and logs it at debug level, so a failed
        /// stamp never aborts a backfill pass.
        /// </summary>
        private async Task StampMetadataBaselineProbeAsync(string folderPath, CancellationToken ct)
        {
            try
            {
                await UpdateResourceStateAsync(folderPath, state =>
                {
                    state.LastMetadataBaselineUtc = DateTime.UtcNow;
                }, ct);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not stamp the metadata baseline probe for {FolderPath}", folderPath);
            }
        }

        /// <summary>
        /// Returns up to four relative paths, or an empty list if the database file is missing. The
        /// schema is ensured first, so the columns queried below exist before the SELECT runs.
        /// </summary>
        internal static async Task<List<string>> LoadMissingContentHashCandidatesAsync(
            LibraryCatalog catalog,
            CancellationToken ct)
        {
            if (!StorageAvailabilityHelper.FileExistsSafe(catalog.DbPath))
                return [];

            await using var connection = await SqliteWriteCoordinator
                .OpenConfiguredConnectionAsync(catalog.DbPath, ct);

            await EnsureSchemaInternalAsync(connection, ct).ConfigureAwait(false);

            // Only rows that still lack a content hash, never-indexed rows first, in small chunks.
            await using var command = connection.CreateCommand();
            // Never-indexed rows come first, then the oldest indexed_at, with path as a tiebreak
            // so the order is stable between calls.
            command.CommandText =
                """
                SELECT f.relative_path
                FROM files f
                WHERE f.content_sha256 IS NULL
                ORDER BY
                    CASE WHEN f.indexed_at IS NULL THEN 0 ELSE 1 END,
                    f.indexed_at,
                    f.relative_path
                LIMIT @Limit;
                """;
            command.Parameters.AddWithValue("@Limit", 4);

            var results = new List<string>(4);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                results.Add(reader.GetString(0));
            }

            return results;
        }

        /// <summary>
        /// Returns up to eight image files that have no still-image fingerprint under either
        /// profile. The database file's existence is checked before opening.
        /// </summary>
        private async Task<List<VisualFingerprintBackfillCandidate>> LoadMissingVisualFingerprintBackfillCandidatesAsync(
            LibraryCatalog catalog,
            CancellationToken ct)
        {
            if (!StorageAvailabilityHelper.FileExistsSafe(catalog.DbPath))
                return [];

            // Builds one parameterized LIKE per extension; three extensions give
            // "LOWER(f.relative_path) LIKE @Extension0 OR ... @Extension1 OR ... @Extension2".
            var extensionPredicates = string.Join(
                " OR ",
                VisualFingerprintBackfillImageExtensions.Select((_, index) => $"LOWER(f.relative_path) LIKE @Extension{index}"));

            await using var connection = await SqliteWriteCoordinator
                .OpenConfiguredConnectionAsync(catalog.DbPath, ct);

            await using var command = connection.CreateCommand();
            // The LEFT JOIN with "vf.file_id IS NULL" keeps only files with no matching
            // fingerprint row. A null timestamp_ms restricts the match to still-image fingerprints
            // rather than timestamped ones.
            command.CommandText =
                $"""
                SELECT
                    f.file_id,
                    f.relative_path
                FROM files f
                LEFT JOIN visual_fingerprints vf
                    ON vf.file_id = f.file_id
                   AND vf.fingerprint_type = @FingerprintType
                   AND vf.fingerprint_profile IN (@OriginalProfile, @RawProfile)
                   AND vf.timestamp_ms IS NULL
                WHERE vf.file_id IS NULL
                  AND ({extensionPredicates})
                ORDER BY
                    CASE WHEN f.indexed_at IS NULL THEN 0 ELSE 1 END,
                    f.indexed_at,
                    f.relative_path
                LIMIT @Limit;
                """;
            command.Parameters.AddWithValue("@FingerprintType", "image");
            command.Parameters.AddWithValue("@OriginalProfile", "dhash64_phash64_v1_raster1_original");
            command.Parameters.AddWithValue("@RawProfile", "dhash64_phash64_v1_raster1_raw_embedded_thumb_320q60");
            command.Parameters.AddWithValue("@Limit", 8);
            for (var index = 0; index < VisualFingerprintBackfillImageExtensions.Length; index++)
            {
                // A leading % makes each pattern a suffix match on the lowered path.
                command.Parameters.AddWithValue($"@Extension{index}", $"%{VisualFingerprintBackfillImageExtensions[index]}");
            }

            var results = new List<VisualFingerprintBackfillCandidate>(8);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // LIMIT is applied in SQL before these filters, so rows with unparseable ids or
                // paths rejected below can leave fewer than eight results.
                if (!Guid.TryParse(reader.GetString(0), out var fileId))
                    continue;

                var relativePath = reader.GetString(1);
                // A second check in code drops paths that are not previewable images or that are
                // classed as video, whatever their extension matched.
                if (!MediaFileSupport.IsPreviewableImagePath(relativePath) ||
                    MediaFileSupport.IsVideoPath(relativePath))
                {
                    continue;
                }

                results.Add(new VisualFingerprintBackfillCandidate(fileId, relativePath));
            }

            return results;
        }
    }
}

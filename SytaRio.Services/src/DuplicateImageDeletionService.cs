/*
 * Deletes selected duplicate image files only after each one passes an ordered series of checks:
 * it must be in the request snapshot, in a fresh catalog read, unchanged on disk, still matched by
 * its catalog row, and equal to its recorded content hash. Every group holding the file must also
 * keep a verified survivor, held open for reading during the delete. DeleteAsync runs each
 * selected file through these checks, calls the deletion broker, and removes catalog and search
 * index rows once the file is gone. VerifyAsync is the shared freshness check for targets and
 * keepers. Key identifies a file by catalog database, file id and full path.
 */
using System.Data.Common;
using System.IO;
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services;

/// <summary>Deletes only current duplicate/copy members after snapshot, catalog, path, content, keeper and broker checks.</summary>
public sealed class DuplicateImageDeletionService : IDuplicateImageDeletionService
{
    /// <summary>
    /// Used for every path and Key comparison and set: case-insensitive on Windows, ordinal
    /// elsewhere.
    /// </summary>
    private static readonly StringComparer Paths = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private IFileDeletionService _deletion;
    private IFileHashService _hashes;
    private IDuplicateImageCatalogReader _catalogs;
    /// <summary>
    /// Optional; when null, blank or not an existing file, search index cleanup is skipped
    /// entirely.
    /// </summary>
    private string _searchDatabasePath;

    public DuplicateImageDeletionService(IFileDeletionService deletion, IFileHashService hashes, IDuplicateImageCatalogReader catalogs, string searchDatabasePath = null)
    { _deletion = deletion; _hashes = hashes; _catalogs = catalogs; _searchDatabasePath = searchDatabasePath; }

    /// <summary>
    /// Each file is asked about on its own, and an empty list gives false, so any single file the
    /// broker cannot recycle makes the whole answer false.
    /// </summary>
    public bool CanRecycle(IReadOnlyList<DuplicateImageFile> files) => files.Count > 0 && files.All(file => _deletion.CanRecycle([file.FullPath]));

    public async Task<DuplicateImageDeletionResult> DeleteAsync(DuplicateImageDeletionRequest request, CancellationToken ct = default)
    {
        var deleted = new List<string>(); var rejected = new List<DuplicateImageDeletionRejection>(); var failed = new List<string>(); string error = null;
        // One file can appear in several groups, so each Key maps to all of its snapshot matches;
        // a file listed in two groups yields an array of two matches.
        var originals = request.Groups.SelectMany(group => group.Members).GroupBy(match => Key(match.File), Paths).ToDictionary(group => group.Key, group => group.ToArray(), Paths);
        // Normalized full paths of everything selected, with unresolvable paths dropped; used
        // later to decide which group members survive.
        var selectedPaths = request.SelectedFiles.Select(file => Full(file.FullPath)).Where(path => path is not null).ToHashSet(Paths);
        var selected = request.SelectedFiles.DistinctBy(file => Full(file.FullPath), Paths).ToList();
        // Work access covers the selected files' catalog folders plus every member folder of any
        // group containing a selection, and is held until the method returns.
        await using var catalogWork = await CatalogWorkAccess.AcquireFoldersAsync(request.Groups.Where(group => group.Members.Any(match => selectedPaths.Contains(Full(match.File.FullPath)))).SelectMany(group => group.Members.Select(match => match.File.CatalogFolderPath)).Concat(selected.Select(file => file.CatalogFolderPath)).Distinct(Paths), ct).ConfigureAwait(false);
        try
        {
            // One fresh, complete same-catalog result proves durable membership for another selected/reference keeper; a stale UI copy is never sufficient.
            var fresh = await _catalogs.ReadAsync(new(), ct).ConfigureAwait(false); var indexed = fresh.Files.Select(Key).ToHashSet(Paths);
            // Checks run in this order; any failure records one reason and moves to the next file,
            // so later checks and the delete never run for it.
            foreach (var file in selected)
            {
                // Checking per file means files left after cancellation are each reported as
                // "cancelled" rather than silently dropped.
                if (ct.IsCancellationRequested) { rejected.Add(new(file.FullPath, "cancelled")); continue; }
                if (!originals.TryGetValue(Key(file), out var snapshotMatches)) { rejected.Add(new(file.FullPath, "not-in-snapshot")); continue; }
                // The first match stands for the file; the snapshot-conflict check below rejects
                // it unless every other match agrees on size, time and hash.
                var original = snapshotMatches[0].File;
                // A file is never deleted if any of its matches, in any group, is marked as a
                // reference.
                if (snapshotMatches.Any(match => match.IsReference)) { rejected.Add(new(original.FullPath, "reference")); continue; }
                if (!indexed.Contains(Key(original))) { rejected.Add(new(original.FullPath, "not-in-snapshot")); continue; }
                if (snapshotMatches.Any(match => !SameObservation(original, match.File))) { rejected.Add(new(original.FullPath, "snapshot-conflict")); continue; }
                if (string.IsNullOrWhiteSpace(original.ContentSha256)) { rejected.Add(new(original.FullPath, "unverified")); continue; }
                if (!await VerifyAsync(original, indexed, ct).ConfigureAwait(false)) { rejected.Add(new(original.FullPath, "changed")); continue; }
                if (HasAliasedPath(original.FullPath)) { rejected.Add(new(original.FullPath, "aliased-path")); continue; }
                // Keeper streams use FileShare.Read so other processes cannot write to or delete a
                // keeper while the target is removed; the finally block disposes them all.
                var keeperHolds = new List<FileStream>();
                try
                {
                    // Every affected group must retain a verified durable keeper after ALL selected copies are removed; no unrelated group is gathered.
                    var affectedGroups = request.Groups.Where(group => group.Members.Any(match => Paths.Equals(Key(match.File), Key(original)))).ToArray();
                    var keeperFailure = false;
                    foreach (var group in affectedGroups)
                    {
                        // Survivors exclude every selected path, not just this target, so two
                        // selected copies in one group cannot each count on the other as keeper.
                        var surviving = group.Members.Where(match => !selectedPaths.Contains(Full(match.File.FullPath))).ToArray();
                        if (surviving.Length == 0) { keeperFailure = true; break; }
                        var verified = false;
                        foreach (var keeper in surviving)
                        {
                            // In ExactCopy groups a keeper must match the target's size and hash;
                            // in other group kinds any verified survivor counts.
                            if (group.Kind is DuplicateImageMatchKind.ExactCopy && (keeper.File.Size != original.Size || !string.Equals(keeper.File.ContentSha256, original.ContentSha256, StringComparison.OrdinalIgnoreCase))) continue;
                            if (HasAliasedPath(keeper.File.FullPath)) continue;
                            // Reference keepers skip the catalog membership and row checks but
                            // must still match size, timestamp and hash on disk.
                            if (!await VerifyAsync(keeper.File, indexed, ct, allowReferenceParent: keeper.IsReference).ConfigureAwait(false)) continue;
                            FileStream hold;
                            try { hold = new(keeper.File.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                            keeperHolds.Add(hold);
                            // A keeper can be deleted or changed after the first check and before its held stream is accepted; check once more under hold.
                            if (await VerifyAsync(keeper.File, indexed, ct, allowReferenceParent: keeper.IsReference).ConfigureAwait(false)) { verified = true; break; }
                            // The keeper changed once held, so its stream is released and the next
                            // survivor is tried.
                            keeperHolds.Remove(hold);
                            hold.Dispose();
                        }
                        if (!verified) { keeperFailure = true; break; }
                    }
                    // "last-copy" covers both a group with no unselected members and one where no
                    // survivor could be verified and held.
                    if (keeperFailure) { rejected.Add(new(original.FullPath, "last-copy")); continue; }
                    // A sidecar that another image in the folder also resolves to would be lost
                    // with this file, so the file is refused.
                    if (HasSharedSidecar(original.FullPath)) { rejected.Add(new(original.FullPath, "shared-sidecar")); continue; }
                    // Checked immediately before each deletion attempt so capability cannot disappear between preview and use.
                    if (!request.Permanent && !_deletion.CanRecycle([original.FullPath])) { rejected.Add(new(original.FullPath, "recycle-unavailable")); continue; }
                    // Final re-check after keeper holds are in place, closing the gap between the
                    // earlier verification and the delete call.
                    if (HasAliasedPath(original.FullPath) || !await VerifyAsync(original, indexed, ct).ConfigureAwait(false)) { rejected.Add(new(original.FullPath, "changed")); continue; }
                    FileDeletionResult outcome = null;
                    Exception attemptError = null;
                    try
                    {
                        // CancellationToken.None keeps a started delete from being abandoned
                        // midway; the result is judged by whether the file still exists
                        // afterwards.
                        outcome = await _deletion.DeleteFilesAsync([original.FullPath], request.Permanent, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex) { attemptError = ex; error ??= ex.Message; }
                    // Disk state decides. A file that is gone but whose delete threw or was
                    // reported failed lands in both deleted and failed.
                    var absent = !File.Exists(original.FullPath);
                    if (absent)
                    {
                        // The file is gone — never report it as still existing, even if a
                        // trailing error (or catalog-cleanup hiccup) follows.
                        deleted.Add(original.FullPath);
                        // Cleanup errors never remove the deleted entry; only the first error
                        // message is kept.
                        try { await RemoveCatalogRowAsync(original).ConfigureAwait(false); } catch { error ??= "catalog-cleanup-failed"; }
                        try { await RemoveSearchRowAsync(original).ConfigureAwait(false); } catch { error ??= "search-cleanup-failed"; }
                    }
                    if (!absent || attemptError is not null || outcome?.FailedPaths.Count > 0)
                    {
                        // The file is still present or the broker reported an error — report it as failed.
                        failed.Add(original.FullPath);
                        // The broker's own error is used only when no earlier error was recorded.
                        error ??= outcome?.FirstError ?? "delete-failed";
                    }
                }
                finally { foreach (var hold in keeperHolds) hold.Dispose(); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { foreach (var remaining in selected.Where(file => !deleted.Contains(file.FullPath, Paths) && !failed.Contains(file.FullPath, Paths) && !rejected.Any(rejection => Paths.Equals(rejection.Path, file.FullPath)))) rejected.Add(new(remaining.FullPath, "cancelled")); }
        return new() { DeletedPaths = deleted, RejectedFiles = rejected, FailedPaths = failed, FirstError = error };
    }

    /// <summary>
    /// Succeeds only when the recorded hash is present, catalog path and row still match (unless
    /// allowReferenceParent), and size, write time and content hash equal the record. Cheap
    /// metadata is checked first and hashing last. Metadata is read again after hashing to catch
    /// changes made during it. IO, access and SQLite errors count as a failed check.
    /// </summary>
    private async Task<bool> VerifyAsync(DuplicateImageFile file, HashSet<string> indexed, CancellationToken ct, bool allowReferenceParent = false)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(file.ContentSha256)) return false;
            // The catalog must still resolve the relative path to the same full path the snapshot
            // recorded.
            if (!allowReferenceParent && (!indexed.Contains(Key(file)) || !SytaRio.Data.DuplicateImageCatalogReader.TryResolvePath(file.CatalogFolderPath, file.RelativePath, out var currentPath) || !Paths.Equals(currentPath, Full(file.FullPath)))) return false;
            // Write time must match exactly; any touch of the file fails verification.
            var current = new FileInfo(file.FullPath); if (!current.Exists || current.Length != file.Size || current.LastWriteTimeUtc != file.ModifiedUtc) return false;
            if (!allowReferenceParent)
            {
                await using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file.CatalogDatabasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                await conn.OpenAsync(ct).ConfigureAwait(false);
                // A missing row gives null, which fails TryParse, so a path whose row now belongs
                // to another file id fails here.
                if (!Guid.TryParse(await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT file_id FROM files WHERE relative_path = @Path COLLATE BINARY", new { Path = file.RelativePath }, cancellationToken: ct)).ConfigureAwait(false), out var freshId) || freshId != file.FileId) return false;
            }
            var hash = await _hashes.ComputeContentHashAsync(file.FullPath, ct).ConfigureAwait(false);
            // A new FileInfo is needed because the earlier instance would report cached values
            // from before hashing.
            current = new FileInfo(file.FullPath);
            return current.Exists && current.Length == file.Size && current.LastWriteTimeUtc == file.ModifiedUtc && string.Equals(hash, file.ContentSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) { return false; }
    }

    /// <summary>
    /// Compares content observations only, not paths or ids.
    /// </summary>
    private static bool SameObservation(DuplicateImageFile a, DuplicateImageFile b) => a.Size == b.Size && a.ModifiedUtc == b.ModifiedUtc && string.Equals(a.ContentSha256, b.ContentSha256, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Example: the same full path indexed by two catalog databases gives two distinct keys, kept
    /// apart by the newline separators.
    /// </summary>
    private static string Key(DuplicateImageFile file) => Full(file.CatalogDatabasePath) + "\n" + file.FileId + "\n" + Full(file.FullPath);
    /// <summary>
    /// Blank or invalid paths become null instead of throwing, so callers can filter or compare
    /// them safely.
    /// </summary>
    private static string Full(string path) { try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path); } catch { return null; } }
    private static bool HasAliasedPath(string path)
    {
        // Walks from the file up to the root, so for a file in folder A both the file and each
        // ancestor folder are checked. Any reparse point, or any error, is treated as aliased.
        try { for (string current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(current))) if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true; return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return true; }
    }
    private static bool HasSharedSidecar(string path)
    {
        // Without sidecars nothing can be shared. Otherwise each non-xmp sibling's candidate
        // sidecars are compared with this file's, and any overlap or read error means shared.
        var sidecars = SidecarLocator.FindAll(path).Select(it => Full(it.Path)).ToHashSet(Paths); if (sidecars.Count == 0) return false;
        try
        {
            foreach (var sibling in Directory.EnumerateFiles(Path.GetDirectoryName(path)!))
            {
                if (Paths.Equals(Full(path), Full(sibling)) || string.Equals(Path.GetExtension(sibling), ".xmp", StringComparison.OrdinalIgnoreCase)) continue;
                if (SidecarPaths.AllFor(sibling).Any(it => sidecars.Contains(Full(it.Path)))) return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
    /// <summary>
    /// Runs serialized per catalog database and inside one transaction, so child rows and the files
    /// row are removed together or not at all.
    /// </summary>
    private static async Task RemoveCatalogRowAsync(DuplicateImageFile file)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(file.CatalogDatabasePath, async () =>
        {
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file.CatalogDatabasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
            await connection.OpenAsync().ConfigureAwait(false); await connection.ExecuteAsync("PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;").ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            // Re-check identity+path immediately before removing the exact catalog row; a path moved to another file is no longer this file's row.
            var still = await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM files WHERE file_id=@Id COLLATE NOCASE AND relative_path=@Path COLLATE BINARY", new { Id = file.FileId.ToString(), Path = file.RelativePath }, transaction).ConfigureAwait(false);
            // Returning without Commit rolls back when disposed; this happens when the row is
            // already gone or the file has reappeared on disk.
            if (still == 0 || File.Exists(file.FullPath)) return;
            var tables = (await connection.QueryAsync<string>("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'", transaction: transaction).ConfigureAwait(false)).ToArray();
            // Child rows go before the files row so enforced foreign keys do not block the parent
            // delete; only tables that actually exist are touched.
            string[] childTables = ["visual_fingerprints", "visual_analysis", "portrait_retouch_analysis", "release_image_person_links", "release_image_property_links", "image_release_overrides", "release_assignment_images", "image_release_validation", "image_stock_states", "file_filter_index"];
            foreach (var table in childTables.Where(tables.Contains))
            {
                var columns = (await connection.QueryAsync<Column>("PRAGMA table_info(" + Quote(table) + ")", transaction: transaction).ConfigureAwait(false)).Select(static column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Tables keyed by file_id are cleared by id; file_filter_index falls back to
                // relative_path when it lacks that column.
                if (columns.Contains("file_id"))
                    await connection.ExecuteAsync("DELETE FROM " + Quote(table) + " WHERE file_id=@Id COLLATE NOCASE", new { Id = file.FileId.ToString() }, transaction).ConfigureAwait(false);
                else if (table == "file_filter_index" && columns.Contains("relative_path"))
                    await connection.ExecuteAsync("DELETE FROM file_filter_index WHERE relative_path=@Path COLLATE BINARY", new { Path = file.RelativePath }, transaction).ConfigureAwait(false);
            }
            await connection.ExecuteAsync("DELETE FROM files WHERE file_id=@Id COLLATE NOCASE AND relative_path=@Path COLLATE BINARY", new { Id = file.FileId.ToString(), Path = file.RelativePath }, transaction).ConfigureAwait(false);
            transaction.Commit();
        }).ConfigureAwait(false);
    }
    private async Task RemoveSearchRowAsync(DuplicateImageFile file)
    {
        // Skips cleanup when no search database is set or present, or when the file exists again.
        if (string.IsNullOrWhiteSpace(_searchDatabasePath) || !File.Exists(_searchDatabasePath) || File.Exists(file.FullPath)) return;
        await SqliteWriteCoordinator.RunSerializedAsync(_searchDatabasePath, async () =>
        {
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _searchDatabasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
            // Without search_meta there are no rows to match, so nothing is done.
            await connection.OpenAsync().ConfigureAwait(false); var names = (await connection.QueryAsync<string>("SELECT name FROM sqlite_master WHERE type='table'").ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal); if (!names.Contains("search_meta")) return;
            await using var transaction = connection.BeginTransaction(); var args = new { Id = file.FileId.ToString(), Path = file.FullPath, Catalog = file.CatalogId.ToString() };
            // FTS rows are found through search_meta rowids, so they must be deleted before the
            // meta rows they are looked up by.
            if (names.Contains("search_fts")) await connection.ExecuteAsync("DELETE FROM search_fts WHERE rowid IN (SELECT rowid FROM search_meta WHERE file_id=@Id COLLATE NOCASE AND path=@Path COLLATE BINARY AND catalog_id=@Catalog COLLATE NOCASE)", args, transaction).ConfigureAwait(false);
            await connection.ExecuteAsync("DELETE FROM search_meta WHERE file_id=@Id COLLATE NOCASE AND path=@Path COLLATE BINARY AND catalog_id=@Catalog COLLATE NOCASE", args, transaction).ConfigureAwait(false); transaction.Commit();
        }).ConfigureAwait(false);
    }
    /// <summary>
    /// Doubles embedded quotes before wrapping, e.g. a"b becomes "a""b".
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    private sealed class Column { public string Name { get; set; } = string.Empty; }
}

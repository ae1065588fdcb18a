/*
 * Computes image fingerprints for newly found files, stores their two 64-bit hashes as 8-byte
 * blobs in visual_fingerprints, and reads them back. It also detects files renamed outside the
 * app: stored rows whose path has vanished from disk are paired with disk files that have no
 * stored row. Videos are paired by size alone, and other files by size plus content fingerprint. A
 * pair is used only when the match is one-to-one, and for previewable images only when the stored
 * and live visual hashes do not contradict it. Each match repoints the existing row under the
 * shared write lock and is removed from filesToProcess, so later processing of that list skips it.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using SytaRio.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

/// <summary>
/// Represents the sealed internal class FileScanner.
/// </summary>
internal sealed partial class FileScanner
{
    /// <summary>
    /// Represents TryComputeNewFileFingerprintsAsync.
    /// </summary>
    private async Task<IReadOnlyList<VisualFingerprintRecord>> TryComputeNewFileFingerprintsAsync(
        string filePath,
        Guid fileId,
        byte[]? previewBytes,
        CancellationToken ct)
    {
        // Videos get no record here. An empty array rather than null is returned, so the result
        // can go straight to InsertVisualFingerprintsAsync, which returns early on an empty list.
        if (MediaFileSupport.IsVideoPath(filePath))
            return Array.Empty<VisualFingerprintRecord>();

        // Any failure other than cancellation is logged and becomes an empty list, so the scan of
        // this file carries on without fingerprints.
        try
        {
            var result = await _visualFingerprintService.ComputeImageFingerprintsAsync(filePath, null, ct)
                .ConfigureAwait(false);
            // A null result from the service means no fingerprint could be produced for this file.
            if (result == null)
                return Array.Empty<VisualFingerprintRecord>();

            return new[]
            {
                new VisualFingerprintRecord
                {
                    // Each record gets a fresh Id and the fixed type "image" with no timestamp.
                    // Its creation time is taken in UTC when the record is built.
                    Id = Guid.NewGuid(),
                    MediaFileId = fileId,
                    FingerprintType = "image",
                    FingerprintProfile = result.FingerprintProfile,
                    TimestampMs = null,
                    DHash64 = result.DHash64,
                    PHash64 = result.PHash64,
                    SourceWidth = result.SourceWidth,
                    SourceHeight = result.SourceHeight,
                    CreatedAtUtc = DateTime.UtcNow
                }
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being logged, so the whole scan can stop.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SCAN] Visual fingerprint generation failed for {FilePath}. Continuing without fingerprints.",
                filePath);
            return Array.Empty<VisualFingerprintRecord>();
        }
    }

    /// <summary>
    /// Represents InsertVisualFingerprintsAsync.
    /// </summary>
    private static async Task InsertVisualFingerprintsAsync(
        SqliteConnection connection,
        IReadOnlyList<VisualFingerprintRecord> visualFingerprints,
        CancellationToken ct)
    {
        // With nothing to insert, no command is sent.
        if (visualFingerprints.Count == 0)
            return;

        // Rows are flattened to column-friendly values: Guids become their default string form,
        // hashes become blobs through EncodeUInt64Blob, and the time becomes round-trip "O" text.
        // A time whose Kind is not Utc is only relabelled as UTC, not converted, so its clock
        // value is stored unchanged.
        var rows = visualFingerprints.Select(fp => new VisualFingerprintInsertRow
        {
            FingerprintId = fp.Id.ToString(),
            FileId = fp.MediaFileId.ToString(),
            FingerprintType = fp.FingerprintType,
            FingerprintProfile = fp.FingerprintProfile,
            TimestampMs = fp.TimestampMs,
            DHash64Bytes = EncodeUInt64Blob(fp.DHash64),
            PHash64Bytes = EncodeUInt64Blob(fp.PHash64),
            SourceWidth = fp.SourceWidth,
            SourceHeight = fp.SourceHeight,
            CreatedAtUtcRaw = fp.CreatedAtUtc.Kind == DateTimeKind.Utc
                ? fp.CreatedAtUtc.ToString("O")
                : DateTime.SpecifyKind(fp.CreatedAtUtc, DateTimeKind.Utc).ToString("O")
        }).ToList();

        // Given a list as the parameter, Dapper runs this INSERT once per row. No transaction is
        // opened in this method.
        await connection.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO visual_fingerprints (
    fingerprint_id,
    file_id,
    fingerprint_type,
    fingerprint_profile,
    timestamp_ms,
    dhash64,
    phash64,
    source_width,
    source_height,
    created_at_utc
)
VALUES (
    @FingerprintId,
    @FileId,
    @FingerprintType,
    @FingerprintProfile,
    @TimestampMs,
    @DHash64Bytes,
    @PHash64Bytes,
    @SourceWidth,
    @SourceHeight,
    @CreatedAtUtcRaw
)", rows, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Represents EncodeUInt64Blob.
    /// </summary>
    private static byte[]? EncodeUInt64Blob(ulong? value)
    {
        // A missing hash stays null, so the column receives NULL.
        if (value == null)
            return null;

        // Reversing on little-endian hosts makes the blob most-significant byte first on every
        // CPU. For example, 0x0102030405060708 is stored as the bytes 01 02 03 04 05 06 07 08.
        var bytes = BitConverter.GetBytes(value.Value);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return bytes;
    }

    /// <summary>
    /// Represents DecodeUInt64Blob.
    /// </summary>
    private static ulong? DecodeUInt64Blob(byte[]? blob)
    {
        // A null blob, or any blob that is not exactly 8 bytes long, decodes to null instead of
        // throwing.
        if (blob == null || blob.Length != 8)
            return null;

        // The blob is cloned so the in-place reverse, which undoes the encoding order, leaves the
        // caller's array untouched.
        var bytes = (byte[])blob.Clone();
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return BitConverter.ToUInt64(bytes, 0);
    }

    /// <summary>
    /// Represents ResolveStoredFingerprint.
    /// </summary>
    private static string? ResolveStoredFingerprint(
        string filePath,
        long size,
        long modifiedTicks,
        string? fromThumbnailPass,
        StoredFile? dbFile)
    {
        // Sources are tried in order. A fingerprint from the thumbnail pass is used first, then
        // the stored one, and the file content is read only as a last resort.
        if (!string.IsNullOrWhiteSpace(fromThumbnailPass))
            return fromThumbnailPass;
        // The stored fingerprint is reused only when both size and modified ticks still equal the
        // database values. If either one differs, the fingerprint is recomputed from the file.
        if (dbFile != null && !string.IsNullOrWhiteSpace(dbFile.SourceFingerprint) &&
            dbFile.Size == size && dbFile.ModifiedTicks == modifiedTicks)
            return dbFile.SourceFingerprint;
        return ContentFingerprint.TryCompute(filePath, size);
    }

    /// <summary>
    /// Represents LoadStoredVisualHashesAsync.
    /// </summary>
    private async Task<(ulong? DHash64, ulong? PHash64, string? FingerprintProfile)> LoadStoredVisualHashesAsync(
        string relativePath,
        CancellationToken ct)
    {
        // This method only reads, on the shared connection, and does not take the write lock.
        await using var cmd = _connection.CreateCommand();
        // The inner join means a file with no fingerprint row returns nothing. LIMIT 1 has no
        // ORDER BY, so when a file has several fingerprint rows, which one comes back is not
        // defined.
        cmd.CommandText = @"SELECT vf.dhash64, vf.phash64, vf.fingerprint_profile
FROM files f
JOIN visual_fingerprints vf ON vf.file_id = f.file_id
WHERE f.relative_path = @RelativePath
LIMIT 1";
        cmd.Parameters.Add(new SqliteParameter("@RelativePath", relativePath));

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // No matching row yields three nulls, which the caller treats as having no stored hashes.
        if (!await reader.ReadAsync(ct))
            return (null, null, null);

        // A value that is not a byte array, or that has the wrong length, decodes to null.
        var dHash64 = reader.IsDBNull(0) ? null : DecodeUInt64Blob(reader.GetValue(0) as byte[]);
        var pHash64 = reader.IsDBNull(1) ? null : DecodeUInt64Blob(reader.GetValue(1) as byte[]);
        var profile = reader.IsDBNull(2) ? null : reader.GetString(2);
        return (dHash64, pHash64, profile);
    }

    /// <summary>
    /// Represents RepointFileRowAsync.
    /// </summary>
    private static async Task RepointFileRowAsync(string oldRelativePath, string newRelativePath, DateTime newModifiedUtc, SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        // The row is kept and only its path and modified time change. Its file_id, and with it any
        // visual_fingerprints rows joined on file_id, stays attached.
        cmd.CommandText = "UPDATE files SET relative_path = @New, modified = @Modified WHERE relative_path = @Old";
        cmd.Parameters.Add(new SqliteParameter("@New", newRelativePath));
        cmd.Parameters.Add(new SqliteParameter("@Modified", newModifiedUtc.ToString("O")));
        cmd.Parameters.Add(new SqliteParameter("@Old", oldRelativePath));
        await cmd.ExecuteNonQueryAsync();
        // Filter index entries for the old path are removed before entries for the new path are
        // refreshed.
        await CatalogFileRowWriter.RemoveFilterIndexAsync(connection, null, new[] { oldRelativePath })
            .ConfigureAwait(false);
        await CatalogFileRowWriter.RefreshFilterIndexAsync(connection, null, new[] { newRelativePath })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Represents DetectExternalRenamesAsync.
    /// </summary>
    private async Task<List<RenamedFile>> DetectExternalRenamesAsync(
        Dictionary<string, StoredFile> stored,
        ConcurrentDictionary<string, byte> diskRelativePaths,
        List<(string FilePath, string RelativePath, long Size, DateTime ModifiedUtc, long ModifiedTicks, StoredFile? Existing)> filesToProcess,
        SemaphoreSlim dbWriteLock,
        CancellationToken ct)
    {
        // Rename pairs are returned for the caller. The database is updated as a side effect, and
        // filesToProcess is changed in place.
        var renames = new List<RenamedFile>();

        // An orphan is a stored row whose path is not in the on-disk set. Videos are keyed by size
        // only. Other files qualify only if they have a stored fingerprint and are keyed by (size,
        // fingerprint). fingerprintSizes lets the disk pass skip hashing files whose size no
        // orphan has.
        var orphansBySize = new Dictionary<long, List<StoredFile>>();
        var orphansByFingerprint = new Dictionary<(long Size, string Fingerprint), List<StoredFile>>();
        var fingerprintSizes = new HashSet<long>();
        foreach (var storedFile in stored.Values)
        {
            if (diskRelativePaths.ContainsKey(storedFile.RelativePath))
                continue;
            if (MediaFileSupport.IsVideoPath(storedFile.RelativePath))
            {
                if (!orphansBySize.TryGetValue(storedFile.Size, out var list))
                    orphansBySize[storedFile.Size] = list = new List<StoredFile>();
                list.Add(storedFile);
            }
            else if (!string.IsNullOrWhiteSpace(storedFile.SourceFingerprint))
            {
                var key = (storedFile.Size, storedFile.SourceFingerprint);
                if (!orphansByFingerprint.TryGetValue(key, out var list))
                    orphansByFingerprint[key] = list = new List<StoredFile>();
                list.Add(storedFile);
                fingerprintSizes.Add(storedFile.Size);
            }
        }

        // With no orphans, nothing can be a rename, so no disk file is hashed.
        if (orphansBySize.Count == 0 && orphansByFingerprint.Count == 0)
            return renames;

        var videoCandidatesBySize = new Dictionary<long, List<RenameCandidate>>();
        var candidatesByFingerprint = new Dictionary<(long Size, string Fingerprint), List<RenameCandidate>>();
        foreach (var diskFile in filesToProcess)
        {
            // Cancellation stops gathering candidates without throwing. Matching below still runs
            // on whatever was collected.
            if (ct.IsCancellationRequested)
                break;

            // A disk file that already has a stored row at its own path cannot be a rename target.
            if (diskFile.Existing != null)
                continue;

            var candidate = new RenameCandidate(diskFile.FilePath, diskFile.RelativePath, diskFile.Size, diskFile.ModifiedUtc);
            if (MediaFileSupport.IsVideoPath(diskFile.FilePath))
            {
                if (orphansBySize.ContainsKey(diskFile.Size))
                {
                    if (!videoCandidatesBySize.TryGetValue(diskFile.Size, out var list))
                        videoCandidatesBySize[diskFile.Size] = list = new List<RenameCandidate>();
                    list.Add(candidate);
                }
            }
            else if (fingerprintSizes.Contains(diskFile.Size))
            {
                // Only files whose size matches an orphan are hashed. For example, a new
                // 5,000-byte file is read only if some fingerprinted orphan is also 5,000 bytes.
                var fingerprint = ContentFingerprint.TryCompute(diskFile.FilePath, diskFile.Size);
                if (fingerprint != null)
                {
                    var key = (diskFile.Size, fingerprint!);
                    if (orphansByFingerprint.ContainsKey(key))
                    {
                        if (!candidatesByFingerprint.TryGetValue(key, out var list))
                            candidatesByFingerprint[key] = list = new List<RenameCandidate>();
                        list.Add(candidate);
                    }
                }
            }
        }

        // Paths claimed by renames are compared case-insensitively when filesToProcess is pruned.
        var matchedNewPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The row update runs under dbWriteLock, so it does not interleave with other writers
        // sharing that semaphore. The local lists are updated after the lock is released.
        async Task ApplyRenameAsync(StoredFile orphan, RenameCandidate candidate)
        {
            await dbWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await RepointFileRowAsync(orphan.RelativePath, candidate.RelativePath, candidate.ModifiedUtc, _connection).ConfigureAwait(false);
            }
            finally
            {
                dbWriteLock.Release();
            }

            matchedNewPaths.Add(candidate.RelativePath);
            renames.Add(new RenamedFile
            {
                FilePath = candidate.FilePath,
                NewRelativePath = candidate.RelativePath,
                OldRelativePath = orphan.RelativePath
            });
        }

        // Only unambiguous pairs are applied. If two orphaned videos share a size, or two new
        // videos do, that size is skipped entirely.
        foreach (var (size, orphans) in orphansBySize)
        {
            if (orphans.Count != 1)
                continue;
            if (!videoCandidatesBySize.TryGetValue(size, out var candidates) || candidates.Count != 1)
                continue;

            await ApplyRenameAsync(orphans[0], candidates[0]).ConfigureAwait(false);
        }

        // The same one-orphan, one-candidate rule applies to each (size, fingerprint) key.
        foreach (var ((size, fingerprint), orphans) in orphansByFingerprint)
        {
            if (orphans.Count != 1)
                continue;
            if (!candidatesByFingerprint.TryGetValue((size, fingerprint), out var candidates) || candidates.Count != 1)
                continue;

            var orphan = orphans[0];
            var candidate = candidates[0];
            // For previewable images, a match is rejected when stored hashes exist, a live
            // fingerprint is produced with a comparable profile, and either hash differs.
            // Otherwise the content fingerprint alone decides.
            if (MediaFileSupport.IsPreviewableImagePath(candidate.FilePath))
            {
                var (storedDHash, storedPHash, storedProfile) = await LoadStoredVisualHashesAsync(orphan.RelativePath, ct)
                    .ConfigureAwait(false);
                if (storedDHash.HasValue || storedPHash.HasValue)
                {
                    var liveFp = await _visualFingerprintService.ComputeImageFingerprintsAsync(candidate.FilePath, null, ct)
                        .ConfigureAwait(false);
                    // Unlike TryComputeNewFileFingerprintsAsync, an exception from this call is
                    // not caught here.
                    if (liveFp != null &&
                        VisualFingerprintProfiles.AreComparable(storedProfile, liveFp.FingerprintProfile) &&
                        (storedDHash != liveFp.DHash64 || storedPHash != liveFp.PHash64))
                        continue;
                }
            }

            await ApplyRenameAsync(orphan, candidate).ConfigureAwait(false);
        }

        // Removing the matched targets keeps them from being handled again as new files in the
        // caller's later pass over filesToProcess.
        if (matchedNewPaths.Count > 0)
            filesToProcess.RemoveAll(df => matchedNewPaths.Contains(df.RelativePath));

        return renames;
    }

    /// <summary>
    /// Represents the sealed nested type StoredFile.
    /// </summary>
    private sealed record StoredFile(string RelativePath, long Size, long ModifiedTicks, DateTime? IndexedAtUtc, string? SourceFingerprint, string ThumbnailGuid, string ThumbnailHash, long ThumbnailModifiedTicks, string? ExifJson, string? IptcJson, string? AppMetadataJson, string MetadataHash);

    /// <summary>
    /// Represents the sealed nested type VisualFingerprintInsertRow.
    /// </summary>
    private sealed class VisualFingerprintInsertRow
    {
        /// <summary>
        /// Property names match the @-placeholders in the INSERT, which is how Dapper binds each
        /// row.
        /// </summary>
        public required string FingerprintId { get; init; }
        public required string FileId { get; init; }
        public required string FingerprintType { get; init; }
        public required string FingerprintProfile { get; init; }
        public long? TimestampMs { get; init; }
        /// <summary>
        /// These hash properties hold big-endian 8-byte blobs from EncodeUInt64Blob, or null when
        /// the hash is absent.
        /// </summary>
        public byte[]? DHash64Bytes { get; init; }
        public byte[]? PHash64Bytes { get; init; }
        public int? SourceWidth { get; init; }
        public int? SourceHeight { get; init; }
        /// <summary>
        /// Holds the creation time as round-trip "O" text, always marked as UTC.
        /// </summary>
        public required string CreatedAtUtcRaw { get; init; }
    }

    /// <summary>
    /// Represents the sealed nested type RenameCandidate.
    /// </summary>
    private sealed record RenameCandidate(string FilePath, string RelativePath, long Size, DateTime ModifiedUtc);
}

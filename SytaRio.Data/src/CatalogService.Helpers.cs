/*
 * Helpers for CatalogService that link files on disk to catalogs and keep catalog storage in
 * order. ProbeFolderMediaAsync checks one folder level for tracked media.
 * CleanupEmptyCatalogArtifactsAsync uses that check to delete a folder's sidecar and unregister
 * its catalog only when the folder is confirmed empty. Path resolution normalizes an absolute file
 * path, matches it against the current catalog and then every library catalog, and returns
 * deduplicated catalog-relative references. Other helpers create the fingerprint and analysis
 * tables idempotently, store 64-bit hashes as eight-byte big-endian blobs, and map stored rows and
 * DTOs to model objects.
 */
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.Data
{
    public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable

    {
        /// <summary>
        /// Shared serializer options that leave null-valued properties out of the written JSON.
        /// </summary>
        private static readonly JsonSerializerOptions AppMetadataJsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        private static readonly TimeSpan SelfWriteGrace = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Three counters bundled in one result; Empty is a single shared instance with all counts
        /// at zero.
        /// </summary>
        private sealed record ThumbnailMaintenanceResult(
            int DeletedOrphanedThumbnails,
            int DeletedUnexpectedThumbnailFiles,
            int RelocatedThumbnails)
        {
            public static ThumbnailMaintenanceResult Empty { get; } = new(0, 0, 0);
        }

        /// <summary>
        /// Disposable handle that passes its path back to the owner's EndSelfWrite. The constructor
        /// starts nothing, so the caller must do any matching begin step. The _disposed flag makes
        /// a second Dispose a no-op, so EndSelfWrite runs at most once per scope.
        /// </summary>
        private sealed class SelfWriteScope : IDisposable
        {
            private readonly CatalogService _owner;
            private readonly string _fullPath;
            private bool _disposed;

            public SelfWriteScope(CatalogService owner, string fullPath)
            {
                _owner = owner;
                _fullPath = fullPath;
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _owner.EndSelfWrite(_fullPath);
            }
        }

        /// <summary>
        /// Runs on the thread pool and stops at the first tracked media file, returning HasMedia.
        /// It returns Empty when the scan finishes with no match, and Unknown when an IO or access
        /// error interrupts it. Only the top level is scanned, so a folder whose media sits only in
        /// subfolders reads as Empty. Cancellation surfaces as an exception because the catch
        /// filter does not cover it.
        /// </summary>
        private static Task<FolderMediaState> ProbeFolderMediaAsync(
            string folderPath,
            CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                // IgnoreInaccessible is false so access errors throw and become Unknown; skipping
                // them silently could make a partly unreadable folder look Empty. Files with the
                // System attribute are passed over.
                EnumerationOptions options = new()
                {
                    IgnoreInaccessible = false,
                    RecurseSubdirectories = false,
                    AttributesToSkip = FileAttributes.System,
                    BufferSize = 64 * 1024
                };

                try
                {
                    foreach (string path in Directory.EnumerateFiles(folderPath, "*", options))
                    {
                        ct.ThrowIfCancellationRequested();

                        if (MediaFileSupport.IsTrackedMediaPath(path))
                        {
                            return FolderMediaState.HasMedia;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return FolderMediaState.Unknown;
                }

                return FolderMediaState.Empty;
            }, ct);
        }

        /// <summary>
        /// Resolves an absolute path for already existing media to one or more managed catalogs.
        /// A file can be a valid member of several catalogs when catalog roots overlap.
        /// </summary>
        private async Task<IReadOnlyList<ResolvedCatalogFileReference>> ResolveCatalogFileReferencesAsync(
            string filePath,
            CancellationToken ct)
        {
            // A blank path or a file that does not exist resolves to no catalogs at all, not to an
            // error.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return Array.Empty<ResolvedCatalogFileReference>();

            // The list holds at most one normalized path, and it is empty when normalization
            // throws, so nothing can match in that case.
            IReadOnlyList<string> filePathCandidates = BuildEquivalentAbsolutePathCandidates(filePath);
            List<ResolvedCatalogFileReference> matches = new();

            // The current catalog is tried first. If the same catalog appears again in the library
            // list, AddResolvedCatalogMatch drops the repeat.
            if (Current is not null)
            {
                foreach (string candidate in filePathCandidates)
                {
                    if (TryCreateCatalogFileReference(
                            Current.Id,
                            Current.FolderPath,
                            Current.DatabasePath,
                            candidate,
                            out ResolvedCatalogFileReference resolved))
                    {
                        AddResolvedCatalogMatch(matches, resolved);
                    }
                }
            }

            IReadOnlyList<LibraryCatalog> catalogs = await _libraryService
                .GetCatalogsAsync(ct)
                .ConfigureAwait(false);

            foreach (LibraryCatalog catalog in catalogs)
            {
                foreach (string candidate in filePathCandidates)
                {
                    if (TryCreateCatalogFileReference(
                            catalog.CatalogId,
                            catalog.FolderPath,
                            catalog.DbPath,
                            candidate,
                            out ResolvedCatalogFileReference resolved))
                    {
                        AddResolvedCatalogMatch(matches, resolved);
                    }
                }
            }

            // The deepest root comes first. For example, for C:\Photos\2024\a.jpg, the root
            // C:\Photos\2024 (14 characters) sorts before C:\Photos (9). Ties are broken by
            // database path, ignoring case.
            return matches
                .OrderByDescending(item => item.FolderPath.Length)
                .ThenBy(item => item.DatabasePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static IReadOnlyList<string> BuildEquivalentAbsolutePathCandidates(string filePath)
        {
            List<string> candidates = new();
            AddPathCandidate(candidates, filePath);
            return candidates;
        }

        /// <summary>
        /// Blank paths are ignored and any exception from normalization is swallowed. A path
        /// already present, compared ignoring case, is not added twice.
        /// </summary>
        private static void AddPathCandidate(ICollection<string> candidates, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            string normalized;
            try
            {
                normalized = FolderPaths.Normalize(path);
            }
            catch
            {
                return;
            }

            if (candidates.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                return;

            candidates.Add(normalized);
        }

        /// <summary>
        /// Succeeds only when both the root and the database path are non-blank and the file lies
        /// under the root. It outputs the normalized root and a forward-slash relative path. For
        /// example, root C:\Photos with file C:\Photos\2024\a.jpg yields "2024/a.jpg".
        /// </summary>
        private static bool TryCreateCatalogFileReference(
            Guid catalogId,
            string folderPath,
            string databasePath,
            string normalizedFilePath,
            out ResolvedCatalogFileReference resolved)
        {
            resolved = null!;

            if (string.IsNullOrWhiteSpace(folderPath) || string.IsNullOrWhiteSpace(databasePath))
                return false;

            string normalizedFolderPath = FolderPaths.Normalize(folderPath);
            if (!IsPathWithinRoot(normalizedFilePath, normalizedFolderPath))
                return false;

            string relativePath;
            try
            {
                relativePath = Path.GetRelativePath(normalizedFolderPath, normalizedFilePath)
                    .Replace('\\', '/');
            }
            catch
            {
                return false;
            }

            // A relative path that begins with ".." escapes the root, so it is rejected as a
            // second guard after the prefix test.
            if (string.IsNullOrWhiteSpace(relativePath)
                || relativePath.StartsWith("..", StringComparison.Ordinal))
            {
                return false;
            }

            resolved = new ResolvedCatalogFileReference(
                catalogId,
                normalizedFolderPath,
                databasePath,
                relativePath);
            return true;
        }

        /// <summary>
        /// The root counts as containing itself. Appending a separator before the prefix test keeps
        /// C:\Photos from claiming C:\Photos2\x.jpg. Both the primary and the alternate separator
        /// are accepted, and case is ignored.
        /// </summary>
        private static bool IsPathWithinRoot(string normalizedFilePath, string normalizedFolderPath)
        {
            return string.Equals(normalizedFilePath, normalizedFolderPath, StringComparison.OrdinalIgnoreCase)
                || normalizedFilePath.StartsWith(
                    normalizedFolderPath + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)
                || normalizedFilePath.StartsWith(
                    normalizedFolderPath + Path.AltDirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Duplicates are matched on catalog id, database path and relative path, with the paths
        /// ignoring case. The folder path is not part of the key, and the first entry added wins.
        /// </summary>
        private static void AddResolvedCatalogMatch(
            ICollection<ResolvedCatalogFileReference> matches,
            ResolvedCatalogFileReference candidate)
        {
            if (matches.Any(existing =>
                    existing.CatalogId == candidate.CatalogId
                    && string.Equals(existing.DatabasePath, candidate.DatabasePath, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.RelativePath, candidate.RelativePath, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            matches.Add(candidate);
        }

        /// <summary>
        /// IF NOT EXISTS makes the script safe to run on every open. Rows cascade away with their
        /// file only when SQLite foreign-key enforcement is on for the connection. The indexes
        /// serve lookups by file, by type and timestamp, and by all three together.
        /// </summary>
        private static async Task EnsureVisualFingerprintsTableAsync(SqliteConnection connection, CancellationToken ct)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                CREATE TABLE IF NOT EXISTS visual_fingerprints (
                    fingerprint_id TEXT PRIMARY KEY,
                    file_id TEXT NOT NULL,
                    fingerprint_type TEXT NOT NULL,
                    fingerprint_profile TEXT NOT NULL,
                    timestamp_ms INTEGER,
                    dhash64 BLOB,
                    phash64 BLOB,
                    source_width INTEGER,
                    source_height INTEGER,
                    created_at_utc TEXT NOT NULL,
                    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_id ON visual_fingerprints(file_id);
                CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_type_timestamp ON visual_fingerprints(fingerprint_type, timestamp_ms);
                CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_type_timestamp ON visual_fingerprints(file_id, fingerprint_type, timestamp_ms);
                """;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// UNIQUE on file_id allows at most one analysis row per file. A second insert for the same
        /// file fails unless the statement handles the conflict.
        /// </summary>
        private static async Task EnsureVisualAnalysisTableAsync(SqliteConnection connection, CancellationToken ct)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                CREATE TABLE IF NOT EXISTS visual_analysis (
                    analysis_id TEXT PRIMARY KEY,
                    file_id TEXT NOT NULL UNIQUE,
                    analysis_version TEXT NOT NULL,
                    analysis_json TEXT NOT NULL,
                    created_utc TEXT NOT NULL,
                    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS idx_visual_analysis_file_id ON visual_analysis(file_id);
                CREATE INDEX IF NOT EXISTS idx_visual_analysis_created_utc ON visual_analysis(created_utc);
                """;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Like visual_analysis, this table keeps one row per file. It also stores the suggestion
        /// flag, candidate count and confidence as columns, and indexes the flag so rows can be
        /// filtered without parsing analysis_json.
        /// </summary>
        private static async Task EnsurePortraitRetouchAnalysisTableAsync(SqliteConnection connection, CancellationToken ct)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                CREATE TABLE IF NOT EXISTS portrait_retouch_analysis (
                    analysis_id TEXT PRIMARY KEY,
                    file_id TEXT NOT NULL UNIQUE,
                    analysis_version TEXT NOT NULL,
                    retouch_suggested INTEGER NOT NULL,
                    retouch_candidate_count INTEGER NOT NULL,
                    retouch_confidence REAL NOT NULL,
                    analysis_json TEXT NOT NULL,
                    created_utc TEXT NOT NULL,
                    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_file_id ON portrait_retouch_analysis(file_id);
                CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_suggested ON portrait_retouch_analysis(retouch_suggested);
                CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_created_utc ON portrait_retouch_analysis(created_utc);
                """;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Null maps to a null blob. Otherwise the value is written as eight big-endian bytes
        /// whatever the machine's byte order, so 1 becomes 00 00 00 00 00 00 00 01. Byte-wise
        /// comparison of the stored blobs then follows numeric order.
        /// </summary>
        private static byte[]? EncodeUInt64Blob(ulong? value)
        {
            if (value is null)
                return null;

            byte[] bytes = BitConverter.GetBytes(value.Value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }

        /// <summary>
        /// Null, empty or wrong-length blobs decode to null instead of throwing. The input is
        /// cloned so that reversing the bytes on little-endian machines leaves the caller's array
        /// unchanged.
        /// </summary>
        private static ulong? DecodeUInt64Blob(byte[]? value)
        {
            if (value is null || value.Length == 0)
                return null;

            if (value.Length != sizeof(ulong))
                return null;

            byte[] copy = (byte[])value.Clone();
            if (BitConverter.IsLittleEndian)
                Array.Reverse(copy);

            return BitConverter.ToUInt64(copy, 0);
        }

        /// <summary>
        /// A row is rejected when either id is not a GUID, the type or profile is blank, or the
        /// creation time cannot be parsed. A malformed hash blob does not reject the row; it only
        /// makes that hash null.
        /// </summary>
        private static bool TryMapVisualFingerprintRow(
            VisualFingerprintRow row,
            out VisualFingerprintRecord record)
        {
            record = null!;

            if (!Guid.TryParse(row.FingerprintId, out Guid fingerprintId)
                || !Guid.TryParse(row.FileId, out Guid fileId)
                || string.IsNullOrWhiteSpace(row.FingerprintType)
                || string.IsNullOrWhiteSpace(row.FingerprintProfile)
                || !TryParseStoredUtc(row.CreatedAtUtcRaw, out DateTime createdAtUtc))
            {
                return false;
            }

            record = new VisualFingerprintRecord
            {
                Id = fingerprintId,
                MediaFileId = fileId,
                FingerprintType = row.FingerprintType,
                FingerprintProfile = row.FingerprintProfile,
                TimestampMs = row.TimestampMs,
                DHash64 = DecodeUInt64Blob(row.DHash64Bytes),
                PHash64 = DecodeUInt64Blob(row.PHash64Bytes),
                SourceWidth = row.SourceWidth,
                SourceHeight = row.SourceHeight,
                CreatedAtUtc = createdAtUtc.Kind == DateTimeKind.Utc
                    ? createdAtUtc
                    : createdAtUtc.ToUniversalTime()
            };
            return true;
        }

        /// <summary>
        /// RoundtripKind keeps the zone information the text carries. A value ending in Z stays
        /// UTC. A value with an offset such as +02:00 parses as Local and is shifted to UTC. A
        /// value with neither is labelled UTC without any shift. Unparsable or null input returns
        /// false with a default time.
        /// </summary>
        private static bool TryParseStoredUtc(string? value, out DateTime utc)
        {
            if (!DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime parsed))
            {
                utc = default;
                return false;
            }

            utc = parsed.Kind switch
            {
                DateTimeKind.Utc => parsed,
                DateTimeKind.Local => parsed.ToUniversalTime(),
                _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            };
            return true;
        }

        /// <summary>
        /// Blank or null input becomes the empty string, so NormalizeRelativePath only ever sees
        /// non-blank text.
        /// </summary>
        private static string NormalizeStoredRelativePath(string? relativePath)
        {
            return string.IsNullOrWhiteSpace(relativePath)
                ? string.Empty
                : NormalizeRelativePath(relativePath);
        }


        /// <summary>
        /// Holds the folder lease for the whole method; await using releases it at the end. Only a
        /// probe result of Empty lets cleanup go ahead, and Unknown declines just like HasMedia.
        /// </summary>
        private async Task CleanupEmptyCatalogArtifactsAsync(
                            string folderPath,
                            CancellationToken ct = default)
        {
            await using var lease = await CatalogWorkAccess.AcquireFoldersAsync(
                [folderPath],
                ct).ConfigureAwait(false);

            string normalizedFolderPath = Path.GetFullPath(folderPath);

            FolderMediaState probeResult =
                await ProbeFolderMediaAsync(normalizedFolderPath, ct)
                    .ConfigureAwait(false);

            if (probeResult != FolderMediaState.Empty)
            {
                _logger.LogInformation(
                    "[Catalog] Sidecar cleanup declined for {FolderPath}: the folder reads as {FolderMediaState}, not as confirmed empty.",
                    normalizedFolderPath,
                    probeResult);
                return;
            }

            // createIfMissing is false so resolving the path cannot create the directory that is
            // about to be deleted.
            string sidecarPath = CatalogStoragePathResolver.ResolveSidecarDirectory(normalizedFolderPath, createIfMissing: false);

            bool currentMatchesFolder =
                Current is not null &&
                string.Equals(
                    Path.GetFullPath(Current.FolderPath),
                    normalizedFolderPath,
                    StringComparison.OrdinalIgnoreCase);

            // When the current catalog is this folder, its connection is closed and dropped first.
            // Otherwise the open database file inside the sidecar could block the delete.
            if (currentMatchesFolder)
            {
                _connection?.Close();
                _connection?.Dispose();
                _connection = null;
                _currentDatabasePath = null;
            }

            try
            {
                if (Directory.Exists(sidecarPath))
                {
                    // Makes up to five delete attempts, 100 ms apart, retrying only IO and access
                    // errors. On the last attempt the catch filters no longer match, so the error
                    // reaches the outer catch, which swallows it and lets the method continue. The
                    // delays ignore ct, so a started delete is not cut short.
                    const int maxAttempts = 5;
                    bool deleted = false;
                    for (int attempt = 0; attempt < maxAttempts && !deleted; attempt++)
                    {
                        try
                        {
                            Directory.Delete(sidecarPath, recursive: true);
                            deleted = true;
                        }
                        catch (IOException) when (attempt + 1 < maxAttempts)
                        {
                            await Task.Delay(100, CancellationToken.None);
                        }
                        catch (UnauthorizedAccessException) when (attempt + 1 < maxAttempts)
                        {
                            await Task.Delay(100, CancellationToken.None);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The catalog is removed from the library even if the sidecar could not be deleted. It
            // is removed by the folder path as given, not the full path computed above.
            await _libraryService.RemoveCatalogAsync(folderPath, CancellationToken.None);

            // The current state is replaced by a placeholder with an empty id and no database, and
            // subscribers are notified of the change.
            if (currentMatchesFolder && Current is not null)
            {
                Current = new CatalogState
                {
                    Id = Guid.Empty,
                    FolderPath = folderPath,
                    DatabasePath = string.Empty,
                    FileCount = 0,
                    NeedsRescan = false
                };
                CurrentChanged?.Invoke(this, Current);
            }
        }

        /// <summary>
        /// Guid.Parse and DateTime.Parse throw on malformed stored text, and DateTime.Parse uses
        /// the current culture. MetadataDraft is true only when the stored value is exactly 1.
        /// </summary>
        private static CatalogFile MapToCatalogFile(CatalogFileDto dto)
        {
            return new CatalogFile
            {
                FileId = Guid.Parse(dto.FileId),
                RelativePath = dto.RelativePath,
                Size = dto.Size,
                Modified = DateTime.Parse(dto.Modified),
                ThumbnailGuid = dto.ThumbnailGuid,
                ThumbnailHash = dto.ThumbnailHash,
                ThumbnailModified = string.IsNullOrWhiteSpace(dto.ThumbnailModified)
                    ? null
                    : DateTime.Parse(dto.ThumbnailModified),
                ExifJson = dto.ExifJson,
                IptcJson = dto.IptcJson,
                AppMetadataJson = dto.AppMetadataJson,
                AiMetadataJson = dto.AiMetadataJson,
                MetadataHash = dto.MetadataHash,
                MetadataDraft = dto.MetadataDraft == 1,
                CustomOrder = dto.CustomOrder
            };
        }

        /// <summary>
        /// The grid projection leaves EXIF, IPTC and the metadata hash null. Unlike
        /// MapToCatalogFile, it treats any draft value above zero as true.
        /// </summary>
        private static CatalogFile MapToCatalogGridFile(CatalogGridFileDto dto)
        {
            return new CatalogFile
            {
                FileId = Guid.Parse(dto.FileId),
                RelativePath = dto.RelativePath,
                Size = dto.Size,
                Modified = DateTime.Parse(dto.Modified),
                ThumbnailGuid = dto.ThumbnailGuid,
                ThumbnailHash = dto.ThumbnailHash,
                ThumbnailModified = string.IsNullOrWhiteSpace(dto.ThumbnailModified)
                    ? null
                    : DateTime.Parse(dto.ThumbnailModified),
                ExifJson = null,
                IptcJson = null,
                AppMetadataJson = dto.AppMetadataJson,
                AiMetadataJson = dto.AiMetadataJson,
                MetadataDraft = dto.MetadataDraft is > 0,
                MetadataHash = null,
                CustomOrder = dto.CustomOrder
            };
        }

        /// <summary>
        /// Resolves the path against the working directory when it is relative, then lowercases it
        /// with invariant rules. For example, C:\Photos\A.JPG becomes c:\photos\a.jpg, so
        /// differently cased spellings compare equal.
        /// </summary>
        private static string NormalizeFilePath(string filePath)
        {
            return Path.GetFullPath(filePath).ToLowerInvariant();
        }

        /// <summary>
        /// Disposes the open connection, if any, and clears the remembered database path.
        /// </summary>
        public void Dispose()
        {
            _connection?.Dispose();
            _currentDatabasePath = null;
        }

        /// <summary>
        /// Holds the raw values read per file from storage: the relative path, the EXIF and IPTC
        /// JSON, the metadata hash and the readiness text.
        /// </summary>
        private sealed class FileFilterIndexSourceRow
        {
            public string RelativePath { get; init; } = string.Empty;
            public string? ExifJson { get; init; }
            public string? IptcJson { get; init; }
            public string? MetadataHash { get; init; }
            public string? SubmissionReadiness { get; init; }
        }

        /// <summary>
        /// The required members force every initializer to supply the relative path, readiness,
        /// source readiness code and update stamp. The other values may stay null.
        /// </summary>
        private sealed class FileFilterIndexEntry
        {
            public required string RelativePath { get; init; }
            public string? FileType { get; init; }
            public string? DateTaken { get; init; }
            public string? CameraModel { get; init; }
            public string? LensModel { get; init; }
            public int? Iso { get; init; }
            public required string SubmissionReadiness { get; init; }
            public string? SourceMetadataHash { get; init; }
            public required string SourceReadinessCode { get; init; }
            public required string UpdatedUtc { get; init; }
        }

        private sealed partial record StoredMetadataField(
            string TagKey,
            string DisplayName,
            string Value,
            string ValueTypeName);
    }
}

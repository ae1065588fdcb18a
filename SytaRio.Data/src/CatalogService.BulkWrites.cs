/*
 * Writes scanned-file records to the SQLite files table in pages of 500 and keeps
 * file_filter_index in step with it. The insert, replace-upsert and delete methods each build one
 * multi-row command per page from positional placeholders, while the path-keyed upsert sends one
 * statement per file. The delete and path-keyed upsert then remove or rebuild the matching
 * file_filter_index rows inside the same caller-supplied transaction, which none of these methods
 * commit or roll back. The backfill runs without a transaction: it prunes index rows whose path is
 * gone, then rebuilds missing or stale entries in passes until none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Dapper;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Data;

/// <summary>
/// Service for accessing and managing the photo catalog database.
/// Implements ICatalogService interface.
/// </summary>
public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// Bulk inserts a list of files into the database using a single command with multiple VALUES (@p0..@pN).
    /// Processes in pages of 500 rows per execution.
    /// </summary>
    private async Task BulkInsertFilesAsync(IReadOnlyList<ScannedFile> files, System.Data.IDbTransaction transaction, CancellationToken ct)
    {
        // The cast throws if the caller passes a non-SQLite transaction; commands take their
        // connection from the transaction so every page joins the caller's unit of work.
        var sqliteTransaction = (SqliteTransaction)transaction;
        var commandConnection = sqliteTransaction.Connection
            ?? throw new InvalidOperationException("Bulk insert transaction must be associated with an open SQLite connection.");

        // page is the offset of the current page's first row; an empty list skips the loop and
        // runs no SQL.
        int page = 0;
        while (page < files.Count)
        {
            // With 1,200 files the loop runs at offsets 0, 500 and 1000, and the last page holds
            // 200 rows.
            var batch = files.Skip(page).Take(500).ToList();
            
            var sbFiles = new StringBuilder("INSERT INTO files (file_id, relative_path, size, modified, indexed_at, thumbnail_guid, thumbnail_hash, thumbnail_modified, exif_json, iptc_json, app_metadata_json) VALUES ");
            for (int i = 0; i < batch.Count; i++)
            {
                if (i > 0) sbFiles.Append(',');
                // Row i owns the eleven placeholders starting at i*11, so row 0 uses @p0..@p10 and
                // row 2 uses @p22..@p32; a full page binds 5,500 parameters, and the column list
                // above must keep the same order as the binding below.
                sbFiles.Append($"(@p{i * 11}, @p{i * 11 + 1}, @p{i * 11 + 2}, @p{i * 11 + 3}, @p{i * 11 + 4}, @p{i * 11 + 5}, @p{i * 11 + 6}, @p{i * 11 + 7}, @p{i * 11 + 8}, @p{i * 11 + 9}, @p{i * 11 + 10})");
            }

            var cmd = commandConnection.CreateCommand();
            cmd.CommandText = sbFiles.ToString();
            cmd.Transaction = sqliteTransaction;

            for (int i = 0; i < batch.Count; i++)
            {
                // Every row gets a newly generated file_id string; nothing here checks for an
                // existing record with the same path.
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11}", Guid.NewGuid().ToString()));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 1}", batch[i].RelativePath));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 2}", batch[i].Size));
                // Timestamps are stored as round-trip "O" strings, and each nullable value binds
                // DBNull so the column becomes NULL rather than an empty string.
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 3}", batch[i].Modified.ToString("O")));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 4}", batch[i].IndexedAt?.ToString("O") ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 5}", batch[i].ThumbnailGuid ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 6}", batch[i].ThumbnailHash ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 7}", batch[i].ThumbnailModified?.ToString("O") ?? (object)DBNull.Value));
                
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 8}", batch[i].ExifJson ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 9}", batch[i].IptcJson ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 10}", batch[i].AppMetadataJson ?? (object)DBNull.Value));
            }

            try
            {
                // The whole page is written by this one statement; an exception propagates with
                // earlier pages already written inside the transaction, so the caller's rollback
                // decides whether they stay.
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (Exception)
            {
                throw;
            }

            cmd.Parameters.Clear();
            page += 500;
        }
    }

    /// <summary>
    /// Bulk upserts (INSERT OR REPLACE) a list of files into the database using a single command with multiple VALUES (@p0..@pN).
    /// Processes in pages of 500 rows per execution.
    /// </summary>
    private async Task BulkUpsertFilesAsync(IReadOnlyList<ScannedFile> files, System.Data.IDbTransaction transaction, CancellationToken ct)
    {
        // Same contract as the insert: the transaction must be a SqliteTransaction with a
        // connection.
        var sqliteTransaction = (SqliteTransaction)transaction;
        var commandConnection = sqliteTransaction.Connection
            ?? throw new InvalidOperationException("Bulk upsert transaction must be associated with an open SQLite connection.");

        int page = 0;
        while (page < files.Count)
        {
            var batch = files.Skip(page).Take(500).ToList();
            
            // INSERT OR REPLACE deletes any row that conflicts on a unique constraint and inserts
            // a fresh one, so a replaced file gets the new file_id generated below, and columns
            // missing from this list, such as source_fingerprint, take their defaults instead of
            // keeping old values; file_filter_index is not touched here.
            var sbFiles = new StringBuilder("INSERT OR REPLACE INTO files (file_id, relative_path, size, modified, indexed_at, thumbnail_guid, thumbnail_hash, thumbnail_modified, exif_json, iptc_json, app_metadata_json) VALUES ");
            for (int i = 0; i < batch.Count; i++)
            {
                if (i > 0) sbFiles.Append(',');
                sbFiles.Append($"(@p{i * 11}, @p{i * 11 + 1}, @p{i * 11 + 2}, @p{i * 11 + 3}, @p{i * 11 + 4}, @p{i * 11 + 5}, @p{i * 11 + 6}, @p{i * 11 + 7}, @p{i * 11 + 8}, @p{i * 11 + 9}, @p{i * 11 + 10})");
            }

            var cmd = commandConnection.CreateCommand();
            cmd.CommandText = sbFiles.ToString();
            cmd.Transaction = sqliteTransaction;

            for (int i = 0; i < batch.Count; i++)
            {
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11}", Guid.NewGuid().ToString()));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 1}", batch[i].RelativePath));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 2}", batch[i].Size));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 3}", batch[i].Modified.ToString("O")));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 4}", batch[i].IndexedAt?.ToString("O") ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 5}", batch[i].ThumbnailGuid ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 6}", batch[i].ThumbnailHash ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 7}", batch[i].ThumbnailModified?.ToString("O") ?? (object)DBNull.Value));
                
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 8}", batch[i].ExifJson ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 9}", batch[i].IptcJson ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter($"@p{i * 11 + 10}", batch[i].AppMetadataJson ?? (object)DBNull.Value));
            }

            try
            {
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (Exception)
            {
                throw;
            }

            cmd.Parameters.Clear();
            page += 500;
        }
    }

    /// <summary>
    /// Bulk upserts files using INSERT INTO files ... ON CONFLICT(relative_path) DO UPDATE SET.
    /// Takes full ScannedFile list, processes in chunks of 500 rows.
    /// </summary>
    private async Task BulkUpsertFilesByFullPathAsync(IReadOnlyList<ScannedFile> files, System.Data.IDbTransaction transaction, CancellationToken ct)
    {
        // Same transaction contract as the other bulk writers.
        var sqliteTransaction = (SqliteTransaction)transaction;
        var commandConnection = sqliteTransaction.Connection
            ?? throw new InvalidOperationException("Bulk upsert transaction must be associated with an open SQLite connection.");

        int page = 0;
        while (page < files.Count)
        {
            // Cancellation here returns normally instead of throwing, so the caller cannot tell a
            // finished run from one stopped part-way with only earlier rows written.
            if (ct.IsCancellationRequested) return;

            var batch = files.Skip(page).Take(500).ToList();

            foreach (var f in batch)
            {
                if (ct.IsCancellationRequested) return;

                var relativePath = f.RelativePath;
                // Blank paths are skipped silently; the filter-index refresh below also drops them
                // through its own filter.
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    continue;
                }
                
                var cmd = commandConnection.CreateCommand();
                cmd.Transaction = sqliteTransaction;
                // ON CONFLICT(relative_path) updates the existing row in place, keeping its
                // file_id, so the GUID bound below is stored only when the path is new; SQLite
                // accepts this clause only if relative_path carries a unique index or constraint.
                cmd.CommandText = """
INSERT INTO files (file_id, relative_path, size, modified, indexed_at, source_fingerprint, thumbnail_guid, thumbnail_hash, thumbnail_modified, exif_json, iptc_json, app_metadata_json)
VALUES (@FileId, @RelativePath, @Size, @Modified, @IndexedAt, @SourceFingerprint, @ThumbnailGuid, @ThumbnailHash, @ThumbnailModified, @ExifJson, @IptcJson, @AppMetadataJson)
ON CONFLICT(relative_path) DO UPDATE SET
    size = excluded.size,
    modified = excluded.modified,
    indexed_at = excluded.indexed_at,
    source_fingerprint = excluded.source_fingerprint,
    thumbnail_guid = excluded.thumbnail_guid,
    thumbnail_hash = excluded.thumbnail_hash,
    thumbnail_modified = excluded.thumbnail_modified,
    exif_json = excluded.exif_json,
    iptc_json = excluded.iptc_json,
    app_metadata_json = excluded.app_metadata_json;
""";

                cmd.Parameters.Add(new SqliteParameter("@FileId", Guid.NewGuid().ToString()));
                cmd.Parameters.Add(new SqliteParameter("@RelativePath", relativePath));
                cmd.Parameters.Add(new SqliteParameter("@Size", f.Size));
                cmd.Parameters.Add(new SqliteParameter("@Modified", f.Modified.ToString("O")));
                cmd.Parameters.Add(new SqliteParameter("@IndexedAt", f.IndexedAt?.ToString("O") ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter("@SourceFingerprint", f.SourceFingerprint ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter("@ThumbnailGuid", f.ThumbnailGuid ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter("@ThumbnailHash", f.ThumbnailHash ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter("@ThumbnailModified", f.ThumbnailModified?.ToString("O") ?? (object)DBNull.Value));
                
                cmd.Parameters.Add(new SqliteParameter("@ExifJson", f.ExifJson ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter("@IptcJson", f.IptcJson ?? (object)DBNull.Value));
                cmd.Parameters.Add(new SqliteParameter("@AppMetadataJson", f.AppMetadataJson ?? (object)DBNull.Value));

                // One statement per file, so a full page means 500 executions within the
                // transaction.
                await cmd.ExecuteNonQueryAsync(ct);
                _logger.LogDebug("[DB] Upsert: relative_path={RelativePath}", relativePath);
            }
            // After each page the filter index is rebuilt for that page's paths from the rows just
            // written, on the same transaction so both tables commit or roll back together.
            await UpsertFileFilterIndexForRelativePathsAsync(
                commandConnection,
                sqliteTransaction,
                batch.Select(file => file.RelativePath).ToList(),
                ct).ConfigureAwait(false);

            page += 500;
        }
    }

    /// <summary>
    /// Deletes files by relative path in a single command using DELETE FROM ... WHERE relative_path IN (@p0..@pN).
    /// The data access layer does not create the transaction; it uses the provided one.
    /// </summary>
    private async Task BulkDeleteFilesAsync(IReadOnlyList<ScannedFile> files, System.Data.IDbTransaction transaction, CancellationToken ct)
    {
        // Same transaction contract as the other bulk writers.
        var sqliteTransaction = (SqliteTransaction)transaction;
        var commandConnection = sqliteTransaction.Connection
            ?? throw new InvalidOperationException("Bulk delete transaction must be associated with an open SQLite connection.");

        int page = 0;
        while (page < files.Count)
        {
            var batch = files.Skip(page).Take(500).ToList();
            // Each page deletes up to 500 paths, with one placeholder per row, @p0 through @p499.
            var sb = new StringBuilder("DELETE FROM files WHERE relative_path IN (");
            for (int i = 0; i < batch.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append($"@p{i}");
            }
            sb.Append(')');

            var cmd = commandConnection.CreateCommand();
            cmd.CommandText = sb.ToString();
            cmd.Transaction = sqliteTransaction;
            for (int i = 0; i < batch.Count; i++)
            {
                // Returning here leaves the current page unexecuted while earlier pages are
                // already deleted in the transaction, and no exception reports the stop.
                if (ct.IsCancellationRequested) return;
                cmd.Parameters.Add(new SqliteParameter($"@p{i}", batch[i].RelativePath));
            }
            try
            {
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (Exception)
            {
                throw;
            }

            cmd.Parameters.Clear();
            // Index rows for the page's paths are removed in the same transaction, so a rollback
            // restores both tables.
            await DeleteFileFilterIndexEntriesAsync(
                commandConnection,
                sqliteTransaction,
                batch.Select(file => file.RelativePath).ToList(),
                ct).ConfigureAwait(false);
            page += 500;
        }
    }

    /// <summary>
    /// Brings file_filter_index into line with files outside any transaction, so each statement
    /// commits on its own.
    /// </summary>
    private async Task BackfillFileFilterIndexAsync(SqliteConnection connection, CancellationToken ct)
    {
        // Index rows whose path no longer has a files row are pruned first; this statement is not
        // given the cancellation token.
        await connection.ExecuteAsync(
            "DELETE FROM file_filter_index WHERE relative_path NOT IN (SELECT relative_path FROM files);")
            .ConfigureAwait(false);

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // A row is fetched when its index entry is missing, when the stored
            // source_metadata_hash differs from files.metadata_hash, or when the readiness code
            // differs; COALESCE makes NULL and '' compare equal for the hash and treats a file
            // with no validation row as 'not_ready'.
            var rows = (await connection.QueryAsync<FileFilterIndexSourceRow>(
                new CommandDefinition(
                    """
                    SELECT
                        f.relative_path AS RelativePath,
                        f.exif_json AS ExifJson,
                        f.iptc_json AS IptcJson,
                        f.metadata_hash AS MetadataHash,
                        COALESCE(v.commercial_readiness_code, 'not_ready') AS SubmissionReadiness
                    FROM files f
                    LEFT JOIN file_filter_index i ON i.relative_path = f.relative_path
                    LEFT JOIN image_release_validation v ON v.file_id = f.file_id
                    WHERE i.relative_path IS NULL
                       OR COALESCE(i.source_metadata_hash, '') <> COALESCE(f.metadata_hash, '')
                       OR COALESCE(i.source_readiness_code, 'not_ready') <> COALESCE(v.commercial_readiness_code, 'not_ready')
                    ORDER BY f.relative_path
                    LIMIT @Limit
                    """,
                    new { Limit = 500 },
                    cancellationToken: ct)).ConfigureAwait(false)).ToList();

            // The loop exits only when the query finds no missing or stale entry, so it ends only
            // if each upsert brings the fetched rows up to date.
            if (rows.Count == 0)
            {
                break;
            }

            // A null transaction means the upsert's statements run in autocommit mode;
            // cancellation is checked at the start of each pass.
            await UpsertFileFilterIndexEntriesAsync(connection, null, rows, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Refreshes index rows for the given paths from the current files table, using the caller's
    /// transaction when one is supplied.
    /// </summary>
    internal static async Task UpsertFileFilterIndexForRelativePathsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<string> relativePaths,
        CancellationToken ct)
    {
        // Blank paths are dropped and duplicates collapsed ignoring case, so ["a.jpg", "A.JPG", "
        // "] becomes ["a.jpg"].
        var uniquePaths = relativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (uniquePaths.Count == 0)
        {
            return;
        }

        // Paths are looked up in batches of 500, so 1,100 unique paths take three queries.
        for (var offset = 0; offset < uniquePaths.Count; offset += 500)
        {
            ct.ThrowIfCancellationRequested();

            var batch = uniquePaths.Skip(offset).Take(500).ToList();
            // Dapper expands IN @RelativePaths into one parameter per list element; a path with no
            // files row returns nothing and its index entry is left as it is.
            var rows = (await connection.QueryAsync<FileFilterIndexSourceRow>(
                new CommandDefinition(
                    """
                    SELECT
                        f.relative_path AS RelativePath,
                        f.exif_json AS ExifJson,
                        f.iptc_json AS IptcJson,
                        f.metadata_hash AS MetadataHash,
                        COALESCE(v.commercial_readiness_code, 'not_ready') AS SubmissionReadiness
                    FROM files f
                    LEFT JOIN image_release_validation v ON v.file_id = f.file_id
                    WHERE f.relative_path IN @RelativePaths
                    """,
                    new { RelativePaths = batch },
                    transaction: transaction,
                    cancellationToken: ct)).ConfigureAwait(false)).ToList();

            // An empty result skips the write so no empty batch reaches
            // UpsertFileFilterIndexEntriesAsync.
            if (rows.Count > 0)
            {
                await UpsertFileFilterIndexEntriesAsync(connection, transaction, rows, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Removes index rows for the given paths, using the caller's transaction when one is supplied.
    /// </summary>
    internal static async Task DeleteFileFilterIndexEntriesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<string> relativePaths,
        CancellationToken ct)
    {
        // Same blank-removal and case-insensitive de-duplication as the upsert helper.
        var uniquePaths = relativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (uniquePaths.Count == 0)
        {
            return;
        }

        // All remaining paths go into a single statement with one expanded parameter each, with no
        // batching.
        await connection.ExecuteAsync(
            new CommandDefinition(
                "DELETE FROM file_filter_index WHERE relative_path IN @RelativePaths",
                new { RelativePaths = uniquePaths },
                transaction: transaction,
                cancellationToken: ct)).ConfigureAwait(false);
    }
}

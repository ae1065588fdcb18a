/*
 * Keeps a per-file SQLite table of duplicate-detection signatures (source size and times, SHA-256,
 * dHash and pHash) beside the catalog's files table, and reads it back for pages of files. Each
 * cached row is tied to a JSON revision built by Revision from the file's rowid, selected files
 * columns and an invalidation generation. Triggers installed by EnsureCacheAsync mark a row
 * invalidated and raise its generation when watched files columns or hash columns change, and
 * delete it when the file row is deleted. ReadPageAsync folds that generation into each file's
 * revision and sorts rows into current and previous signatures, also drawing on
 * visual_fingerprints. SaveAsync writes only if the files row and the generation still match that
 * revision.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

/// <summary>
/// Separate visual/signature cache. A mutation sets its key and increments
/// its per-file generation in the same queued write transaction.
/// </summary>
internal static class CatalogDuplicateSignatures
{
    // Generation is the stamp: a removal or replacement deletes this row, and
    // recreating with the old source key starts from zero.
    private const string Create = """
        CREATE TABLE IF NOT EXISTS catalog_duplicate_signatures (
            file_id TEXT PRIMARY KEY,
            catalog_revision TEXT NOT NULL,
            source_size INTEGER NOT NULL,
            source_modified_utc TEXT NOT NULL,
            source_created_utc TEXT,
            content_sha256 TEXT,
            content_computed_at_utc TEXT,
            visual_profile TEXT,
            dhash64 BLOB,
            phash64 BLOB,
            source_width INTEGER,
            source_height INTEGER,
            visual_computed_at_utc TEXT,
            schema_version INTEGER NOT NULL DEFAULT 1,
            invalidated INTEGER NOT NULL DEFAULT 0,
            invalidation_generation INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
        );
        """;

    private const string Table = "catalog_duplicate_signatures";
    /// <summary>
    /// Visual profile expected for non-RAW paths; ReadPageAsync accepts a fingerprint row only when
    /// its profile equals the one chosen through MediaFileSupport.IsRawPath.
    /// </summary>
    private const string RasterVisualProfile = "dhash64_phash64_v1_raster1_original";
    /// <summary>
    /// Visual profile expected for RAW paths; a fingerprint stored under the other profile is
    /// ignored for that file.
    /// </summary>
    private const string RawVisualProfile = "dhash64_phash64_v1_raster1_raw_embedded_thumb_320q60";
    /// <summary>
    /// Files columns copied into a revision and watched by the update trigger; SaveAsync requires a
    /// revision to hold exactly those of them that the files table actually has.
    /// </summary>
    internal static readonly string[] RevisionColumns =
        ["file_id", "relative_path", "size", "modified", "indexed_at", "source_fingerprint"];

    /// <summary>
    /// Order matters: ReadCache reads positions 2 through 12, ReadPageAsync reads 14 and 15 by
    /// position, and SaveAsync's INSERT supplies its values in this same order.
    /// </summary>
    private static readonly string[] CacheColumns =
    [
        "file_id", "catalog_revision", "source_size", "source_modified_utc",
        "source_created_utc", "content_sha256", "content_computed_at_utc", "visual_profile",
        "dhash64", "phash64", "source_width", "source_height", "visual_computed_at_utc",
        "schema_version", "invalidated", "invalidation_generation"
    ];

    /// <summary>
    /// Only checked for presence by AvailableAsync; the query in ReadPageAsync selects its own
    /// subset.
    /// </summary>
    private static readonly string[] VisualColumns =
    [
        "file_id", "fingerprint_type", "fingerprint_profile", "timestamp_ms",
        "dhash64", "phash64", "source_width", "source_height", "created_at_utc"
    ];

    /// <summary>
    /// JSON shape of a catalog revision. Revision leaves Generation at 0; ReadPageAsync
    /// re-serializes it with the generation read from the cache row, and SaveAsync both stores that
    /// string and requires the row's current generation to equal it.
    /// </summary>
    private sealed record RowRevision(
        long RowId,
        Dictionary<string, string> Values,
        long Generation = 0);

    /// <summary>
    /// Keeps only the revision columns present in values, matched ordinally, so a catalog lacking a
    /// column yields a smaller dictionary rather than an error.
    /// </summary>
    internal static string Revision(long rowId, IReadOnlyDictionary<string, string> values) =>
        JsonSerializer.Serialize(new RowRevision(rowId, RevisionColumns
            .Where(values.ContainsKey)
            .ToDictionary(column => column, column => values[column], StringComparer.Ordinal)));

    /// <summary>
    /// Returns null for a missing hash or one that is not 64 hex digits; the hash is stored
    /// uppercase, and an unparsable hashedAt leaves ContentComputedAtUtc null.
    /// </summary>
    internal static DuplicateImageSignatures? LegacyBaseline(
        long size, DateTime modified, string? sha, string? hashedAt) =>
        sha is not null && ValidHash(sha)
            ? new()
            {
                SourceSize = size,
                SourceModifiedUtc = modified,
                ContentSha256 = sha.ToUpperInvariant(),
                ContentComputedAtUtc = Date(hashedAt)
            }
            : null;

    // Only a source+content pair hashed after the immutable index sample is
    // an official base.
    internal static DuplicateImageSignatures? LegacyReusable(
        long size, DateTime modified, IReadOnlyDictionary<string, string> values)
    {
        // Rejects a negative size, an unset modified time, a missing pixel_sha256 key or a
        // non-null pixel hash, and a hash time that is absent, unparsable or earlier than the
        // source's modified time.
        if (size < 0 || modified == default
            || !values.TryGetValue("pixel_sha256", out var pixel) || pixel is not null
            || Date(values.GetValueOrDefault("hashed_at_utc")) is not { } hashedAt
            || hashedAt < modified)
        {
            return null;
        }
        // indexed_at is optional: a blank value skips this check, but a present value that does
        // not parse rejects reuse. Example: modified 10:00, hashed 10:03, indexed 10:05 fails
        // because the hash predates indexing.
        var indexedText = values.GetValueOrDefault("indexed_at");
        if (!string.IsNullOrWhiteSpace(indexedText)
            && (Date(indexedText) is not { } indexedAt
                || hashedAt < indexedAt))
        {
            return null;
        }
        // Can still be null when content_sha256 is absent or not a valid hash.
        return LegacyBaseline(size, modified, values.GetValueOrDefault("content_sha256"),
            values.GetValueOrDefault("hashed_at_utc"));
    }

    internal static async Task<HashSet<string>> ColumnsAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string table, CancellationToken ct)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA table_info({Quote(table)})";
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            result.Add(reader.GetString(1));
        return result;
    }

    internal static async Task<IReadOnlyList<DuplicateImageFile>> ReadPageAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<DuplicateImageFile> files, bool hasCache,
        bool hasVisuals, bool hasGeneration, CancellationToken ct)
    {
        // Nothing to look up, so the page comes back as the same list object.
        if (files.Count == 0 || !hasCache && !hasVisuals)
            return files;
        // Seeded from what the caller already carries; for a repeated FileId the first entry wins.
        // Database rows below may replace these or, when stale, remove them.
        var cached = files.Where(file => file.CachedSignatures is not null)
            .DistinctBy(file => file.FileId)
            .ToDictionary(file => file.FileId, file => file.CachedSignatures!);
        var previousSignatures = files.Where(file => file.PreviousSignatures is not null)
            .DistinctBy(file => file.FileId)
            .ToDictionary(file => file.FileId, file => file.PreviousSignatures!);
        // staleIds holds invalidated or revision-mismatched cache rows, previous holds ids with a
        // readable cache row, and revisions holds revision JSON with that row's generation folded
        // in.
        var staleIds = new HashSet<Guid>();
        var previous = new HashSet<Guid>();
        var revisions = new Dictionary<Guid, string>();
        if (hasCache)
        {
            await using var command = ForFiles(connection, transaction, files);
            // Without the generation column every row reads as generation 0, so revisions stay in
            // the Generation 0 form that Revision produces.
            command.CommandText = $"SELECT {string.Join(',', CacheColumns.Select(column => column == "invalidation_generation" && !hasGeneration ? "0 AS invalidation_generation" : Quote(column)))} FROM {Table} WHERE file_id IN ({Parameters(files.Count)}) AND schema_version=1";
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Database file_id values are matched back to the page; rows for ids outside the page
            // are skipped.
            var rows = files.DistinctBy(file => file.FileId).ToDictionary(file => file.FileId);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (!Guid.TryParse(Text(reader, 0), out var id) || !rows.TryGetValue(id, out var file))
                    continue;
                // The revision is rebuilt from the caller's JSON with this row's generation, so
                // once a trigger raises the generation the rebuilt string no longer equals the
                // stored catalog_revision. Example: saved at generation 0, a files update raises
                // it to 1, the comparison fails and the row is stale.
                var generation = Long(reader, 15) ?? 0;
                revisions[id] = JsonSerializer.Serialize(
                    JsonSerializer.Deserialize<RowRevision>(file.CatalogRevision)! with { Generation = generation });
                // Any readable row is recorded as previous, even one marked stale below, so the
                // last known signatures remain available as PreviousSignatures.
                var row = ReadCache(reader);
                if (row is not null)
                {
                    previousSignatures[id] = row;
                    previous.Add(id);
                }

                // A negative generation, a set invalidated flag, or a stored revision unlike the
                // rebuilt one drops any current signatures for the file, including ones seeded
                // from the caller.
                if (generation < 0
                    || Integer(reader, 14) != 0
                    || !string.Equals(Text(reader, 1), revisions[id], StringComparison.Ordinal))
                {
                    staleIds.Add(id);
                    cached.Remove(id);
                    continue;
                }
                // A fresh but unreadable row (bad size or modified time) leaves caller-supplied
                // current signatures untouched.
                if (row is not null)
                    cached[id] = row;
            }
        }

        if (hasVisuals)
        {
            await using var command = ForFiles(connection, transaction, files);
            // Only whole-image fingerprints are read: type image, no frame timestamp, and one of
            // the two known profiles.
            command.CommandText = $"""
                SELECT file_id,fingerprint_profile,dhash64,phash64,source_width,source_height,created_at_utc
                FROM visual_fingerprints WHERE file_id IN ({Parameters(files.Count)})
                AND fingerprint_type='image' AND timestamp_ms IS NULL
                AND fingerprint_profile IN ($raster,$raw)
                """;
            command.Parameters.AddWithValue("$raster", RasterVisualProfile);
            command.Parameters.AddWithValue("$raw", RawVisualProfile);
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var rows = files.DistinctBy(file => file.FileId).ToDictionary(file => file.FileId);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Files with an unset indexed size or modified time are skipped, since a
                // fingerprint cannot be tied to their source.
                if (!Guid.TryParse(Text(reader, 0), out var id)
                    || !rows.TryGetValue(id, out var file)
                    || file.IndexedSize < 0)
                    continue;
                var indexedAt = file.IndexedModifiedUtc;
                if (indexedAt == default)
                    continue;
                // The profile must match the file's kind, so a raster fingerprint stored for a RAW
                // path is ignored.
                var expectedProfile = MediaFileSupport.IsRawPath(file.FullPath)
                    ? RawVisualProfile
                    : RasterVisualProfile;
                if (Text(reader, 1) != expectedProfile)
                    continue;
                var computedAt = Date(Text(reader, 6));
                if (computedAt is null)
                    continue;
                var dHash = Blob(reader, 2);
                var pHash = Blob(reader, 3);
                // Both hashes must be 8-byte blobs and both dimensions positive; otherwise the row
                // adds nothing.
                if (dHash is null || pHash is null
                    || Integer(reader, 4) is not > 0 || Integer(reader, 5) is not > 0)
                    continue;
                previousSignatures.TryGetValue(id, out var existing);
                // && binds tighter than ||: a readable cache row that already has visual data wins
                // outright; otherwise an existing entry wins when it describes another size or
                // modified time, or already holds a visual computed at or after this fingerprint.
                var keepPrevious = previous.Contains(id) && existing?.VisualFingerprintProfile is not null
                    || existing is not null
                    && (existing.SourceSize != file.IndexedSize
                        || existing.SourceModifiedUtc != file.IndexedModifiedUtc
                        || existing.VisualComputedAtUtc is { } existingComputed
                        && existingComputed >= computedAt);
                if (!keepPrevious)
                {
                    // Starts from the existing entry, or a new one stamped with the indexed size
                    // and time, and overlays only the visual fields, so a content hash already
                    // present is kept.
                    previousSignatures[id] = (existing ?? new()
                    {
                        SourceSize = file.IndexedSize,
                        SourceModifiedUtc = file.IndexedModifiedUtc
                    }) with
                    {
                        VisualFingerprintProfile = expectedProfile,
                        DHash64 = dHash,
                        PHash64 = pHash,
                        SourceWidth = Integer(reader, 4),
                        SourceHeight = Integer(reader, 5),
                        VisualComputedAtUtc = computedAt
                    };
                }
                // The fingerprint table fills current signatures only for files with no readable
                // cache row that are not stale, and only when the fingerprint was computed at or
                // after the indexed modified time. Example: indexed 10:00, fingerprint 09:59 is
                // used at most as previous.
                if (staleIds.Contains(id) || previous.Contains(id)
                    || computedAt < file.IndexedModifiedUtc)
                    continue;
                cached.TryGetValue(id, out var current);
                // Same rule as for previous: a current entry for another source size or time, or
                // with a visual at least as new, is kept.
                if (current is not null
                    && (current.SourceSize != file.IndexedSize
                        || current.SourceModifiedUtc != file.IndexedModifiedUtc
                        || current.VisualComputedAtUtc is { } computed
                        && computed >= computedAt))
                    continue;
                cached[id] = (current ?? new()
                {
                    SourceSize = file.IndexedSize,
                    SourceModifiedUtc = file.IndexedModifiedUtc
                }) with
                {
                    VisualFingerprintProfile = expectedProfile,
                    DHash64 = dHash,
                    PHash64 = pHash,
                    SourceWidth = Integer(reader, 4),
                    SourceHeight = Integer(reader, 5),
                    VisualComputedAtUtc = computedAt
                };
            }
        }

        // Every input entry, duplicates included, gets the merged values; a file without a cache
        // row keeps its own revision string.
        return files.Select(file => file with
        {
            CachedSignatures = cached.GetValueOrDefault(file.FileId),
            PreviousSignatures = previousSignatures.GetValueOrDefault(file.FileId),
            CatalogRevision = revisions.GetValueOrDefault(file.FileId, file.CatalogRevision)
        }).ToArray();
    }

    /// <summary>
    /// Cache counts as usable when every cache column except invalidation_generation exists; that
    /// column is reported separately so ReadPageAsync can substitute 0. A missing table yields
    /// false for all three.
    /// </summary>
    internal static async Task<(bool Cache, bool Visuals, bool Generation)> AvailableAsync(
        SqliteConnection connection, SqliteTransaction transaction, CancellationToken ct)
    {
        var columns = await ColumnsAsync(
            connection, transaction, Table, ct).ConfigureAwait(false);
        var cache = CacheColumns.Where(column => column != "invalidation_generation")
            .All(columns.Contains);
        var visual = await ColumnsAsync(
            connection, transaction, "visual_fingerprints", ct).ConfigureAwait(false);
        return (cache, VisualColumns.All(visual.Contains), columns.Contains("invalidation_generation"));
    }

    internal static async Task<bool> SaveAsync(
        DuplicateImageFile file, DuplicateImageSignatures signatures,
        CancellationToken ct)
    {
        // Empty or malformed revision text raises JsonException and ends in false; the literal
        // JSON null gives a null revision, which the check below rejects.
        RowRevision? revision;
        try { revision = JsonSerializer.Deserialize<RowRevision>(file.CatalogRevision ?? string.Empty); }
        catch (JsonException) { return false; }
        string fullPath;
        // Path normalisation errors also mean false rather than an exception.
        try { fullPath = System.IO.Path.GetFullPath(file.FullPath); }
        catch (Exception ex) when (
            ex is ArgumentException or System.IO.IOException or NotSupportedException)
        {
            return false;
        }
        // The revision must name this file's id and relative path, the catalog folder plus
        // relative path must resolve to the same full path (case-insensitive only on Windows), and
        // the signatures must agree with themselves: non-negative size, set modified time, a null
        // or 64-hex hash with its time, and a visual profile only with both hashes, positive
        // dimensions and a time.
        if (revision?.Values is null || revision.Generation < 0
            || !revision.Values.TryGetValue("file_id", out var storedId)
            || !Guid.TryParse(storedId, out var storedGuid) || storedGuid != file.FileId
            || !revision.Values.TryGetValue("relative_path", out var stored)
            || stored != file.RelativePath
            || !DuplicateImageCatalogReader.TryResolvePath(
                file.CatalogFolderPath, file.RelativePath, out var expected)
            || !string.Equals(expected, fullPath,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            || signatures.SourceSize < 0
            || signatures.SourceModifiedUtc == default
            || !ValidHash(signatures.ContentSha256)
            || (signatures.ContentSha256 is not null && signatures.ContentComputedAtUtc is null)
            || (signatures.VisualFingerprintProfile is not null
                && (signatures.DHash64 is null || signatures.PHash64 is null
                    || signatures.SourceWidth is not > 0
                    || signatures.SourceHeight is not > 0
                    || signatures.VisualComputedAtUtc is null)))
        {
            return false;
        }

        try
        {
            // Writes to one database path are serialized by the coordinator; inside, a fresh
            // unpooled read-write connection is opened, so a missing database file fails instead
            // of being created, and commands wait up to 5 seconds.
            return await SqliteWriteCoordinator.RunSerializedAsync(
                file.CatalogDatabasePath,
                async token =>
            {
                await using var connection = new SqliteConnection(
                    new SqliteConnectionStringBuilder
                    {
                        DataSource = file.CatalogDatabasePath,
                        Mode = SqliteOpenMode.ReadWrite,
                        Pooling = false,
                        DefaultTimeout = 5
                    }.ToString());
                await connection.OpenAsync(token).ConfigureAwait(false);
                using var transaction = connection.BeginTransaction();
                // The revision's keys must be exactly the RevisionColumns that files has: an extra
                // key or a missing present column returns false, and the uncommitted transaction
                // rolls back on dispose.
                var columns = await ColumnsAsync(
                    connection, transaction, "files", token).ConfigureAwait(false);
                if (revision.Values.Keys.Any(column =>
                        !RevisionColumns.Contains(column, StringComparer.Ordinal) || !columns.Contains(column))
                    || RevisionColumns.Where(columns.Contains)
                        .Any(column => !revision.Values.ContainsKey(column)))
                {
                    return false;
                }
                // Table, added columns and triggers are created inside this write transaction, so
                // they commit together with the row.
                if (!await EnsureCacheAsync(connection, transaction, columns, token).ConfigureAwait(false))
                    return false;
                // Fields the caller leaves null are merged from the stored row only if that row
                // carries the same revision, is valid and not invalidated, and has matching size,
                // modified and created times.
                var normalized = signatures;
                await using (var old = connection.CreateCommand())
                {
                    old.Transaction = transaction;
                    old.CommandText = $"SELECT {string.Join(',', CacheColumns.Select(Quote))} FROM {Table} WHERE file_id=$id AND catalog_revision=$revision AND schema_version=1 AND invalidated=0";
                    old.Parameters.AddWithValue("$id", storedId);
                    old.Parameters.AddWithValue("$revision", file.CatalogRevision);
                    await using var reader = await old.ExecuteReaderAsync(token).ConfigureAwait(false);
                    if (await reader.ReadAsync(token).ConfigureAwait(false)
                        && ReadCache(reader) is { } current
                        && current.SourceSize == signatures.SourceSize
                        && current.SourceModifiedUtc == signatures.SourceModifiedUtc
                        && current.SourceCreatedUtc == signatures.SourceCreatedUtc)
                    {
                        // A null incoming hash counts as same content. Example: incoming hash H
                        // with no visual and stored hash H with a visual keeps the stored visual;
                        // stored hash K drops it.
                        var sameContent = signatures.ContentSha256 is null
                            || current.ContentSha256 is not null
                            && string.Equals(signatures.ContentSha256, current.ContentSha256,
                                StringComparison.OrdinalIgnoreCase);
                        normalized = signatures with
                        {
                            ContentSha256 = signatures.ContentSha256 ?? current.ContentSha256,
                            ContentComputedAtUtc = signatures.ContentSha256 is null
                                ? current.ContentComputedAtUtc : signatures.ContentComputedAtUtc,
                            VisualFingerprintProfile = signatures.VisualFingerprintProfile
                                ?? (sameContent ? current.VisualFingerprintProfile : null),
                            DHash64 = signatures.VisualFingerprintProfile is not null ? signatures.DHash64
                                : sameContent ? current.DHash64 : null,
                            PHash64 = signatures.VisualFingerprintProfile is not null ? signatures.PHash64
                                : sameContent ? current.PHash64 : null,
                            SourceWidth = signatures.VisualFingerprintProfile is not null ? signatures.SourceWidth
                                : sameContent ? current.SourceWidth : null,
                            SourceHeight = signatures.VisualFingerprintProfile is not null ? signatures.SourceHeight
                                : sameContent ? current.SourceHeight : null,
                            VisualComputedAtUtc = signatures.VisualFingerprintProfile is not null
                                ? signatures.VisualComputedAtUtc
                                : sameContent ? current.VisualComputedAtUtc : null
                        };
                    }
                }

                // Every value is a parameter; only quoted column names and the fixed table name
                // are spliced into the SQL.
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.Parameters.AddWithValue("$rowid", revision.RowId);
                command.Parameters.AddWithValue("$revision", file.CatalogRevision);
                command.Parameters.AddWithValue("$generation", revision.Generation);
                command.Parameters.AddWithValue("$size", normalized.SourceSize);
                command.Parameters.AddWithValue("$modified", Stamp(normalized.SourceModifiedUtc));
                command.Parameters.AddWithValue("$created", Db(Stamp(normalized.SourceCreatedUtc)));
                command.Parameters.AddWithValue("$sha", Db(normalized.ContentSha256?.ToUpperInvariant()));
                command.Parameters.AddWithValue("$hashed", Db(Stamp(normalized.ContentComputedAtUtc)));
                command.Parameters.AddWithValue("$profile", Db(normalized.VisualFingerprintProfile));
                command.Parameters.AddWithValue("$d", Db(Encode(normalized.DHash64)));
                command.Parameters.AddWithValue("$p", Db(Encode(normalized.PHash64)));
                command.Parameters.AddWithValue("$width", Db(normalized.SourceWidth));
                command.Parameters.AddWithValue("$height", Db(normalized.SourceHeight));
                command.Parameters.AddWithValue("$visual", Db(Stamp(normalized.VisualComputedAtUtc)));
                // One predicate per revision column: the files value cast to text must be IS-equal
                // to the stored string, so NULL matches NULL and any edit to a watched column
                // makes the SELECT return no row.
                var predicates = revision.Values.Select((pair, index) =>
                {
                    command.Parameters.AddWithValue("$r" + index, Db(pair.Value));
                    return $"CAST(f.{Quote(pair.Key)} AS TEXT) IS $r{index}";
                }).ToArray();
                // The generation guard compares the table's generation (0 when no row exists) with
                // the revision's; if a trigger has raised it since the page was read, nothing is
                // written and the call returns false. The update branch leaves
                // invalidation_generation as it is and clears invalidated.
                command.CommandText = $"""
                    INSERT INTO {Table} ({string.Join(',', CacheColumns.Select(Quote))})
                    SELECT f.file_id,$revision,$size,$modified,$created,$sha,$hashed,$profile,$d,$p,$width,$height,$visual,1,0,$generation
                    FROM files f WHERE f.rowid=$rowid AND {string.Join(" AND ", predicates)}
                    AND COALESCE((SELECT invalidation_generation FROM {Table} WHERE file_id=f.file_id),0)=$generation
                    ON CONFLICT(file_id) DO UPDATE SET
                        catalog_revision=excluded.catalog_revision, source_size=excluded.source_size,
                        source_modified_utc=excluded.source_modified_utc, source_created_utc=excluded.source_created_utc,
                        content_sha256=excluded.content_sha256, content_computed_at_utc=excluded.content_computed_at_utc,
                        visual_profile=excluded.visual_profile,dhash64=excluded.dhash64,phash64=excluded.phash64,
                        source_width=excluded.source_width,source_height=excluded.source_height,
                        visual_computed_at_utc=excluded.visual_computed_at_utc,schema_version=1,invalidated=0
                    """;
                // The transaction commits even when no row changed, keeping any schema work done
                // by EnsureCacheAsync.
                var changed = await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                transaction.Commit();
                return changed == 1;
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is SqliteException or System.IO.IOException
                or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Database and I/O failures become false; cancellation is not in this filter and
            // propagates.
            return false;
        }
    }

    /// <summary>
    /// Runs in its own transaction on the caller's open connection, so no other transaction may be
    /// active there. It installs the cache table and triggers only when files has file_id and
    /// relative_path; otherwise, or on a caught error, it returns without committing.
    /// </summary>
    internal static async Task PrepareHashClearAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            using var transaction = connection.BeginTransaction();
            var columns = await ColumnsAsync(connection, transaction, "files", ct).ConfigureAwait(false);
            if (!columns.Contains("file_id") || !columns.Contains("relative_path")
                || !await EnsureCacheAsync(connection, transaction, columns, ct).ConfigureAwait(false))
                return;
            transaction.Commit();
        }
        catch (Exception ex) when (ex is SqliteException or System.IO.IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Creates the table, adds invalidated and invalidation_generation to a table that exists
    /// without them, then re-reads the columns; returns false if any cache column is still missing,
    /// and only then installs the triggers.
    /// </summary>
    private static async Task<bool> EnsureCacheAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HashSet<string> columns, CancellationToken ct)
    {
        await using var create = connection.CreateCommand();
        create.Transaction = transaction;
        create.CommandText = Create;
        await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        var cacheColumns = await ColumnsAsync(connection, transaction, Table, ct).ConfigureAwait(false);
        if (!cacheColumns.Contains("invalidated"))
        {
            create.CommandText = $"ALTER TABLE {Table} ADD COLUMN invalidated INTEGER NOT NULL DEFAULT 0";
            await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        if (!cacheColumns.Contains("invalidation_generation"))
        {
            create.CommandText = $"ALTER TABLE {Table} ADD COLUMN invalidation_generation INTEGER NOT NULL DEFAULT 0";
            await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        cacheColumns = await ColumnsAsync(connection, transaction, Table, ct).ConfigureAwait(false);
        if (!CacheColumns.All(cacheColumns.Contains))
            return false;
        await EnsureInvalidationAsync(connection, transaction, columns, ct).ConfigureAwait(false);
        return true;
    }

    private static async Task EnsureInvalidationAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HashSet<string> columns, CancellationToken ct)
    {
        // Only revision columns the files table has are watched, so the trigger SQL follows the
        // files schema and EnsureTriggerAsync replaces it when that changes.
        var observed = RevisionColumns.Where(columns.Contains).ToArray();
        // Trigger body: for a file with no row it inserts a placeholder with empty revision, size
        // -1, invalidated 1 and generation 1, which ReadCache rejects and ReadPageAsync treats as
        // stale; for an existing row it sets invalidated and adds one to the generation.
        var invalidate = $"""
            INSERT INTO {Table}(file_id,catalog_revision,source_size,source_modified_utc,schema_version,invalidated,invalidation_generation)
            VALUES(NEW.file_id,'',-1,'',1,1,1)
            ON CONFLICT(file_id) DO UPDATE SET invalidated=1,invalidation_generation={Table}.invalidation_generation+1;
            """;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Triggers named v1 are dropped so only the v2 set fires.
        command.CommandText =
            "DROP TRIGGER IF EXISTS ic_duplicate_signature_revision_v1;\n" +
            "DROP TRIGGER IF EXISTS ic_duplicate_signature_delete_v1;\n" +
            "DROP TRIGGER IF EXISTS ic_duplicate_signature_clear_v1;";
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // Fires only when some watched column actually changes value; IS treats two NULLs as
        // equal.
        await EnsureTriggerAsync(connection, transaction, "ic_duplicate_signature_revision_v2",
            $"""
            CREATE TRIGGER ic_duplicate_signature_revision_v2
            AFTER UPDATE OF {string.Join(',', observed.Select(Quote))} ON files
            WHEN NOT ({string.Join(" AND ", observed.Select(column => $"OLD.{Quote(column)} IS NEW.{Quote(column)}"))})
            BEGIN {invalidate} END;
            """,
            ct).ConfigureAwait(false);
        // Deletes the cache row directly, whether or not SQLite foreign key enforcement is on for
        // the ON DELETE CASCADE.
        await EnsureTriggerAsync(connection, transaction, "ic_duplicate_signature_delete_v2",
            $"""
            CREATE TRIGGER ic_duplicate_signature_delete_v2 AFTER DELETE ON files
            BEGIN DELETE FROM {Table} WHERE file_id=OLD.file_id; END;
            """, ct).ConfigureAwait(false);
        // Created only when all three hash columns exist; it invalidates when the content hash
        // changes or all three are cleared to NULL.
        if (new[] { "content_sha256", "pixel_sha256", "hashed_at_utc" }.All(columns.Contains))
        {
            await EnsureTriggerAsync(connection, transaction, "ic_duplicate_signature_clear_v2",
                $"""
                CREATE TRIGGER ic_duplicate_signature_clear_v2
                AFTER UPDATE OF content_sha256,pixel_sha256,hashed_at_utc ON files
                WHEN OLD.content_sha256 IS NOT NEW.content_sha256
                    OR (NEW.content_sha256 IS NULL AND NEW.pixel_sha256 IS NULL AND NEW.hashed_at_utc IS NULL)
                BEGIN {invalidate} END;
                """, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Compares the stored CREATE text with the wanted one after trimming whitespace and trailing
    /// semicolons; only when they differ or the trigger is absent is it dropped and recreated, so
    /// repeated calls leave it in place.
    /// </summary>
    private static async Task EnsureTriggerAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string name, string sql, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT sql FROM sqlite_master WHERE type='trigger' AND name=$name";
        command.Parameters.AddWithValue("$name", name);
        if (string.Equals(await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is string current
            ? current.Trim().TrimEnd(';') : null, sql.Trim().TrimEnd(';'), StringComparison.Ordinal))
        {
            return;
        }
        command.CommandText = $"DROP TRIGGER IF EXISTS {Quote(name)};\n{sql}";
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a row in CacheColumns order. Size and modified time are required; the hash survives
    /// only as 64 hex digits with a parsable time, and the visual fields are all-or-nothing.
    /// </summary>
    private static DuplicateImageSignatures? ReadCache(SqliteDataReader reader)
    {
        if (Long(reader, 2) is not { } size || size < 0
            || Date(Text(reader, 3)) is not { } modified)
        {
            return null;
        }
        var sha = Text(reader, 5);
        var hashedAt = Date(Text(reader, 6));
        var visual = !string.IsNullOrEmpty(Text(reader, 7))
            && Blob(reader, 8) is not null && Blob(reader, 9) is not null
            && Integer(reader, 10) is > 0 && Integer(reader, 11) is > 0
            && Date(Text(reader, 12)) is not null;
        return new()
        {
            SourceSize = size,
            SourceModifiedUtc = modified,
            SourceCreatedUtc = Date(Text(reader, 4)),
            ContentSha256 = ValidHash(sha) && hashedAt is not null ? sha?.ToUpperInvariant() : null,
            ContentComputedAtUtc = hashedAt,
            VisualFingerprintProfile = visual ? Text(reader, 7) : null,
            DHash64 = visual ? Blob(reader, 8) : null,
            PHash64 = visual ? Blob(reader, 9) : null,
            SourceWidth = visual ? Integer(reader, 10) : null,
            SourceHeight = visual ? Integer(reader, 11) : null,
            VisualComputedAtUtc = visual ? Date(Text(reader, 12)) : null
        };
    }

    /// <summary>
    /// Binds $f0, $f1 and so on to the file_id inside each file's revision JSON rather than FileId;
    /// the caller owns and disposes the command and sets its text using Parameters.
    /// </summary>
    private static SqliteCommand ForFiles(
        SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<DuplicateImageFile> files)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        for (var i = 0; i < files.Count; i++)
        {
            var stored = JsonSerializer.Deserialize<RowRevision>(files[i].CatalogRevision)!;
            command.Parameters.AddWithValue("$f" + i, stored.Values["file_id"]);
        }
        return command;
    }

    /// <summary>
    /// Example: count 3 gives $f0,$f1,$f2, matching ForFiles.
    /// </summary>
    private static string Parameters(int count) => string.Join(',', Enumerable.Range(0, count)
        .Select(index => "$f" + index));
    /// <summary>
    /// SQL identifier quoting with embedded quotes doubled: a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Turns null into DBNull.Value so the parameter binds SQL NULL.
    /// </summary>
    private static object Db(object? value) => value ?? DBNull.Value;

    /// <summary>
    /// Any stored type becomes invariant text, so numbers stored as INTEGER or as TEXT both parse
    /// in Long and Integer.
    /// </summary>
    private static string? Text(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null
        : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);

    private static long? Long(SqliteDataReader reader, int index) =>
        long.TryParse(Text(reader, index), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Non-integers and values outside int range give null.
    /// </summary>
    private static int? Integer(SqliteDataReader reader, int index) =>
        int.TryParse(Text(reader, index), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// RoundtripKind keeps an offset or Z; text without one is treated as local time by
    /// ToUniversalTime.
    /// </summary>
    private static DateTime? Date(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime() : null;

    /// <summary>
    /// Writes round-trip "O" text after converting to UTC, which Date parses back.
    /// </summary>
    private static string? Stamp(DateTime? value) =>
        value is { } stamp ? stamp.ToUniversalTime().ToString("O") : null;
    /// <summary>
    /// Null counts as valid so optional hashes pass; otherwise exactly 64 hex digits in either
    /// case.
    /// </summary>
    private static bool ValidHash(string? hash) =>
        hash is null || (hash.Length == 64 && hash.All(Uri.IsHexDigit));

    /// <summary>
    /// Only an 8-byte blob counts as a hash; it is read big-endian, the inverse of Encode.
    /// </summary>
    private static ulong? Blob(SqliteDataReader reader, int index) =>
        reader.IsDBNull(index) || reader.GetValue(index) is not byte[] bytes
        || bytes.Length != 8 ? null : BinaryPrimitives.ReadUInt64BigEndian(bytes);

    /// <summary>
    /// Example: 1 is stored as seven zero bytes followed by 0x01.
    /// </summary>
    private static byte[]? Encode(ulong? value)
    {
        if (value is null)
            return null;
        var bytes = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value.Value);
        return bytes;
    }
}

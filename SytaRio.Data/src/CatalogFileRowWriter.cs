using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Data.Connection;

namespace SytaRio.Data;

/// <summary>
/// Writes to one row of a catalogue's files table from outside the open catalogue, each write
/// serialised on the catalogue database. A row that does not exist is left alone.
/// </summary>
public static class CatalogFileRowWriter
{
    public static Task WriteMetadataAsync(string databasePath, CatalogFileMetadataWrite write, CancellationToken ct = default)
        => ExecuteAsync(databasePath, """
            UPDATE files
            SET modified = @ModifiedUtc,
                exif_json = @ExifJson,
                iptc_json = @IptcJson,
                app_metadata_json = @AppMetadataJson,
                metadata_hash = @MetadataHash,
                indexed_at = @IndexedAt
            WHERE relative_path = @RelativePath
            """,
            new
            {
                write.RelativePath,
                write.ModifiedUtc,
                write.ExifJson,
                write.IptcJson,
                write.AppMetadataJson,
                write.MetadataHash,
                IndexedAt = DateTime.UtcNow.ToString("O")
            }, ct);

    /// <summary>Forgets the stored content and pixel hashes, e.g. after the file was rewritten.</summary>
    public static Task ClearHashesAsync(string databasePath, string relativePath, CancellationToken ct = default)
        => ExecuteAsync(databasePath,
            "UPDATE files SET content_sha256 = NULL, pixel_sha256 = NULL, hashed_at_utc = NULL WHERE relative_path = @RelativePath",
            new { RelativePath = relativePath }, ct);

    /// <summary>Stores the hashes given; a null hash keeps the one stored.</summary>
    public static Task WriteHashesAsync(string databasePath, string relativePath, string? contentSha256, string? pixelSha256, CancellationToken ct = default)
        => ExecuteAsync(databasePath, """
            UPDATE files
            SET content_sha256 = COALESCE(@ContentSha256, content_sha256),
                pixel_sha256 = COALESCE(@PixelSha256, pixel_sha256),
                hashed_at_utc = @HashedAtUtc
            WHERE relative_path = @RelativePath
            """,
            new
            {
                RelativePath = relativePath,
                ContentSha256 = contentSha256,
                PixelSha256 = pixelSha256,
                HashedAtUtc = DateTime.UtcNow.ToString("O")
            }, ct);

    /// <summary>Rebuilds the filter index entries of the given rows on an open connection.</summary>
    internal static Task RefreshFilterIndexAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<string> relativePaths,
        CancellationToken ct = default)
        => CatalogService.UpsertFileFilterIndexForRelativePathsAsync(connection, transaction, relativePaths, ct);

    /// <summary>Drops the filter index entries of the given paths on an open connection.</summary>
    internal static Task RemoveFilterIndexAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<string> relativePaths,
        CancellationToken ct = default)
        => CatalogService.DeleteFileFilterIndexEntriesAsync(connection, transaction, relativePaths, ct);

    private static Task ExecuteAsync(string databasePath, string sql, object parameters, CancellationToken ct)
        => SqliteWriteCoordinator.RunSerializedAsync(databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt).ConfigureAwait(false);
            await connection.ExecuteAsync(new CommandDefinition(sql, parameters, cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct);
}

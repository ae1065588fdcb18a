/*
 * Returns one page of the current catalog's files table as CatalogFile objects. Each call opens
 * its own read connection and yields an empty list when none is available. Rows come back as
 * dynamic Dapper results, are cast column by column into CatalogFileDto, and are then converted
 * with MapToCatalogFile.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Core.Interfaces;

namespace SytaRio.Data;

/// <summary>
/// Resilient SQLite database access layer. SQL is centralized as static fields.
/// Fresh connections per operation to survive SWITCH/hot-swaps.
/// All write operations serialized + retried on transient lock errors.
/// When schema changes (OutOfSync), auto-creates fresh catalog and resumes.
/// </summary>
public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// Ranked rows come first, ascending by custom_rank, then unranked rows; ties and unranked rows
    /// fall back to relative_path. For example, ranks 2, null, 1 come out as 1, 2, null. Column
    /// aliases must match the dynamic property names read below.
    /// </summary>
    private const string GetFilesSql =
        "SELECT\n" +
        "file_id as FileId,\n" +
        "relative_path as RelativePath,\n" +
        "size as Size,\n" +
        "modified as Modified,\n" +
        "thumbnail_guid as ThumbnailGuid,\n" +
        "thumbnail_hash as ThumbnailHash,\n" +
        "thumbnail_modified as ThumbnailModified,\n" +
        "exif_json as ExifJson,\n" +
        "iptc_json as IptcJson,\n" +
        "app_metadata_json as AppMetadataJson,\n" +
        "ai_metadata as AiMetadataJson,\n" +
        "metadata_hash as MetadataHash,\n" +
        "metadata_draft as MetadataDraft,\n" +
        "custom_rank as CustomOrder\n" +
        "FROM files\n" +
        "ORDER BY CASE WHEN custom_rank IS NULL THEN 1 ELSE 0 END, custom_rank, relative_path\n" +
        "LIMIT @limit OFFSET @offset";

    /// <summary>
    /// offset counts rows to skip, so offset 1000 with limit 1000 returns rows 1001 to 2000.
    /// </summary>
    public async Task<IReadOnlyList<CatalogFile>> GetFilesAsync(
        int offset = 0,
        int limit = 1000,
        CancellationToken ct = default)
    {
        await using var connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);
        // No read connection means an empty list rather than an exception.
        if (connection is null)
        {
            return [];
        }

        var dtos = await connection.QueryAsync(
            new CommandDefinition(GetFilesSql, new { limit, offset }, cancellationToken: ct)).ConfigureAwait(false);
        // Non-nullable casts expect those columns to hold values; nullable ones pass nulls through
        // to the DTO.
        var files = dtos
            .Select(r => new CatalogFileDto(
                (string)r.FileId, (string)r.RelativePath, (long)r.Size, (string)r.Modified,
                (string?)r.ThumbnailGuid, (string?)r.ThumbnailHash, (string?)r.ThumbnailModified,
                (string?)r.ExifJson, (string?)r.IptcJson, (string?)r.AppMetadataJson, (string?)r.AiMetadataJson, (string?)r.MetadataHash, (long?)r.MetadataDraft,
                (string?)r.CustomOrder))
            .ToList();
        return files
            .Select(MapToCatalogFile)
            .ToList();
    }
}

/*
 * Reads one page of catalog files for a virtualized grid through a read connection. It returns an
 * empty list when no connection is available. Rows are sorted by custom rank, then by path, and
 * paged with LIMIT/OFFSET. Each dynamic Dapper row becomes a CatalogGridFileDto and then a
 * CatalogFile through MapToCatalogGridFile.
 */
using System.Text.Json;
using Dapper;
using SytaRio.Core.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// 供 UI 虚拟化列表分页读取的瘦投影。
    /// </summary>
    public async Task<IReadOnlyList<CatalogFile>> GetFilesForGridAsync(int offset = 0, int limit = 1000, CancellationToken ct = default)
    {
        // The connection is disposed when the method returns, after the rows are materialized.
        await using var connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);
        if (connection is null) return [];

        // Ranked rows come first in rank order and NULL ranks go last; relative_path breaks ties
        // so that pages stay stable. For example, ranks "a", NULL and "b" come back as a, b, then
        // the NULL row.
        const string sql = """
            SELECT
            file_id as FileId,
            relative_path as RelativePath,
            size as Size,
            modified as Modified,
            thumbnail_guid as ThumbnailGuid,
            thumbnail_hash as ThumbnailHash,
            thumbnail_modified as ThumbnailModified,
            app_metadata_json as AppMetadataJson,
            ai_metadata as AiMetadataJson,
            metadata_draft as MetadataDraft,
            custom_rank as CustomOrder
            FROM files
            ORDER BY CASE WHEN custom_rank IS NULL THEN 1 ELSE 0 END, custom_rank, relative_path
            LIMIT @limit OFFSET @offset
            """;

        var rows = await connection.QueryAsync(new CommandDefinition(sql, new { limit, offset }, cancellationToken: ct)).ConfigureAwait(false);
        // Optional columns become null explicitly, while Size is cast straight to a non-nullable
        // long.
        var dtos = rows.Select(r => new CatalogGridFileDto(
            (string)r.FileId,
            (string)r.RelativePath,
            (long)r.Size,
            (string)r.Modified,
            r.ThumbnailGuid is null ? null : (string)r.ThumbnailGuid,
            r.ThumbnailHash is null ? null : (string)r.ThumbnailHash,
            r.ThumbnailModified is null ? null : (string)r.ThumbnailModified,
            r.AppMetadataJson is null ? null : (string)r.AppMetadataJson,
            r.AiMetadataJson is null ? null : (string)r.AiMetadataJson,
            r.MetadataDraft is null ? null : (long?)r.MetadataDraft,
            r.CustomOrder is null ? null : (string)r.CustomOrder)).ToList();
        return dtos.Select(MapToCatalogGridFile).ToList();
    }
}

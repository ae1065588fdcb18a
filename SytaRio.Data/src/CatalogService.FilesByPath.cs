/*
 * Fetches the catalog rows whose relative paths match a caller-supplied list, using one
 * parameterized IN query on a read connection, and maps each row to a CatalogFile via an
 * intermediate DTO.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    public async Task<IReadOnlyList<CatalogFile>> GetFilesByRelativePathsAsync(IReadOnlyList<string> relativePaths, CancellationToken ct = default)
    {
        // An empty request returns an empty list without opening a connection.
        if (relativePaths.Count == 0) return [];
        await using var connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);
        if (connection is null) return [];
        // Blank paths are dropped and case-insensitive duplicates collapse to their first
        // spelling, so ["a.jpg", "A.JPG", " "] becomes ["a.jpg"].
        var paths = relativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When every input was blank, nothing is queried, which also avoids emitting an empty IN
        // ().
        if (paths.Count == 0) return [];
        var sql = new StringBuilder("""
            SELECT
            file_id as FileId,
            relative_path as RelativePath,
            size as Size,
            modified as Modified,
            thumbnail_guid as ThumbnailGuid,
            thumbnail_hash as ThumbnailHash,
            thumbnail_modified as ThumbnailModified,
            exif_json as ExifJson,
            iptc_json as IptcJson,
            app_metadata_json as AppMetadataJson,
            ai_metadata as AiMetadataJson,
            metadata_hash as MetadataHash,
            -- Read so that a CatalogFile from this projection reports the row's unsaved edits.
            metadata_draft as MetadataDraft,
            custom_rank as CustomOrder
            FROM files
            WHERE relative_path IN (
            """);
        var parameters = new DynamicParameters();
        // Each path gets its own bound placeholder rather than being spliced into the SQL, so
        // three paths produce "IN (@p0,@p1,@p2)".
        for (var index = 0; index < paths.Count; index++)
        {
            if (index > 0) sql.Append(',');
            sql.Append($"@p{index}");
            parameters.Add($"p{index}", paths[index]);
        }
        // Ranked rows come first in custom_rank order, unranked rows follow, and relative_path
        // breaks ties.
        sql.Append(") ORDER BY CASE WHEN custom_rank IS NULL THEN 1 ELSE 0 END, custom_rank, relative_path");
        // Buffered materializes all rows before the connection is disposed at method exit.
        var rows = await connection.QueryAsync(new CommandDefinition(sql.ToString(), parameters, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
        // Columns are read by their SELECT aliases and cast in the DTO's constructor order.
        return rows
            .Select(r => new CatalogFileDto((string?)r.FileId, (string)r.RelativePath, (long)r.Size, (string)r.Modified, (string?)r.ThumbnailGuid, (string?)r.ThumbnailHash, (string?)r.ThumbnailModified, (string?)r.ExifJson, (string?)r.IptcJson, (string?)r.AppMetadataJson, (string?)r.AiMetadataJson, (string?)r.MetadataHash, (long?)r.MetadataDraft, (string?)r.CustomOrder))
            .Select(MapToCatalogFile)
            .ToList();
    }
}

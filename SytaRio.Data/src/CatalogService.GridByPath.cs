/*
 * Loads grid entries for a set of relative paths with a single parameterized IN query on the
 * current read connection, then converts each row through MapToCatalogGridFile. Empty input, no
 * open connection, or only blank paths all return an empty list.
 */
using Dapper;
using SytaRio.Core.Interfaces;
using Microsoft.Data.Sqlite;
using System.Text;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    public async Task<IReadOnlyList<CatalogFile>> GetFilesForGridByRelativePathsAsync(
        IReadOnlyList<string> relativePaths,
        CancellationToken ct = default)
    {
        if (relativePaths.Count == 0)
        {
            return [];
        }

        // A null connection means nothing is available to read from, so the method returns an
        // empty list instead of throwing.
        await using SqliteConnection? connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);
        if (connection is null)
        {
            return [];
        }

        // Blank entries are dropped and paths differing only in case collapse to the first one
        // seen, so ["a.jpg", "A.JPG", " "] binds just one parameter.
        List<string> distinctPaths = relativePaths
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (distinctPaths.Count == 0)
        {
            return [];
        }

        StringBuilder sqlFragment = new(
            "SELECT\n" +
            "file_id as FileId,\n" +
            "relative_path as RelativePath,\n" +
            "size as Size,\n" +
            "modified as Modified,\n" +
            "thumbnail_guid as ThumbnailGuid,\n" +
            "thumbnail_hash as ThumbnailHash,\n" +
            "thumbnail_modified as ThumbnailModified,\n" +
            "app_metadata_json as AppMetadataJson,\n" +
            "ai_metadata as AiMetadataJson,\n" +
            "metadata_draft as MetadataDraft,\n" +
            "custom_rank as CustomOrder\n" +
            "FROM files\n" +
            "WHERE relative_path IN (");

        DynamicParameters parameters = new();
        // Each path gets its own named parameter rather than being spliced into the SQL text;
        // three paths build "IN (@p0,@p1,@p2)".
        for (int i = 0; i < distinctPaths.Count; i++)
        {
            if (i > 0)
            {
                sqlFragment.Append(',');
            }

            sqlFragment.Append($"@p{i}");
            parameters.Add($"p{i}", distinctPaths[i]);
        }

        // Rows with a custom_rank come first in rank order and unranked rows follow; relative_path
        // breaks ties within each group.
        sqlFragment.Append(") ORDER BY CASE WHEN custom_rank IS NULL THEN 1 ELSE 0 END, custom_rank, relative_path");

        // Buffered reads every row before returning, so the rows can still be mapped after the
        // connection is disposed.
        IEnumerable<dynamic> rows = await connection.QueryAsync(
            new CommandDefinition(
                sqlFragment.ToString(),
                parameters,
                flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false);

        // Each dynamic row is cast column by column into a CatalogGridFileDto, with nulls kept for
        // the optional thumbnail, metadata, draft and rank columns.
        return rows
            .Select(static r => new CatalogGridFileDto(
                (string)r.FileId,
                (string)r.RelativePath,
                (long)r.Size,
                (string)r.Modified,
                r.ThumbnailGuid is not null ? (string)r.ThumbnailGuid : null,
                r.ThumbnailHash is not null ? (string)r.ThumbnailHash : null,
                r.ThumbnailModified is not null ? (string)r.ThumbnailModified : null,
                r.AppMetadataJson is not null ? (string)r.AppMetadataJson : null,
                r.AiMetadataJson is not null ? (string)r.AiMetadataJson : null,
                r.MetadataDraft is not null ? (long?)r.MetadataDraft : null,
                r.CustomOrder is not null ? (string)r.CustomOrder : null))
            .Select(MapToCatalogGridFile)
            .ToList();
    }
}

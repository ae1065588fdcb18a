/*
 * Turns a SearchQuery into one parameterized SQLite statement over search_meta, optionally joined
 * to the search_fts full-text table, and returns the SQL, its Dapper parameters, the effective
 * page size and any residual leaves as a SearchQueryCommand. Build picks the WHERE clause from
 * either a compiled expression or the flat filter fields, then adds an optional keyset predicate
 * from the cursor and an ORDER BY. The sort columns and directions in that ORDER BY must match the
 * comparisons in AppendKeysetPredicate. The fragment from BuildGroupSortSql appears in the
 * selected GroupSortKey column, the cursor predicate and the ORDER BY. One row more than the limit
 * is fetched, while the returned command carries the normalized limit itself.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal static class SearchQuerySqlBuilder
{
    /// <summary>
    /// NormalizeLimit uses DefaultLimit for zero or negative requests and caps larger requests at
    /// MaxLimit.
    /// </summary>
    private const int DefaultLimit = 100;
    private const int MaxLimit = 250;

    internal static SearchQueryCommand Build(
        SearchQuery query,
        IReadOnlyList<string>? unavailableVolumeCatalogIds = null)
    {
        ArgumentNullException.ThrowIfNull(query);

        var parameters = new DynamicParameters();
        // The compiler writes into the same parameters object, so its parameter names share one
        // namespace with the ones added below. Once an expression is present, the flat filter
        // fields are ignored.
        var expressionSql = query.Expression == null
            ? null
            : SearchExpressionSqlCompiler.Compile(query.Expression, parameters);
        // A whitespace-only match text counts as no match text, so no fts_hits CTE is built and
        // Rank is selected as NULL.
        var expressionMatchQuery = expressionSql != null ? expressionSql.RankMatchQuery : query.MatchQuery;
        var hasMatchQuery = !string.IsNullOrWhiteSpace(expressionMatchQuery);
        var hasKeywordsFilter = expressionSql == null && !string.IsNullOrWhiteSpace(query.KeywordsContains);
        var hasDescriptionFilter = expressionSql == null && !string.IsNullOrWhiteSpace(query.DescriptionContains);
        // fts_hits only supplies rowid and rank, so filters on search_fts columns such as keywords
        // or description need this second join under the alias sf.
        var needsFtsJoin = expressionSql?.NeedsFtsJoin == true || hasKeywordsFilter || hasDescriptionFilter;
        var releaseStatuses = NormalizeFilterValues(query.ReleaseStatuses, query.ReleaseStatus);
        var fileTypes = NormalizeFilterValues(query.FileTypes, query.FileType);
        var grouping = query.Grouping;
        var groupSortSql = BuildGroupSortSql(grouping);
        var isGrouped = grouping != CatalogLocalGroupingMode.None;
        var limit = NormalizeLimit(query.Limit);

        var sql = new StringBuilder();
        // bm25 scores better matches lower, which is why the non-grouped ranked ORDER BY sorts
        // f.rank ascending.
        if (hasMatchQuery)
        {
            sql.AppendLine("WITH fts_hits AS (");
            sql.AppendLine("    SELECT");
            sql.AppendLine("        rowid,");
            sql.AppendLine("        bm25(search_fts) AS rank");
            sql.AppendLine("    FROM search_fts");
            sql.AppendLine("    WHERE search_fts MATCH @MatchQuery");
            sql.AppendLine(")");
            parameters.Add("MatchQuery", expressionMatchQuery!.Trim());
        }

        sql.AppendLine("SELECT");
        sql.AppendLine("    m.file_id AS FileId,");
        sql.AppendLine("    m.path AS Path,");
        sql.AppendLine("    m.catalog_id AS CatalogId,");
        sql.AppendLine("    m.relative_path AS RelativePath,");
        sql.AppendLine("    m.filename AS Filename,");
        sql.AppendLine("    COALESCE(m.release_status, '') AS ReleaseStatus,");
        sql.AppendLine("    COALESCE(m.date_taken, '') AS DateTakenKey,");
        sql.AppendLine("    COALESCE(m.file_type, '') AS FileType,");
        sql.AppendLine("    COALESCE(m.camera_model, '') AS CameraModel,");
        sql.AppendLine("    COALESCE(m.lens_model, '') AS LensModel,");
        sql.AppendLine("    m.iso AS Iso,");
        sql.AppendLine("    m.thumbnail_guid AS ThumbnailGuid,");
        sql.AppendLine("    m.thumbnail_hash AS ThumbnailHash,");
        sql.AppendLine("    m.thumbnail_modified AS ThumbnailModified,");
        // GroupSortKey, DateTakenKey, Filename, FileId and Rank are the values that the keyset
        // predicate compares against the cursor fields.
        sql.AppendLine($"    {groupSortSql} AS GroupSortKey,");
        sql.AppendLine(hasMatchQuery ? "    f.rank AS Rank" : "    NULL AS Rank");
        sql.AppendLine("FROM search_meta m");
        if (hasMatchQuery)
        {
            // The inner join keeps only rows that matched the full-text query.
            sql.AppendLine("INNER JOIN fts_hits f ON f.rowid = m.rowid");
        }
        if (needsFtsJoin)
        {
            sql.AppendLine("INNER JOIN search_fts sf ON sf.rowid = m.rowid");
        }
        // The always-true predicate lets every following filter start with AND, whichever filters
        // are present.
        sql.AppendLine("WHERE 1 = 1");

        if (unavailableVolumeCatalogIds is { Count: > 0 })
        {
            // The id list is passed as one JSON array parameter and expanded with json_each. With
            // NOCASE, ids that differ only in letter case are still excluded. A null or empty list
            // adds no clause.
            sql.AppendLine("  AND m.catalog_id COLLATE NOCASE NOT IN (SELECT value FROM json_each(@UnavailableVolumeCatalogIds))");
            parameters.Add("UnavailableVolumeCatalogIds", JsonSerializer.Serialize(unavailableVolumeCatalogIds));
        }

        if (!string.IsNullOrWhiteSpace(query.CatalogId))
        {
            // Unlike the exclusion above, this is a plain equality without NOCASE.
            sql.AppendLine("  AND m.catalog_id = @CatalogId");
            parameters.Add("CatalogId", query.CatalogId.Trim());
        }

        if (expressionSql != null)
        {
            // The parentheses keep any OR inside the compiled clause from binding with the
            // surrounding ANDs.
            sql.AppendLine($"  AND ({expressionSql.Where})");
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(query.PathContains))
            {
                // lower() on both sides plus instr gives a case-insensitive substring test, and
                // COALESCE treats a NULL path as an empty string that never matches.
                sql.AppendLine("  AND instr(lower(COALESCE(m.path, '')), lower(@PathContains)) > 0");
                parameters.Add("PathContains", query.PathContains.Trim());
            }

            if (!string.IsNullOrWhiteSpace(query.RelativePathContains))
            {
                sql.AppendLine("  AND instr(lower(COALESCE(m.relative_path, '')), lower(@RelativePathContains)) > 0");
                parameters.Add("RelativePathContains", query.RelativePathContains.Trim());
            }

            if (!string.IsNullOrWhiteSpace(query.FilenameContains))
            {
                sql.AppendLine("  AND instr(lower(COALESCE(m.filename, '')), lower(@FilenameContains)) > 0");
                parameters.Add("FilenameContains", query.FilenameContains.Trim());
            }

            // A single value uses equality and several use IN. Dapper expands the array into a
            // list for IN. The values have been lowercased and stripped of leading dots, so stored
            // values only match in that form.
            if (releaseStatuses.Count == 1)
            {
                sql.AppendLine("  AND m.release_status = @ReleaseStatus");
                parameters.Add("ReleaseStatus", releaseStatuses[0]);
            }
            else if (releaseStatuses.Count > 1)
            {
                sql.AppendLine("  AND m.release_status IN @ReleaseStatuses");
                parameters.Add("ReleaseStatuses", releaseStatuses.ToArray());
            }

            if (fileTypes.Count == 1)
            {
                sql.AppendLine("  AND m.file_type = @FileType");
                parameters.Add("FileType", fileTypes[0]);
            }
            else if (fileTypes.Count > 1)
            {
                sql.AppendLine("  AND m.file_type IN @FileTypes");
                parameters.Add("FileTypes", fileTypes.ToArray());
            }

            if (query.DateFromUtc.HasValue)
            {
                // Dates are compared as text. Rows with no date become '', which sorts below any
                // non-empty bound.
                sql.AppendLine("  AND COALESCE(m.date_taken, '') >= @DateFromUtc");
                parameters.Add("DateFromUtc", SearchExpressionSqlCompiler.FormatDate(query.DateFromUtc.Value));
            }

            if (query.DateToUtc.HasValue)
            {
                // When ExclusiveEnd returns null, no upper date bound is applied at all.
                var dateToExclusive = SearchExpressionSqlCompiler.ExclusiveEnd(query.DateToUtc.Value);
                if (dateToExclusive != null)
                {
                    sql.AppendLine("  AND COALESCE(m.date_taken, '') < @DateToExclusive");
                    parameters.Add("DateToExclusive", dateToExclusive);
                }
            }

            if (!string.IsNullOrWhiteSpace(query.CameraModel))
            {
                // This is an exact match that ignores case, not a substring match like the path
                // filters.
                sql.AppendLine("  AND lower(COALESCE(m.camera_model, '')) = lower(@CameraModel)");
                parameters.Add("CameraModel", query.CameraModel.Trim());
            }

            if (!string.IsNullOrWhiteSpace(query.LensModel))
            {
                sql.AppendLine("  AND lower(COALESCE(m.lens_model, '')) = lower(@LensModel)");
                parameters.Add("LensModel", query.LensModel.Trim());
            }

            if (query.Iso.HasValue)
            {
                sql.AppendLine("  AND m.iso = @Iso");
                parameters.Add("Iso", query.Iso.Value);
            }

            if (!string.IsNullOrWhiteSpace(query.KeywordsContains))
            {
                // The sf alias exists here because hasKeywordsFilter forced needsFtsJoin.
                sql.AppendLine("  AND instr(lower(COALESCE(sf.keywords, '')), lower(@KeywordsContains)) > 0");
                parameters.Add("KeywordsContains", query.KeywordsContains.Trim());
            }

            if (!string.IsNullOrWhiteSpace(query.DescriptionContains))
            {
                sql.AppendLine("  AND instr(lower(COALESCE(sf.description, '')), lower(@DescriptionContains)) > 0");
                parameters.Add("DescriptionContains", query.DescriptionContains.Trim());
            }
        }

        // The keyset clause comes after every filter and before ORDER BY, so it narrows the
        // already filtered set.
        AppendKeysetPredicate(sql, parameters, query.Cursor, hasMatchQuery, isGrouped, groupSortSql);

        if (isGrouped)
        {
            // Grouped results ignore rank even when there is a match query; rank is still selected
            // but plays no part in ordering or in the cursor predicate.
            sql.AppendLine($"ORDER BY {groupSortSql} ASC, COALESCE(m.date_taken, '') DESC, m.filename COLLATE NOCASE ASC, m.file_id ASC");
        }
        else
        {
            sql.AppendLine(hasMatchQuery
                ? "ORDER BY f.rank ASC, COALESCE(m.date_taken, '') DESC, m.filename COLLATE NOCASE ASC, m.file_id ASC"
                : "ORDER BY COALESCE(m.date_taken, '') DESC, m.filename COLLATE NOCASE ASC, m.file_id ASC");
        }
        sql.AppendLine("LIMIT @FetchLimit;");
        // The extra row beyond limit shows whether anything follows the returned page.
        parameters.Add("FetchLimit", limit + 1);

        // Without a compiled expression there are no residual leaves, so an empty array is
        // returned.
        return new SearchQueryCommand(
            sql.ToString(),
            parameters,
            limit,
            hasMatchQuery,
            expressionSql?.ResidualLeaves ?? Array.Empty<SearchResidualLeaf>());
    }

    /// <summary>
    /// Expands the tuple comparison "after the cursor row" into an OR chain. Each branch follows
    /// the ORDER BY directions: ascending keys use &gt;, and the descending date uses &lt;. Rows
    /// tied on every key except the last are separated by the next key, so no row is skipped or
    /// repeated.
    /// </summary>
    private static void AppendKeysetPredicate(
        StringBuilder sql,
        DynamicParameters parameters,
        SearchResultCursor? cursor,
        bool hasMatchQuery,
        bool isGrouped,
        string groupSortSql)
    {
        if (cursor == null)
        {
            return;
        }

        // Filename and file id are the final tie-breakers and must be present. A missing group key
        // or date defaults to '', matching the COALESCE in the SQL.
        if (string.IsNullOrWhiteSpace(cursor.Filename))
        {
            throw new ArgumentException("Cursor filename is required.", nameof(cursor));
        }

        if (string.IsNullOrWhiteSpace(cursor.FileId))
        {
            throw new ArgumentException("Cursor file id is required.", nameof(cursor));
        }

        parameters.Add("CursorGroupSortKey", cursor.GroupSortKey ?? string.Empty);
        parameters.Add("CursorDateTaken", cursor.DateTaken ?? string.Empty);
        parameters.Add("CursorFilename", cursor.Filename);
        parameters.Add("CursorFileId", cursor.FileId);

        if (isGrouped)
        {
            sql.AppendLine($"  AND (\n        {groupSortSql} > @CursorGroupSortKey\n        OR ({groupSortSql} = @CursorGroupSortKey AND COALESCE(m.date_taken, '') < @CursorDateTaken)\n        OR ({groupSortSql} = @CursorGroupSortKey AND COALESCE(m.date_taken, '') = @CursorDateTaken AND m.filename COLLATE NOCASE > @CursorFilename)\n        OR ({groupSortSql} = @CursorGroupSortKey AND COALESCE(m.date_taken, '') = @CursorDateTaken AND m.filename COLLATE NOCASE = @CursorFilename AND m.file_id > @CursorFileId)\n  )");
            return;
        }

        if (hasMatchQuery)
        {
            // Ranked pagination cannot resume without the last row's score, so a cursor without
            // one is rejected.
            if (!cursor.Rank.HasValue)
            {
                throw new ArgumentException("Cursor rank is required for FTS pagination.", nameof(cursor));
            }

            parameters.Add("CursorRank", cursor.Rank.Value);
            sql.AppendLine("  AND (\n        f.rank > @CursorRank\n        OR (f.rank = @CursorRank AND COALESCE(m.date_taken, '') < @CursorDateTaken)\n        OR (f.rank = @CursorRank AND COALESCE(m.date_taken, '') = @CursorDateTaken AND m.filename COLLATE NOCASE > @CursorFilename)\n        OR (f.rank = @CursorRank AND COALESCE(m.date_taken, '') = @CursorDateTaken AND m.filename COLLATE NOCASE = @CursorFilename AND m.file_id > @CursorFileId)\n  )");
            return;
        }

        // Example: if the last row had date D, filename "b.jpg" and id 7, the next page takes rows
        // dated before D, or dated D with a filename after "b.jpg" ignoring case, or the same date
        // and filename with a file_id greater than 7.
        sql.AppendLine("  AND (\n        COALESCE(m.date_taken, '') < @CursorDateTaken\n        OR (COALESCE(m.date_taken, '') = @CursorDateTaken AND m.filename COLLATE NOCASE > @CursorFilename)\n        OR (COALESCE(m.date_taken, '') = @CursorDateTaken AND m.filename COLLATE NOCASE = @CursorFilename AND m.file_id > @CursorFileId)\n  )");
    }

    private static int NormalizeLimit(int requestedLimit)
    {
        // Examples: 0 or -5 gives 100, 40 stays 40, and 500 becomes 250.
        if (requestedLimit <= 0)
        {
            return DefaultLimit;
        }

        return Math.Min(requestedLimit, MaxLimit);
    }

    /// <summary>
    /// Merges the list and the single value, then trims, strips leading dots, lowercases and
    /// removes duplicates. ".JPG", "jpg" and " jpg" all collapse to one "jpg". An empty result adds
    /// no filter.
    /// </summary>
    private static IReadOnlyList<string> NormalizeFilterValues(
        IReadOnlyList<string>? values,
        string? singleValue)
    {
        IEnumerable<string> all = Enumerable.Empty<string>();

        if (values != null && values.Count > 0)
        {
            all = all.Concat(values);
        }

        if (!string.IsNullOrWhiteSpace(singleValue))
        {
            all = all.Append(singleValue);
        }

        return all
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().TrimStart('.').ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns the SQL expression for the group key. Date keeps the first ten characters of
    /// date_taken. ISO is zero-padded to ten digits so that text order follows numeric order: 100
    /// becomes "0000000100" and sorts after "0000000050", whereas "100" would sort before "50".
    /// None yields the constant '', so every row shares one group.
    /// </summary>
    private static string BuildGroupSortSql(CatalogLocalGroupingMode grouping)
    {
        return grouping switch
        {
            CatalogLocalGroupingMode.FileType => "COALESCE(m.file_type, '')",
            CatalogLocalGroupingMode.Date => "CASE WHEN COALESCE(m.date_taken, '') = '' THEN '' ELSE substr(m.date_taken, 1, 10) END",
            CatalogLocalGroupingMode.CameraModel => "COALESCE(m.camera_model, '')",
            CatalogLocalGroupingMode.LensModel => "COALESCE(m.lens_model, '')",
            CatalogLocalGroupingMode.ISO => "CASE WHEN m.iso IS NULL THEN '' ELSE printf('%010d', m.iso) END",
            _ => "''"
        };
    }
}

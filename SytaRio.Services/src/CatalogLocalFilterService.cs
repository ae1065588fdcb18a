/*
 * Reads a SQLite catalog database to list filter choices and to run filtered, sorted and
 * optionally grouped file queries. GetFilterOptionsAsync opens one connection and starts six
 * grouped-count queries on file_filter_index, one per filterable column, then combines their
 * results. QueryAsync builds a SELECT over files left-joined to file_filter_index, appends a
 * parameterized AND clause for each filter that is set, and appends an ORDER BY that puts the
 * grouping column first. It then walks the sorted rows once and cuts them into contiguous groups.
 * Groups are found by comparing each row's key with the previous row's, so the SQL group ordering
 * must keep rows with equal keys next to each other.
 */
using System.Globalization;
using System.Text;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services;

/// <summary>
/// Holds no state of its own, and each public call opens and disposes its own connection.
/// </summary>
public sealed class CatalogLocalFilterService : ICatalogLocalFilterService
{
    /// <summary>
    /// Starts all six option loads on the same connection before awaiting any of them, and reads
    /// each .Result only after Task.WhenAll has completed.
    /// </summary>
    public async Task<CatalogLocalFilterOptions> GetFilterOptionsAsync(string databasePath, CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct).ConfigureAwait(false);

        // Ordering by LOWER first and then by the raw value keeps case variants of a type next to
        // each other. Only the display text is upper-cased, so "jpg" shows as "JPG" while its key
        // stays "jpg".
        var fileTypesTask = LoadTextOptionsAsync(connection, "file_type", "LOWER(file_type), file_type", static value => value.ToUpperInvariant(), ct);
        // Dates are listed in descending order of their stored text.
        var datesTask = LoadTextOptionsAsync(connection, "date_taken", "date_taken DESC", static value => value, ct);
        var camerasTask = LoadTextOptionsAsync(connection, "camera_model", "camera_model COLLATE NOCASE", static value => value, ct);
        var lensesTask = LoadTextOptionsAsync(connection, "lens_model", "lens_model COLLATE NOCASE", static value => value, ct);
        // Readiness codes keep their stored value as the key and get readable display text from
        // FormatSubmissionReadinessDisplay.
        var readinessTask = LoadTextOptionsAsync(connection, "submission_readiness", "submission_readiness COLLATE NOCASE", FormatSubmissionReadinessDisplay, ct);
        var isoTask = LoadIsoOptionsAsync(connection, ct);

        await Task.WhenAll(fileTypesTask, datesTask, camerasTask, lensesTask, readinessTask, isoTask).ConfigureAwait(false);

        return new CatalogLocalFilterOptions
        {
            FileTypes = fileTypesTask.Result,
            DateTakenValues = datesTask.Result,
            CameraModels = camerasTask.Result,
            LensModels = lensesTask.Result,
            IsoValues = isoTask.Result,
            SubmissionReadinessValues = readinessTask.Result
        };
    }

    public async Task<CatalogLocalFilterResult> QueryAsync(string databasePath, CatalogLocalFilterQuery query, CancellationToken ct = default)
    {
        // Every clause below is joined to the files row through relative_path. Because the join is
        // a LEFT JOIN, a file with no index row still appears, with all index columns null.
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct).ConfigureAwait(false);
        var parameters = new DynamicParameters();
        // "WHERE 1 = 1" lets every filter be appended as "AND ..." without tracking whether it is
        // the first condition.
        var sql = new StringBuilder(
            """
            SELECT
                f.file_id AS FileId,
                f.relative_path AS RelativePath,
                f.size AS Size,
                f.modified AS Modified,
                f.thumbnail_guid AS ThumbnailGuid,
                f.thumbnail_hash AS ThumbnailHash,
                f.thumbnail_modified AS ThumbnailModified,
                f.custom_rank AS CustomOrder,
                f.app_metadata_json AS AppMetadataJson,
                f.ai_metadata AS AiMetadataJson,
                i.file_type AS FileType,
                i.date_taken AS DateTaken,
                i.camera_model AS CameraModel,
                i.lens_model AS LensModel,
                i.iso AS Iso,
                i.submission_readiness AS SubmissionReadiness
            FROM files f
            LEFT JOIN file_filter_index i ON i.relative_path = f.relative_path
            WHERE 1 = 1
            """);

        // The raw literal ends without a newline, so this line break keeps the first appended AND
        // off the WHERE line.
        sql.AppendLine();
        AppendFilterClauses(sql, parameters, query);
        sql.AppendLine();
        sql.Append("ORDER BY ");
        AppendOrderBy(sql, query);

        // The buffered query loads the whole result into memory, and ToList gives the count used
        // to size the file list and index-based access for the group scan.
        var rows = (await connection.QueryAsync<FilterRow>(new CommandDefinition(sql.ToString(), parameters, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false)).ToList();

        var files = new List<CatalogLocalFilterFileRow>(rows.Count);
        // When grouping is None, the list stays empty.
        var groups = query.Grouping == CatalogLocalGroupingMode.None
            ? new List<CatalogLocalFilterGroup>(0)
            : new List<CatalogLocalFilterGroup>();
        // A count of 0 means no group is open yet. The key, label and start index describe the
        // group currently being extended.
        var currentGroupKey = string.Empty;
        var currentGroupLabel = string.Empty;
        var currentGroupStart = 0;
        var currentGroupCount = 0;

        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var groupKey = BuildGroupKey(row, query.Grouping);
            var groupLabel = BuildGroupLabel(row, query.Grouping);

            // Guid.Parse and DateTime.Parse throw on malformed stored text. A blank
            // ThumbnailModified becomes null instead of being parsed.
            files.Add(new CatalogLocalFilterFileRow
            {
                FileId = Guid.Parse(row.FileId),
                RelativePath = row.RelativePath,
                Size = row.Size,
                Modified = DateTime.Parse(row.Modified, CultureInfo.InvariantCulture),
                ThumbnailGuid = row.ThumbnailGuid,
                ThumbnailHash = row.ThumbnailHash,
                ThumbnailModified = string.IsNullOrWhiteSpace(row.ThumbnailModified)
                    ? null
                    : DateTime.Parse(row.ThumbnailModified, CultureInfo.InvariantCulture),
                CustomOrder = row.CustomOrder,
                FileType = row.FileType,
                DateTaken = row.DateTaken,
                CameraModel = row.CameraModel,
                LensModel = row.LensModel,
                Iso = row.Iso,
                SubmissionReadiness = row.SubmissionReadiness,
                AppMetadataJson = row.AppMetadataJson,
                AiMetadataJson = row.AiMetadataJson,
                GroupKey = groupKey,
                GroupLabel = groupLabel
            });

            if (query.Grouping == CatalogLocalGroupingMode.None)
                continue;

            // The first row opens the first group at index 0.
            if (currentGroupCount == 0)
            {
                currentGroupKey = groupKey;
                currentGroupLabel = groupLabel;
                currentGroupStart = index;
                currentGroupCount = 1;
                continue;
            }

            // An ordinal comparison is enough because BuildGroupKey has already trimmed the keys
            // and, for file types, lower-cased them.
            if (string.Equals(currentGroupKey, groupKey, StringComparison.Ordinal))
            {
                currentGroupCount++;
                continue;
            }

            // When the key changes, the open group is closed and a new one starts at this row. For
            // keys a, a, b the result is a (start 0, count 2), and b (start 2, count 1) is added
            // after the loop.
            groups.Add(new CatalogLocalFilterGroup
            {
                Key = currentGroupKey,
                Label = currentGroupLabel,
                StartIndex = currentGroupStart,
                Count = currentGroupCount
            });

            currentGroupKey = groupKey;
            currentGroupLabel = groupLabel;
            currentGroupStart = index;
            currentGroupCount = 1;
        }

        // The loop only emits a group when the key changes, so the last open group is added here.
        if (query.Grouping != CatalogLocalGroupingMode.None && currentGroupCount > 0)
        {
            groups.Add(new CatalogLocalFilterGroup
            {
                Key = currentGroupKey,
                Label = currentGroupLabel,
                StartIndex = currentGroupStart,
                Count = currentGroupCount
            });
        }

        return new CatalogLocalFilterResult
        {
            Files = files,
            Groups = groups
        };
    }

    /// <summary>
    /// columnName and orderBySql are pasted into the SQL text, so callers pass only fixed column
    /// and ORDER BY text. Rows that are NULL or blank after CAST and TRIM are skipped. Each
    /// distinct stored value becomes one option carrying its row count.
    /// </summary>
    private static async Task<IReadOnlyList<CatalogLocalFilterOptionValue>> LoadTextOptionsAsync(
        SqliteConnection connection,
        string columnName,
        string orderBySql,
        Func<string, string> displayFactory,
        CancellationToken ct)
    {
        var rows = await connection.QueryAsync<OptionRow>(new CommandDefinition(
            $"""
            SELECT {columnName} AS Value, COUNT(*) AS Count
            FROM file_filter_index
            WHERE {columnName} IS NOT NULL AND TRIM(CAST({columnName} AS TEXT)) <> ''
            GROUP BY {columnName}
            ORDER BY {orderBySql}
            """,
            flags: CommandFlags.Buffered,
            cancellationToken: ct)).ConfigureAwait(false);

        return rows.Select(row => new CatalogLocalFilterOptionValue
        {
            Key = row.Value,
            DisplayText = displayFactory(row.Value),
            Count = row.Count
        }).ToList();
    }

    /// <summary>
    /// ISO values are sorted numerically, and both the key and the display text are the
    /// invariant-culture number, so 100 becomes "100".
    /// </summary>
    private static async Task<IReadOnlyList<CatalogLocalFilterOptionValue>> LoadIsoOptionsAsync(
        SqliteConnection connection,
        CancellationToken ct)
    {
        var rows = await connection.QueryAsync<IsoOptionRow>(new CommandDefinition(
            """
            SELECT iso AS Iso, COUNT(*) AS Count
            FROM file_filter_index
            WHERE iso IS NOT NULL
            GROUP BY iso
            ORDER BY iso
            """,
            flags: CommandFlags.Buffered,
            cancellationToken: ct)).ConfigureAwait(false);

        return rows.Select(row => new CatalogLocalFilterOptionValue
        {
            Key = row.Iso.ToString(CultureInfo.InvariantCulture),
            DisplayText = row.Iso.ToString(CultureInfo.InvariantCulture),
            Count = row.Count
        }).ToList();
    }

    /// <summary>
    /// Each filter that is set adds one AND clause with a named parameter, and text values are
    /// trimmed first. A null or whitespace text filter and a null Iso add nothing.
    /// </summary>
    private static void AppendFilterClauses(StringBuilder sql, DynamicParameters parameters, CatalogLocalFilterQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.FileType))
        {
            sql.AppendLine("AND i.file_type = @FileType COLLATE NOCASE");
            // The comparison ignores case, so a lower-cased value still matches stored file types
            // in any case.
            parameters.Add("FileType", query.FileType.Trim().ToLowerInvariant());
        }

        // Date, camera and lens are matched exactly, including case, against the stored text.
        if (!string.IsNullOrWhiteSpace(query.DateTaken))
        {
            sql.AppendLine("AND i.date_taken = @DateTaken");
            parameters.Add("DateTaken", query.DateTaken.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.CameraModel))
        {
            sql.AppendLine("AND i.camera_model = @CameraModel");
            parameters.Add("CameraModel", query.CameraModel.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.LensModel))
        {
            sql.AppendLine("AND i.lens_model = @LensModel");
            parameters.Add("LensModel", query.LensModel.Trim());
        }

        // HasValue is checked instead of the value, so an Iso of 0 still filters.
        if (query.Iso.HasValue)
        {
            sql.AppendLine("AND i.iso = @Iso");
            parameters.Add("Iso", query.Iso.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.SubmissionReadiness))
        {
            sql.AppendLine("AND i.submission_readiness = @SubmissionReadiness");
            // Readiness is lower-cased before an exact match.
            parameters.Add("SubmissionReadiness", query.SubmissionReadiness.Trim().ToLowerInvariant());
        }

        // A file passes only if every selected platform has a state row whose status is not
        // "not_uploaded". The subquery counts distinct matching platforms and requires that count
        // to equal the number of distinct ids. For ids {A, B} the count must be 2, so a file
        // uploaded only to A gets 1 and is excluded. Distinct keeps duplicate ids from raising the
        // required count.
        var uploadedStockIds = query.UploadedToStockIds.Distinct().Select(id => id.ToString()).ToArray();
        if (uploadedStockIds.Length > 0)
        {
            sql.AppendLine("""
                AND (
                    SELECT COUNT(DISTINCT s.stock_platform_id)
                    FROM image_stock_states s
                    WHERE s.file_id = f.file_id
                      AND s.stock_platform_id IN @UploadedToStockIds
                      AND s.status_code <> @NotUploadedStatusCode
                ) = @UploadedToStockCount
                """);
            // Dapper expands an array parameter used with IN into one parameter per element.
            parameters.Add("UploadedToStockIds", uploadedStockIds);
            parameters.Add("UploadedToStockCount", uploadedStockIds.Length);
            parameters.Add("NotUploadedStatusCode", "not_uploaded");
        }

        // A file passes only if none of the selected platforms has a status other than
        // "not_uploaded". A platform with no state row for the file counts as not uploaded.
        var notUploadedStockIds = query.NotUploadedToStockIds.Distinct().Select(id => id.ToString()).ToArray();
        if (notUploadedStockIds.Length > 0)
        {
            sql.AppendLine("""
                AND (
                    SELECT COUNT(DISTINCT s.stock_platform_id)
                    FROM image_stock_states s
                    WHERE s.file_id = f.file_id
                      AND s.stock_platform_id IN @NotUploadedToStockIds
                      AND s.status_code <> @NotUploadedStatusCode
                ) = 0
                """);
            parameters.Add("NotUploadedToStockIds", notUploadedStockIds);
            // Both stock filters share this status parameter, so it is added here only if the
            // uploaded filter did not add it already.
            if (!parameters.ParameterNames.Contains("NotUploadedStatusCode"))
                parameters.Add("NotUploadedStatusCode", "not_uploaded");
        }
    }

    /// <summary>
    /// The ORDER BY has the group expression (when grouping is set), then the chosen sort, and
    /// finally relative_path as a tie-breaker so rows with equal values come back in a stable
    /// order.
    /// </summary>
    private static void AppendOrderBy(StringBuilder sql, CatalogLocalFilterQuery query)
    {
        if (query.Grouping != CatalogLocalGroupingMode.None)
        {
            sql.Append(GetGroupOrderExpression(query.Grouping));
            sql.Append(", ");
        }

        sql.Append(GetSortOrderExpression(query.SortMode, query.SortDescending));
        sql.Append(", f.relative_path COLLATE NOCASE ASC");
    }

    /// <summary>
    /// Missing values are placed predictably. For file type, camera and lens, '' sorts before real
    /// values. A missing date becomes '9999-12-31' so it sorts last. The CASE puts a null ISO after
    /// all numbers.
    /// </summary>
    private static string GetGroupOrderExpression(CatalogLocalGroupingMode grouping)
    {
        return grouping switch
        {
            CatalogLocalGroupingMode.FileType => "COALESCE(i.file_type, '') COLLATE NOCASE ASC",
            CatalogLocalGroupingMode.DateTaken => "COALESCE(i.date_taken, '9999-12-31') ASC",
            CatalogLocalGroupingMode.CameraModel => "COALESCE(i.camera_model, '') COLLATE NOCASE ASC",
            CatalogLocalGroupingMode.LensModel => "COALESCE(i.lens_model, '') COLLATE NOCASE ASC",
            CatalogLocalGroupingMode.Iso => "CASE WHEN i.iso IS NULL THEN 1 ELSE 0 END ASC, i.iso ASC",
            _ => "f.relative_path COLLATE NOCASE ASC"
        };
    }

    /// <summary>
    /// sortMode is trimmed and lower-cased, and an unknown mode falls back to relative path. A
    /// missing date_taken becomes '0001-01-01', so it comes first ascending and last descending.
    /// </summary>
    private static string GetSortOrderExpression(string sortMode, bool descending)
    {
        var direction = descending ? "DESC" : "ASC";
        return sortMode.Trim().ToLowerInvariant() switch
        {
            "size" => $"f.size {direction}",
            "file_type" => $"COALESCE(i.file_type, '') COLLATE NOCASE {direction}",
            "date_taken" => $"COALESCE(i.date_taken, '0001-01-01') {direction}",
            "modified" => $"f.modified {direction}",
            "custom" => descending
                ? "CASE WHEN f.custom_rank IS NULL THEN 0 ELSE 1 END ASC, f.custom_rank DESC"
                : "CASE WHEN f.custom_rank IS NULL THEN 1 ELSE 0 END ASC, f.custom_rank ASC",
            _ => $"f.relative_path COLLATE NOCASE {direction}"
        };
    }

    /// <summary>
    /// Keys are normalized in the same way the SQL orders each group column. A null value becomes
    /// "", so all unknown rows form one group when they are adjacent.
    /// </summary>
    private static string BuildGroupKey(FilterRow row, CatalogLocalGroupingMode grouping)
    {
        return grouping switch
        {
            CatalogLocalGroupingMode.FileType => row.FileType?.Trim().ToLowerInvariant() ?? string.Empty,
            CatalogLocalGroupingMode.DateTaken => row.DateTaken?.Trim() ?? string.Empty,
            CatalogLocalGroupingMode.CameraModel => row.CameraModel?.Trim() ?? string.Empty,
            CatalogLocalGroupingMode.LensModel => row.LensModel?.Trim() ?? string.Empty,
            CatalogLocalGroupingMode.Iso => row.Iso?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// A blank value gets a fixed "Unknown ..." label. File types are upper-cased, and ISO labels
    /// read like "ISO 200".
    /// </summary>
    private static string BuildGroupLabel(FilterRow row, CatalogLocalGroupingMode grouping)
    {
        return grouping switch
        {
            CatalogLocalGroupingMode.FileType => string.IsNullOrWhiteSpace(row.FileType) ? "Unknown file type" : row.FileType!.ToUpperInvariant(),
            CatalogLocalGroupingMode.DateTaken => string.IsNullOrWhiteSpace(row.DateTaken) ? "Unknown date" : row.DateTaken!,
            CatalogLocalGroupingMode.CameraModel => string.IsNullOrWhiteSpace(row.CameraModel) ? "Unknown camera" : row.CameraModel!,
            CatalogLocalGroupingMode.LensModel => string.IsNullOrWhiteSpace(row.LensModel) ? "Unknown lens" : row.LensModel!,
            CatalogLocalGroupingMode.Iso => row.Iso.HasValue ? $"ISO {row.Iso.Value.ToString(CultureInfo.InvariantCulture)}" : "Unknown ISO",
            _ => string.Empty
        };
    }

    /// <summary>
    /// The three known codes are matched after trimming and lower-casing. Any other value is
    /// returned exactly as stored.
    /// </summary>
    private static string FormatSubmissionReadinessDisplay(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "commercial_ready" => "Commercial ready",
            "editorial_only" => "Editorial only",
            "not_ready" => "Not ready",
            _ => value
        };

    /// <summary>
    /// Dapper fills each property from the column alias of the same name in the QueryAsync SELECT.
    /// Modified and ThumbnailModified arrive as text and are parsed when each result row is built.
    /// </summary>
    private sealed class FilterRow
    {
        public required string FileId { get; init; }
        public required string RelativePath { get; init; }
        public required long Size { get; init; }
        public required string Modified { get; init; }
        public string? ThumbnailGuid { get; init; }
        public string? ThumbnailHash { get; init; }
        public string? ThumbnailModified { get; init; }
        public string? CustomOrder { get; init; }
        public string? AppMetadataJson { get; init; }
        public string? AiMetadataJson { get; init; }
        public string? FileType { get; init; }
        public string? DateTaken { get; init; }
        public string? CameraModel { get; init; }
        public string? LensModel { get; init; }
        public int? Iso { get; init; }
        public string? SubmissionReadiness { get; init; }
    }

    /// <summary>
    /// Value and Count map to the aliases in the LoadTextOptionsAsync query, with one instance per
    /// distinct column value.
    /// </summary>
    private sealed class OptionRow
    {
        public required string Value { get; init; }
        public required int Count { get; init; }
    }

    /// <summary>
    /// Iso is non-nullable because the LoadIsoOptionsAsync query excludes NULL values.
    /// </summary>
    private sealed class IsoOptionRow
    {
        public required int Iso { get; init; }
        public required int Count { get; init; }
    }
}

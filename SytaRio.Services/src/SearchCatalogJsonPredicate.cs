using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// SQL for a field condition on the metadata JSON of a catalog's <c>files</c> row (alias <c>f</c>):
/// exif_json and iptc_json are arrays of <c>{ "TagKey": ..., "Value": ... }</c> objects. A row
/// matches when one entry of a source tag satisfies the comparison. Numbers and dates are read
/// through the same rules as the search index (<see cref="SearchStoredNumber"/>,
/// <see cref="SearchStoredDate"/>), registered on the catalog connection as SQL functions.
/// </summary>
internal static class SearchCatalogJsonPredicate
{
    internal const string NumberFunction = "sytario_search_number";
    internal const string DateFunction = "sytario_search_date";

    /// <summary>
    /// The SQL form of <see cref="SearchExpressionPrinter.FlattenForOneLine"/>: vertical
    /// whitespace becomes a space and spaces are trimmed at both ends.
    /// </summary>
    internal static string Flattened(string column)
    {
        string expression = column;
        foreach (char character in SearchExpressionPrinter.BoxSafeCharacters)
        {
            expression = $"replace({expression}, char({(int)character}), ' ')";
        }

        return $"trim({expression}, ' ')";
    }

    internal static void RegisterFunctions(SqliteConnection connection)
    {
        connection.CreateFunction<object?, double?>(NumberFunction,
            value => SearchStoredNumber.TryRead(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out double number)
                ? number
                : null,
            isDeterministic: true);
        connection.CreateFunction<object?, string?>(DateFunction,
            value => SearchStoredDate.TryRead(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out DateTime moment, out _)
                ? moment.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                : null,
            isDeterministic: true);
    }

    internal static string Build(SearchFieldPredicate predicate, DynamicParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        ArgumentNullException.ThrowIfNull(parameters);
        int next = 0;
        string Add(object? value)
        {
            string name = $"j{next++}";
            parameters.Add(name, value);
            return '@' + name;
        }

        string value = "CAST(json_extract(j.value, '$.Value') AS TEXT)";
        string comparison = BuildComparison(predicate, value, Add);
        var entries = new List<string>();
        foreach (var group in predicate.Code.Sources.GroupBy(source => source.Section))
        {
            var keys = group.Select(source => source.TagKey.ToLowerInvariant()).Distinct().ToArray();
            string keyParameter = Add(keys);
            string tagKey = "lower(CAST(json_extract(j.value, '$.TagKey') AS TEXT))";
            string keyMatch = $"(ltrim(substr({tagKey}, instr({tagKey}, ':') + 1), ':') IN {keyParameter} OR {tagKey} IN {keyParameter})";
            foreach (string column in Columns(group.Key))
            {
                entries.Add(
                    $"EXISTS (SELECT 1 FROM json_each(CASE WHEN json_valid(f.{column}) AND json_type(f.{column}) = 'array' THEN f.{column} ELSE '[]' END) j"
                    + $" WHERE j.type = 'object' AND {keyMatch} AND {comparison})");
            }
        }

        return entries.Count == 0 ? "0" : "(" + string.Join(" OR ", entries) + ")";
    }

    private static IEnumerable<string> Columns(MetadataFieldSection section) => section switch
    {
        MetadataFieldSection.Iptc => ["iptc_json"],
        MetadataFieldSection.Exif or MetadataFieldSection.File => ["exif_json"],
        _ => ["exif_json", "iptc_json"],
    };

    private static string BuildComparison(SearchFieldPredicate predicate, string value, Func<object?, string> add)
    {
        if (predicate.Comparison == SearchComparison.Exists || predicate.Operand is null)
        {
            return $"COALESCE({value}, '') <> ''";
        }

        SearchOperand operand = predicate.Operand;
        if (operand.IsDate && predicate.Code.ValueKind != SearchFieldValueKind.Text)
        {
            return BuildDate(predicate, $"{DateFunction}({value})", add);
        }

        if (operand.Number is double number && predicate.Code.ValueKind != SearchFieldValueKind.Text)
        {
            string column = $"{NumberFunction}({value})";
            string test = predicate.Comparison switch
            {
                SearchComparison.Range => $"{column} BETWEEN {add(number)} AND {add(predicate.UpperOperand?.Number)}",
                SearchComparison.LessThan => $"{column} < {add(number)}",
                SearchComparison.LessThanOrEqual => $"{column} <= {add(number)}",
                SearchComparison.GreaterThan => $"{column} > {add(number)}",
                SearchComparison.GreaterThanOrEqual => $"{column} >= {add(number)}",
                _ => $"{column} = {add(number)}",
            };
            return $"({column} IS NOT NULL AND {test})";
        }

        string flattened = $"lower(COALESCE({Flattened(value)}, ''))";
        string text = add(SearchExpressionPrinter.FlattenForOneLine(operand.Raw));
        return predicate.Comparison == SearchComparison.Equals
            ? $"{flattened} = lower({text})"
            : $"instr({flattened}, lower({text})) > 0";
    }

    private static string BuildDate(SearchFieldPredicate predicate, string column, Func<object?, string> add)
    {
        SearchOperand operand = predicate.Operand!;
        string start = SearchExpressionSqlCompiler.FormatDate(operand.PeriodStart!.Value);
        string? end = SearchExpressionSqlCompiler.ExclusiveEnd(operand.PeriodEnd!.Value);
        string? rangeEnd = predicate.Comparison == SearchComparison.Range && predicate.UpperOperand?.PeriodEnd is { } upper
            ? SearchExpressionSqlCompiler.ExclusiveEnd(upper)
            : null;
        string test = predicate.Comparison switch
        {
            SearchComparison.Range => rangeEnd is null
                ? $"{column} >= {add(start)}"
                : $"{column} >= {add(start)} AND {column} < {add(rangeEnd)}",
            SearchComparison.GreaterThan => end is null ? "0" : $"{column} >= {add(end)}",
            SearchComparison.GreaterThanOrEqual => $"{column} >= {add(start)}",
            SearchComparison.LessThan => $"{column} < {add(start)}",
            SearchComparison.LessThanOrEqual => end is null ? "1" : $"{column} < {add(end)}",
            _ => end is null
                ? $"{column} >= {add(start)}"
                : $"{column} >= {add(start)} AND {column} < {add(end)}",
        };
        return $"({column} IS NOT NULL AND {test})";
    }
}

/*
 * Builds the SQL condition text for a search tree and adds its values to a caller-supplied Dapper
 * parameter bag. Compile decides on a ranking plan before anything else, because VisitText reads
 * that flag. A single Visit pass then produces the clause, records whether the sf alias is
 * referenced and collects residual leaves, each with its own parameters. The clause reads
 * temp.search_residual and temp.search_unreadable, so both tables, and the sf alias when flagged,
 * must be available when it runs.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Compiles a parsed search expression into a SQL WHERE clause over the file
/// rows. Every value is a Dapper parameter. Catalog-backed fields become
/// residual leaves that are evaluated separately and read back by leaf index.
/// A conjunctive root holding text leaves is ranked through the full-text
/// table instead of adding boolean text predicates.
/// </summary>
    internal sealed class SearchExpressionSqlCompiler
    {
        /// <summary>
        /// These columns are compared on their stored value as is; any other column is wrapped in
        /// SearchCatalogJsonPredicate.Flattened. Membership is tested on how the column name ends,
        /// so "m.date_taken" matches.
        /// </summary>
        private static readonly string[] IndexedColumns =
        [
            "catalog_id",
            "release_status",
            "date_taken",
        ];

        /// <summary>
        /// This is the caller's bag, shared by the whole clause. Residual leaves carry separate
        /// bags.
        /// </summary>
        private readonly DynamicParameters _parameters;
        private readonly bool _rankPlan;
        /// <summary>
        /// Each leaf's index equals its position in this list, and the generated SQL uses that
        /// index to find the leaf's rows.
        /// </summary>
        private readonly List<SearchResidualLeaf> _residualLeaves = [];
        /// <summary>
        /// Counts parameter names, starting at e0 for each Compile call.
        /// </summary>
        private int _nextParameter;
        /// <summary>
        /// Set when an indexed text field refers to the sf alias, and returned in the result so the
        /// query can supply that alias.
        /// </summary>
        private bool _needsFtsJoin;

        private SearchExpressionSqlCompiler(DynamicParameters parameters, bool rankPlan)
        {
            _parameters = parameters;
            _rankPlan = rankPlan;
        }

        /// <summary>
        /// Ranking is planned before visiting because, under a ranking plan, VisitText turns root
        /// text leaves into 1 = 1. Example: And(foo, And(field, bar*)) gives the rank terms "foo
        /// bar*", and a clause in which both texts read 1 = 1 and only the field restricts rows.
        /// </summary>
        internal static SearchExpressionSql Compile(
            SearchExpression expression,
            DynamicParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(expression);
            ArgumentNullException.ThrowIfNull(parameters);
            var rootTexts = new List<SearchExpression.Text>();
            bool rankPlan = TryPlanRanking(expression, rootTexts);
            var compiler = new SearchExpressionSqlCompiler(parameters, rankPlan);
            string whereClause = compiler.Visit(expression);
            // Terms are joined by single spaces in the left-to-right order in which
            // FlattenConjunction collected them.
            string? rankTerms = rankPlan
                ? string.Join(' ', rootTexts.Select(RenderFtsTerm))
                : null;
            return new SearchExpressionSql(
                whereClause,
                compiler._needsFtsJoin,
                rankPlan,
                rankTerms,
                compiler._residualLeaves);
        }

        /// <summary>
        /// True when the root conjunction holds at least one text leaf and no
        /// text anywhere else. Or/not text never takes this branch: its
        /// subtree is not all required to match.
        /// </summary>
        private static bool TryPlanRanking(
            SearchExpression expression,
            List<SearchExpression.Text> rootTexts)
        {
            // Or(a, b) at the root lands whole in rest, so no text is collected and ranking is
            // off. And(a, Not(b)) collects a, but rest still holds text, so ranking is off there
            // too.
            var rest = new List<SearchExpression>();
            FlattenConjunction(expression, rootTexts, rest);
            if (rootTexts.Count == 0)
            {
                return false;
            }

            return !rest.Any(ContainsText);
        }

        private static void FlattenConjunction(
            SearchExpression expression,
            List<SearchExpression.Text> texts,
            List<SearchExpression> rest)
        {
            // Only And nodes are descended into. An Or, a Not or a field goes to rest whole.
            switch (expression)
            {
                case SearchExpression.And and:
                    FlattenConjunction(and.Left, texts, rest);
                    FlattenConjunction(and.Right, texts, rest);
                    break;
                case SearchExpression.Text text:
                    texts.Add(text);
                    break;
                default:
                    rest.Add(expression);
                    break;
            }
        }

        /// <summary>
        /// Field leaves and unknown nodes count as free of text.
        /// </summary>
        private static bool ContainsText(SearchExpression expression)
        {
            return expression switch
            {
                SearchExpression.Text => true,
                SearchExpression.And and => ContainsText(and.Left) || ContainsText(and.Right),
                SearchExpression.Or or => ContainsText(or.Left) || ContainsText(or.Right),
                SearchExpression.Not not => ContainsText(not.Operand),
                _ => false,
            };
        }

        private string Visit(SearchExpression expression)
        {
            // Every binary node is parenthesized so that SQL's own precedence cannot regroup it.
            // Unknown nodes become 1 = 1, which matches every row.
            return expression switch
            {
                SearchExpression.And and =>
                    $"({Visit(and.Left)} AND {Visit(and.Right)})",
                SearchExpression.Or or =>
                    $"({Visit(or.Left)} OR {Visit(or.Right)})",
                SearchExpression.Not not =>
                    "(NOT " + Visit(not.Operand) + ')',
                SearchExpression.Text text => VisitText(text),
                SearchExpression.Field field => VisitField(field.Predicate),
                _ => "1 = 1",
            };
        }

        /// <summary>
        /// Under a ranking plan the text leaves are matched through the rank
        /// terms, so they add no predicate here. Otherwise the term is matched
        /// against the full-text table by rowid.
        /// </summary>
        private string VisitText(SearchExpression.Text text)
        {
            if (_rankPlan)
            {
                return "1 = 1";
            }

            // The term is passed as a parameter, so its quotes and prefix star reach MATCH as
            // written rather than being spliced into the SQL.
            string parameter = AddParameter(RenderFtsTerm(text));
            return "m.rowid IN (SELECT rowid FROM search_fts"
                   + " WHERE search_fts MATCH " + parameter + ')';
        }

        /// <summary>
        /// Structured fields are compared in their indexed columns, description
        /// fields in the full-text columns, and all other fields through
        /// residual catalog leaves.
        /// </summary>
        private string VisitField(SearchFieldPredicate predicate)
        {
            // Every tier other than the two indexed ones goes to residual evaluation.
            return predicate.Code.Tier switch
            {
                MetadataFieldTier.IndexedScalar => VisitIndexedScalar(predicate),
                MetadataFieldTier.IndexedText => VisitIndexedText(predicate),
                _ => VisitCatalogJson(predicate),
            };
        }

        /// <summary>
        /// Records a residual leaf and selects the files that the residual
        /// table holds for it. Rows whose catalog could not be read yield SQL
        /// NULL, so they count as neither matching nor not matching.
        /// </summary>
        private string VisitCatalogJson(SearchFieldPredicate predicate)
        {
            // The index is read before adding, so leaves are numbered 0, 1, 2 in visiting order.
            int leafIndex = _residualLeaves.Count;
            // A fresh bag per leaf keeps the leaf's values out of the main clause's parameters;
            // they travel with the leaf.
            var leafParameters = new DynamicParameters();
            string jsonWhere = SearchCatalogJsonPredicate.Build(
                predicate,
                leafParameters);
            _residualLeaves.Add(new SearchResidualLeaf(
                leafIndex,
                jsonWhere,
                leafParameters,
                predicate.Code.Code));

            string selection =
                "m.file_id IN (SELECT file_id FROM "
                + "temp.search_residual"
                + " WHERE leaf = " + leafIndex + ')';
            // NOT keeps NULL as NULL, so a row with an unreadable catalog fails both this test and
            // its negation in a WHERE clause, unless another branch of an OR or AND decides the
            // row.
            return "CASE\n"
                   + "    WHEN m.catalog_id IN (SELECT catalog_id FROM "
                   + "temp.search_unreadable" + ") THEN NULL\n"
                   + "    ELSE " + selection + "\n"
                   + "END";
        }

        private string VisitIndexedScalar(SearchFieldPredicate predicate)
        {
            // Date and number kinds get typed comparisons; every other kind is compared as text.
            string column = "m." + predicate.Code.IndexColumn;
            if (predicate.Code.ValueKind == SearchFieldValueKind.DateTime)
            {
                return VisitDate(predicate, column);
            }

            return predicate.Code.ValueKind == SearchFieldValueKind.Number
                ? VisitNumber(predicate, column)
                : VisitTextColumn(predicate, column);
        }

        private string VisitIndexedText(SearchFieldPredicate predicate)
        {
            // Marks the sf alias as used, because the column comes from the full-text table rather
            // than from the file row.
            _needsFtsJoin = true;
            return VisitTextColumn(predicate, "sf." + predicate.Code.FtsColumn);
        }

        /// <summary>
        /// Columns outside the indexed set are compared in their flattened
        /// form.
        /// </summary>
        private string VisitTextColumn(
            SearchFieldPredicate predicate,
            string column)
        {
            // Exists means the value is non-empty, and NULL counts as empty.
            string presence = "COALESCE(" + column + ", '') <> ''";
            // The presence test reads the raw column, while value tests use valueColumn.
            string valueColumn = IndexedColumns.Any(
                    indexed => column.EndsWith(indexed, StringComparison.Ordinal))
                ? column
                : SearchCatalogJsonPredicate.Flattened(column);
            if (predicate.Comparison == SearchComparison.Exists)
            {
                return presence;
            }

            string operand = predicate.Operand.Raw;
            if (predicate.Comparison == SearchComparison.Equals)
            {
                // A field with an alias table matches any of the expanded spellings. No alias
                // yields 0, which is always false; one alias gives an equality; several give an IN
                // list, which Dapper expands from the list parameter.
                if (predicate.Code.ValueAliases is not null)
                {
                    IReadOnlyList<string> aliases = ExpandAliases(
                        predicate.Code, operand);
                    return aliases.Count switch
                    {
                        0 => "0",
                        1 => "lower(COALESCE(" + valueColumn + ", '')) = "
                             + AddParameter(aliases[0]),
                        _ => "lower(COALESCE(" + valueColumn + ", ''))"
                             + " IN " + AddParameter(aliases),
                    };
                }

                // Plain equality compares both sides lowercased, after the operand is flattened to
                // one line the way inserted values are.
                string parameter = AddParameter(
                    SearchExpressionPrinter.FlattenForOneLine(operand));
                return $"lower(COALESCE({valueColumn}, ''))"
                       + $" = lower({parameter})";
            }

            // Every other comparison, ranges and inequalities included, becomes a case-insensitive
            // substring test. instr returns a 1-based position, and 0 means not found.
            string substring = AddParameter(
                SearchExpressionPrinter.FlattenForOneLine(operand));
            return $"instr(lower(COALESCE({valueColumn}, ''))"
                   + $", lower({substring})) > 0";
        }

        private string VisitNumber(SearchFieldPredicate predicate, string column)
        {
            if (predicate.Comparison == SearchComparison.Exists)
            {
                // Exists tests only that a number is present.
                return column + " IS NOT NULL";
            }

            double? value = predicate.Operand.Number;
            string comparison = predicate.Comparison switch
            {
                SearchComparison.Range
                    => $"{column} BETWEEN {AddParameter(value)}"
                       + $" AND {AddParameter(predicate.UpperOperand!.Number)}",
                SearchComparison.LessThan => column + " < " + AddParameter(value),
                SearchComparison.LessThanOrEqual => column + " <= " + AddParameter(value),
                SearchComparison.GreaterThan => column + " > " + AddParameter(value),
                SearchComparison.GreaterThanOrEqual => column + " >= " + AddParameter(value),
                _ => column + " = " + AddParameter(value),
            };
            // The non-null test and the comparison form one group. Under NOT, that group is true
            // for rows with no value, because the non-null test fails.
            return $"({column} IS NOT NULL AND {comparison})";
        }

        private string VisitDate(SearchFieldPredicate predicate, string column)
        {
            if (predicate.Comparison == SearchComparison.Exists)
            {
                // Exists for dates uses the same non-empty text test as text columns.
                return "COALESCE(" + column + ", '') <> ''";
            }

            string present = column + " IS NOT NULL";
            SearchOperand operand = predicate.Operand;
            // Each operand names a period with inclusive bounds, and the bounds are compared
            // against the column as fixed-layout text.
            string rangeStart = FormatDate(operand.PeriodStart!.Value);
            // rangeEnd is the first instant after the operand's period, or null when that period
            // reaches the largest representable time.
            string? rangeEnd = ExclusiveEnd(operand.PeriodEnd!.Value);
            // A range runs from the start of the lower operand's period to the end of the upper
            // operand's period.
            string? exclusiveEnd = predicate.Comparison == SearchComparison.Range
                ? ExclusiveEnd(predicate.UpperOperand!.PeriodEnd!.Value)
                : null;
            // Equals keeps rows inside the period. GreaterThan begins after the whole period, and
            // LessThan stops before it starts. The inclusive forms reach the far edge. Example: a
            // day-long period has its start at that midnight and its exclusive end at the next
            // midnight, so equality means start <= column < next midnight. With no end,
            // GreaterThan yields 0 (never) and LessThanOrEqual yields 1 (always).
            string comparison = predicate.Comparison switch
            {
                SearchComparison.Range => exclusiveEnd is null
                    ? column + " >= " + AddParameter(rangeStart)
                    : $"{column} >= {AddParameter(rangeStart)}"
                      + $" AND {column} < {AddParameter(exclusiveEnd)}",
                SearchComparison.GreaterThan => rangeEnd is null
                    ? "0"
                    : column + " >= " + AddParameter(rangeEnd),
                SearchComparison.GreaterThanOrEqual => column
                    + " >= " + AddParameter(rangeStart),
                SearchComparison.LessThan => column + " < " + AddParameter(rangeStart),
                SearchComparison.LessThanOrEqual => rangeEnd is null
                    ? "1"
                    : column + " < " + AddParameter(rangeEnd),
                _ => rangeEnd is null
                    ? column + " >= " + AddParameter(rangeStart)
                    : $"{column} >= {AddParameter(rangeStart)}"
                      + $" AND {column} < {AddParameter(rangeEnd)}",
            };
            // The grouping is the same as in VisitNumber, so under NOT a row with no date
            // satisfies the negation.
            return $"({present} AND {comparison})";
        }

        /// <summary>
        /// The fixed-width, year-first text makes string order follow time order for values in this
        /// layout. The offset and any part of a second are dropped.
        /// </summary>
        internal static string FormatDate(DateTimeOffset value) =>
            value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        internal static string? ExclusiveEnd(DateTimeOffset inclusiveEnd)
        {
            // Adding one tick turns an inclusive end into an exclusive bound: an end of
            // 23:59:59.9999999 formats as the next day's 00:00:00. At the maximum, or one tick
            // below it, null is returned to mean no upper bound; adding a tick to the maximum
            // would throw.
            return inclusiveEnd >= DateTimeOffset.MaxValue.AddTicks(-1)
                ? null
                : FormatDate(inclusiveEnd.AddTicks(1));
        }

        private static IReadOnlyList<string> ExpandAliases(
            MetadataFieldCode code,
            string rawValue)
        {
            // Trims whitespace, drops leading dots and lowercases, so "  .Abc" looks up "abc".
            // When the table has no entry, the normalized value alone is returned.
            string normalized = rawValue.Trim().TrimStart('.').ToLowerInvariant();
            return code.ValueAliases is not null
                   && code.ValueAliases.TryGetValue(
                       normalized,
                       out string[]? aliases)
                ? aliases
                : [normalized];
        }

        private static string RenderFtsTerm(SearchExpression.Text text)
        {
            // Unlike the printer's text rendering, there is no implicit file type check here: a
            // term is quoted only when it cannot stand bare. A prefix star follows the closing
            // quote.
            string term = SearchTermText.CanStandUnquoted(text.Term)
                ? text.Term
                : Quote(text.Term);
            return text.IsPrefixSearch ? term + '*' : term;
        }

        private static string Quote(string value)
        {
            // Doubling embedded quotes keeps the term a single quoted phrase.
            return '"' + value.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
        }

        private string AddParameter(object? value)
        {
            // Names run e0, e1 and so on per compiler, and the returned @-form is what the SQL
            // text embeds.
            string name = $"e{_nextParameter++}";
            _parameters.Add(name, value);
            return '@' + name;
        }
    }

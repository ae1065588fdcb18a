/*
 * Turns a free-text search box string into a SearchQuery plus a full-text match string. Parse
 * trims the input and hands it whole to SearchExpressionParser for a structured expression and
 * errors. Separately, it splits the input with TokenRegex into key:"value" pairs, "phrases" and
 * whitespace-delimited words. Each token is offered first to a keyed field handler, then to a
 * bare-word file-type shortcut, and otherwise becomes a full-text term. Handlers write into a
 * per-call ParseContext that starts as a copy of an optional seed query, and Parse folds its
 * collected sets and terms back into the query at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed partial class SearchQueryParser : ISearchQueryParser
{
    /// <summary>
    /// Maps a release keyword typed by the user to the stored status values it stands for; keys
    /// match case-insensitively, and any word not listed here is passed through as its own status.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ReleaseAliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["missing"] = ["required_missing"],
        ["ready"] = ["attached", "no_release_needed"],
        ["editorial"] = ["editorial_only"],
    };

    /// <summary>
    /// File-type shortcuts expanded into extension lists: raw yields 22 camera raw extensions, and
    /// jpg and jpeg both yield both spellings so either finds the other.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> FileTypeAliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["raw"] = ["nef", "cr2", "cr3", "arw", "dng", "orf", "rw2", "raf", "pef", "sr2", "srw", "kdc", "x3f", "erf", "mos", "mrw", "3fr", "iiq", "mef", "rwl", "srf", "gpr"],
        ["jpeg"] = ["jpg", "jpeg"],
        ["jpg"] = ["jpg", "jpeg"],
    };

    /// <summary>
    /// Keyed handlers looked up by the text before the colon, case-insensitively; several keys
    /// share one handler, e.g. name and filename both set FilenameContains.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Action<ParseContext, SearchToken>> _fieldHandlers;
    /// <summary>
    /// Handlers for bare, unquoted words that filter without a key; consulted only after the keyed
    /// lookup has declined the token.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Action<ParseContext>> _implicitHandlers;
    /// <summary>
    /// Parses the same input into a structured expression; its result is returned alongside but
    /// does not influence the token-driven filters.
    /// </summary>
    private readonly SearchExpressionParser _expressionParser = new();

    public SearchQueryParser()
    {
        _fieldHandlers = new Dictionary<string, Action<ParseContext, SearchToken>>(StringComparer.OrdinalIgnoreCase)
        {
            ["date"] = static (context, token) => ApplyDateFilter(context, token),
            ["release"] = static (context, token) => ApplyReleaseFilter(context, token),
            ["type"] = static (context, token) => ApplyFileTypeFilter(context, token),
            ["camera"] = static (context, token) => ApplyExactStringFilter(context, token, static (query, value) => query.CameraModel = value),
            ["lens"] = static (context, token) => ApplyExactStringFilter(context, token, static (query, value) => query.LensModel = value),
            ["iso"] = static (context, token) => ApplyIsoFilter(context, token),
            ["path"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.PathContains = value),
            ["relative"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.RelativePathContains = value),
            ["relpath"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.RelativePathContains = value),
            ["filename"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.FilenameContains = value),
            ["name"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.FilenameContains = value),
            ["keywords"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.KeywordsContains = value),
            ["keyword"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.KeywordsContains = value),
            ["description"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.DescriptionContains = value),
            ["desc"] = static (context, token) => ApplyContainsFilter(context, token, static (query, value) => query.DescriptionContains = value),
            ["catalog"] = static (context, token) => ApplyCatalogFilter(context, token),
            ["catalog_id"] = static (context, token) => ApplyCatalogFilter(context, token),
        };

        _implicitHandlers = new Dictionary<string, Action<ParseContext>>(StringComparer.OrdinalIgnoreCase)
        {
            ["raw"] = static context => AddFileTypeFilter(context, "raw", implicitToken: true),
            ["jpeg"] = static context => AddFileTypeFilter(context, "jpeg", implicitToken: true),
            ["jpg"] = static context => AddFileTypeFilter(context, "jpg", implicitToken: true),
        };
    }

    /// <summary>
    /// Later tokens for a scalar field overwrite earlier ones, so two date tokens leave the last
    /// range, while AppliedFilters keeps a label for each; release and type tokens instead
    /// accumulate into sets.
    /// </summary>
    public SearchInputParseResult Parse(string input, SearchQuery? seedQuery = null)
    {
        // Null input is treated as empty, so the regex finds no tokens and the result has a null
        // FtsQuery.
        var normalizedInput = input?.Trim() ?? string.Empty;
        var context = new ParseContext(seedQuery);

        var expressionResult = _expressionParser.Parse(normalizedInput);

        foreach (var token in TokenRegex().Matches(normalizedInput).Select(ToToken))
        {
            // A handled field token is consumed entirely; a handler that rejects its value puts
            // the raw token into TextTerms itself.
            if (TryApplyFieldHandler(context, token))
            {
                continue;
            }

            // Quoted phrases skip this check, so a quoted raw searches the text rather than
            // filtering by type.
            if (!token.IsQuoted && _implicitHandlers.TryGetValue(token.Value, out var implicitHandler))
            {
                implicitHandler(context);
                continue;
            }

            context.TextTerms.Add(RenderFtsTerm(token));
        }

        // Terms are joined with single spaces; with none, MatchQuery becomes null rather than an
        // empty string.
        var ftsQuery = context.TextTerms.Count == 0
            ? null
            : string.Join(' ', context.TextTerms);
        context.Query.MatchQuery = ftsQuery;
        // The context sets were pre-filled from the seed, so an empty set here means neither seed
        // nor input gave a usable value, and the seed's own list, possibly null, is kept.
        context.Query.ReleaseStatuses = context.ReleaseStatuses.Count == 0
            ? seedQuery?.ReleaseStatuses
            : context.ReleaseStatuses.ToArray();
        context.Query.FileTypes = context.FileTypes.Count == 0
            ? seedQuery?.FileTypes
            : context.FileTypes.ToArray();

        return new SearchInputParseResult
        {
            RawInput = normalizedInput,
            FtsQuery = ftsQuery,
            Query = context.Query,
            AppliedFilters = context.AppliedFilters.ToArray(),
            Expression = expressionResult.Expression,
            ParseErrors = expressionResult.Errors,
        };
    }

    /// <summary>
    /// Returns true when a handler consumed the token, which tells Parse to skip the implicit and
    /// text steps.
    /// </summary>
    private bool TryApplyFieldHandler(ParseContext context, SearchToken token)
    {
        // Only tokens from the key:"value" form arrive with Key set; an unknown key returns false
        // and the token later renders as its raw text.
        if (!string.IsNullOrWhiteSpace(token.Key))
        {
            if (_fieldHandlers.TryGetValue(token.Key, out var handler))
            {
                handler(context, token);
                return true;
            }

            return false;
        }

        // A phrase is never split on a colon, so a quoted a:b stays a text phrase.
        if (token.IsQuoted)
        {
            return false;
        }

        // The split is at the first colon, so path:C:\photos gives key path and value C:\photos;
        // the colon must be neither first nor last, so :x and iso: stay plain words.
        var separatorIndex = token.Value.IndexOf(':');
        if (separatorIndex <= 0 || separatorIndex == token.Value.Length - 1)
        {
            return false;
        }

        var key = token.Value[..separatorIndex];
        var value = token.Value[(separatorIndex + 1)..];
        if (!_fieldHandlers.TryGetValue(key, out var inlineHandler))
        {
            return false;
        }

        // The rewritten token keeps the whole word as RawText, so a handler that falls back to
        // text adds e.g. iso:abc unchanged.
        inlineHandler(context, token with { Key = key, Value = value });
        return true;
    }

    /// <summary>
    /// An unparseable value such as date:yesterday is kept as the raw token among the full-text
    /// terms instead of being dropped.
    /// </summary>
    private static void ApplyDateFilter(ParseContext context, SearchToken token)
    {
        if (!TryParseDateFilterRange(token.Value, out var startUtc, out var endUtc, out var normalizedLabel))
        {
            context.TextTerms.Add(token.RawText);
            return;
        }

        context.Query.DateFromUtc = startUtc;
        context.Query.DateToUtc = endUtc;
        context.AppliedFilters.Add($"date:{normalizedLabel}");
    }

    /// <summary>
    /// A whitespace-only value, reachable through release:" ", is ignored without adding a text
    /// term; the label records the word typed, e.g. release:ready, not its expansion.
    /// </summary>
    private static void ApplyReleaseFilter(ParseContext context, SearchToken token)
    {
        var releaseToken = token.Value.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(releaseToken))
        {
            return;
        }

        if (ReleaseAliases.TryGetValue(releaseToken, out var aliases))
        {
            // Statuses go into a case-insensitive set, so repeating release:ready, or combining it
            // with a seeded attached, adds no duplicates.
            foreach (var alias in aliases)
            {
                context.ReleaseStatuses.Add(alias);
            }
        }
        else
        {
            context.ReleaseStatuses.Add(releaseToken);
        }

        context.AppliedFilters.Add($"release:{releaseToken}");
    }

    private static void ApplyFileTypeFilter(ParseContext context, SearchToken token)
    {
        AddFileTypeFilter(context, token.Value, implicitToken: false);
    }

    /// <summary>
    /// Trims the value, ignores it when blank, and otherwise stores it through the setter; the
    /// label keeps the key as typed, so desc:sunset is labelled desc:sunset rather than
    /// description.
    /// </summary>
    private static void ApplyExactStringFilter(ParseContext context, SearchToken token, Action<SearchQuery, string> setter)
    {
        var normalized = token.Value.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        setter(context.Query, normalized);
        context.AppliedFilters.Add($"{GetFilterKey(token)}:{normalized}");
    }

    /// <summary>
    /// Same steps as ApplyExactStringFilter; the caller's setter decides which Contains property
    /// receives the trimmed value.
    /// </summary>
    private static void ApplyContainsFilter(ParseContext context, SearchToken token, Action<SearchQuery, string> setter)
    {
        var normalized = token.Value.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        setter(context.Query, normalized);
        context.AppliedFilters.Add($"{GetFilterKey(token)}:{normalized}");
    }

    private static void ApplyIsoFilter(ParseContext context, SearchToken token)
    {
        // NumberStyles.Integer allows surrounding spaces and a sign, but negatives are rejected,
        // so iso:-100 and iso:abc both fall back to text terms while iso:0 is accepted.
        if (!int.TryParse(token.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var iso) || iso < 0)
        {
            context.TextTerms.Add(token.RawText);
            return;
        }

        context.Query.Iso = iso;
        context.AppliedFilters.Add($"iso:{iso.ToString(CultureInfo.InvariantCulture)}");
    }

    private static void ApplyCatalogFilter(ParseContext context, SearchToken token)
    {
        var normalized = token.Value.Trim();
        // Guid.TryParse only validates the shape; the trimmed string is stored as typed, not
        // reformatted, and both catalog and catalog_id are labelled catalog:.
        if (!Guid.TryParse(normalized, out _))
        {
            context.TextTerms.Add(token.RawText);
            return;
        }

        context.Query.CatalogId = normalized;
        context.AppliedFilters.Add($"catalog:{normalized}");
    }

    private static void AddFileTypeFilter(ParseContext context, string rawValue, bool implicitToken)
    {
        // Leading dots are stripped and case folded, so type:.NEF and type:nef both add nef.
        var normalized = rawValue.Trim().TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (FileTypeAliases.TryGetValue(normalized, out var aliases))
        {
            foreach (var alias in aliases)
            {
                context.FileTypes.Add(alias);
            }
        }
        else
        {
            context.FileTypes.Add(normalized);
        }

        // Implicit shortcuts are labelled by the bare word, e.g. raw, explicit ones as type:raw.
        context.AppliedFilters.Add(implicitToken ? normalized : $"type:{normalized}");
    }

    /// <summary>
    /// Builds a token from whichever regex alternative matched, checking the groups in the same
    /// order as the pattern.
    /// </summary>
    private static SearchToken ToToken(Match match)
    {
        var fieldQuotedGroup = match.Groups["fieldquoted"];
        if (fieldQuotedGroup.Success)
        {
            var raw = fieldQuotedGroup.Value;
            var keySeparator = raw.IndexOf(':');
            if (keySeparator > 0 && keySeparator < raw.Length - 1)
            {
                var key = raw[..keySeparator];
                // Skips the colon and opening quote and drops the closing quote: lens:"24-70
                // f/2.8" gives key lens and value 24-70 f/2.8, while RawText keeps the whole
                // match.
                var value = raw[(keySeparator + 2)..^1];
                return new SearchToken(raw, value, IsQuoted: true) { Key = key };
            }
        }

        var quotedGroup = match.Groups["quoted"];
        if (quotedGroup.Success)
        {
            // RawText includes the surrounding quotes; Value is only the inside.
            return new SearchToken(match.Value, quotedGroup.Value, IsQuoted: true);
        }

        // A word may itself contain quotes, e.g. say"hi, since \S+ matches any run without
        // whitespace.
        return new SearchToken(match.Groups["word"].Value, match.Groups["word"].Value, IsQuoted: false);
    }

    private static string RenderFtsTerm(SearchToken token)
    {
        if (string.IsNullOrWhiteSpace(token.Key))
        {
            // The phrase, or a bare word containing a quote, is wrapped in double quotes so it
            // stays together as one match term, with any embedded quote doubled.
            return token.IsQuoted || token.Value.Contains('"')
                ? $"\"{token.Value.Replace("\"", "\"\"", StringComparison.Ordinal)}\""
                : token.Value;
        }

        // Keyed tokens whose key had no handler are passed on exactly as typed, quotes included.
        return token.RawText;
    }

    private static string GetFilterKey(SearchToken token)
    {
        return string.IsNullOrWhiteSpace(token.Key) ? "field" : token.Key;
    }

    /// <summary>
    /// Tries a whole day, then a whole month, then a whole year, each as a UTC range from its first
    /// instant to what LastTickBefore returns for the next boundary.
    /// </summary>
    private static bool TryParseDateFilterRange(
        string rawValue,
        out DateTimeOffset startUtc,
        out DateTimeOffset endUtc,
        out string normalizedLabel)
    {
        normalizedLabel = rawValue.Trim();
        startUtc = default;
        endUtc = default;

        // DateTimeStyles.None allows no surrounding whitespace, so only the exact shape matches:
        // 2024-05-07 here, 2024-05 in the next check.
        if (DateTime.TryParseExact(rawValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            // The parsed components are reused with a zero offset, so the range covers a UTC
            // calendar day.
            startUtc = new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, TimeSpan.Zero);
            endUtc = SearchExpressionParser.LastTickBefore(startUtc, static value => value.AddDays(1));
            normalizedLabel = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        if (DateTime.TryParseExact(rawValue, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
        {
            startUtc = new DateTimeOffset(month.Year, month.Month, 1, 0, 0, 0, TimeSpan.Zero);
            endUtc = SearchExpressionParser.LastTickBefore(startUtc, static value => value.AddMonths(1));
            normalizedLabel = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            return true;
        }

        // NumberStyles.None accepts digits only, with no sign or spaces; leading zeros are fine,
        // so 12 and 0012 both mean year 12 with label 0012, while 20240507 exceeds 9999 and fails.
        if (int.TryParse(rawValue, NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            && year is >= 1 and <= 9999)
        {
            startUtc = new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero);
            endUtc = SearchExpressionParser.LastTickBefore(startUtc, static value => value.AddYears(1));
            normalizedLabel = year.ToString("D4", CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Alternatives are tried left to right at each position: key:"value" with a non-empty quoted
    /// part, then a quoted phrase, then any whitespace-free run, so an unterminated quote falls
    /// through to a word.
    /// </summary>
    [GeneratedRegex("(?<fieldquoted>[A-Za-z_][A-Za-z0-9_]*:\"[^\"]+\")|\"(?<quoted>[^\"]+)\"|(?<word>\\S+)")]
    private static partial Regex TokenRegex();

    /// <summary>
    /// RawText is what goes back into text terms when a handler rejects the value; Key is set only
    /// for key:"value" tokens or inline key:value splits.
    /// </summary>
    private sealed record SearchToken(string RawText, string Value, bool IsQuoted)
    {
        public string? Key { get; init; }
    }

    /// <summary>
    /// Holds all mutable state for one Parse call; a new instance per call keeps calls from sharing
    /// filters.
    /// </summary>
    private sealed class ParseContext
    {
        public ParseContext(SearchQuery? seedQuery)
        {
            // A fresh SearchQuery receives the seed's filter fields, so handlers assign to this
            // object rather than to the seed; with no seed, Grouping defaults to
            // YearMonthWithLocation and Limit to 100.
            Query = new SearchQuery
            {
                CatalogId = seedQuery?.CatalogId,
                ReleaseStatus = seedQuery?.ReleaseStatus,
                ReleaseStatuses = seedQuery?.ReleaseStatuses,
                FileType = seedQuery?.FileType,
                FileTypes = seedQuery?.FileTypes,
                DateFromUtc = seedQuery?.DateFromUtc,
                DateToUtc = seedQuery?.DateToUtc,
                CameraModel = seedQuery?.CameraModel,
                LensModel = seedQuery?.LensModel,
                Iso = seedQuery?.Iso,
                PathContains = seedQuery?.PathContains,
                RelativePathContains = seedQuery?.RelativePathContains,
                FilenameContains = seedQuery?.FilenameContains,
                KeywordsContains = seedQuery?.KeywordsContains,
                DescriptionContains = seedQuery?.DescriptionContains,
                Grouping = seedQuery?.Grouping ?? CatalogLocalGroupingMode.YearMonthWithLocation,
                Limit = seedQuery?.Limit ?? 100,
                Cursor = seedQuery?.Cursor,
            };

            // A non-empty seeded list takes precedence; the single ReleaseStatus is used only when
            // the list is null or empty, and FileTypes below follow the same rule.
            if (seedQuery?.ReleaseStatuses is { Count: > 0 } seededReleaseStatuses)
            {
                foreach (var releaseStatus in seededReleaseStatuses)
                {
                    ReleaseStatuses.Add(releaseStatus);
                }
            }
            else if (!string.IsNullOrWhiteSpace(seedQuery?.ReleaseStatus))
            {
                ReleaseStatuses.Add(seedQuery.ReleaseStatus);
            }

            if (seedQuery?.FileTypes is { Count: > 0 } seededFileTypes)
            {
                foreach (var fileType in seededFileTypes)
                {
                    FileTypes.Add(fileType);
                }
            }
            else if (!string.IsNullOrWhiteSpace(seedQuery?.FileType))
            {
                FileTypes.Add(seedQuery.FileType);
            }
        }

        public SearchQuery Query { get; }

        /// <summary>
        /// Full-text terms in input order, already rendered or raw, joined into MatchQuery by
        /// Parse.
        /// </summary>
        public List<string> TextTerms { get; } = [];

        public HashSet<string> ReleaseStatuses { get; } = new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> FileTypes { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Labels of filters taken from the input, one per accepted token, excluding seeded values.
        /// </summary>
        public List<string> AppliedFilters { get; } = [];
    }
}

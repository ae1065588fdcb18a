/*
 * Runs paged searches over a search database opened read-only through SQLite and Dapper.
 * SearchAsync opens a session and reads one page from it. BeginSearchAsync opens the connection,
 * asks the library service which catalogs are missing from the index, and resolves expression
 * conditions the index cannot answer by scanning catalogs. It then hands the open connection, a
 * copy of the query and the completeness info to a SearchSession, which owns them until disposed.
 * Each NextPageAsync call rebuilds the SQL from that copy with the current cursor and derives the
 * next cursor from the last row kept.
 */
using System.Globalization;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Compiles search requests into targeted <c>search.db</c> read queries using Dapper.
/// </summary>
public sealed class SearchService(
    string searchDatabasePath,
    ILibraryService libraryService,
    ILogger<SearchService> logger) : ISearchService
{
    private readonly string _searchDatabasePath = searchDatabasePath
        ?? throw new ArgumentNullException(nameof(searchDatabasePath));
    private readonly ILibraryService _libraryService = libraryService
        ?? throw new ArgumentNullException(nameof(libraryService));
    private readonly ILogger<SearchService> _logger = logger;

    /// <inheritdoc />
    public async Task<SearchResultPage> SearchAsync(SearchQuery query, CancellationToken ct = default)
    {
        // Disposing the session closes the connection, so only the first page is read here;
        // callers continue by passing the returned NextCursor in a later query.
        await using var session = await BeginSearchAsync(query, ct).ConfigureAwait(false);
        return await session.NextPageAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ISearchSession> BeginSearchAsync(
        SearchQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The connection is created outside the try so the catch can dispose it. On success its
        // ownership passes to the returned session.
        var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = SearchResidualResolver.ReadOnlyUri(_searchDatabasePath)
            }.ToString());

        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            // A CatalogId that is null or not a GUID, such as "abc", becomes a null filter instead
            // of failing.
            var catalogFilter = Guid.TryParse(query.CatalogId, out var parsedCatalog)
                ? (Guid?)parsedCatalog : null;
            var incompleteCatalogs = await _libraryService.GetCatalogsMissingFromSearchAsync(catalogFilter, ct)
                .ConfigureAwait(false);
            // The residual scan runs over the same connection that the session later pages
            // through.
            var residual = await ResolveResidualAsync(connection, query, ct).ConfigureAwait(false);
            var completeness = new SearchCompletenessInfo
            {
                IncompleteCatalogs = incompleteCatalogs,
                UnreadableCatalogCount = residual.UnreadableCount
            };

            // The session gets a copy of the query, because it writes its cursor into the query on
            // every page.
            return new SearchSession(connection, Snapshot(query), completeness, _libraryService, _logger);
        }
        catch
        {
            // Any failure, including cancellation, disposes the connection before the original
            // exception is rethrown.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Copies the query so that later changes by the caller do not affect the pages of a running session.
    /// </summary>
    private static SearchQuery Snapshot(SearchQuery query) => new()
    {
        Expression = query.Expression,
        MatchQuery = query.MatchQuery,
        CatalogId = query.CatalogId,
        ReleaseStatus = query.ReleaseStatus,
        ReleaseStatuses = query.ReleaseStatuses?.ToArray(),
        FileType = query.FileType,
        FileTypes = query.FileTypes?.ToArray(),
        DateFromUtc = query.DateFromUtc,
        DateToUtc = query.DateToUtc,
        CameraModel = query.CameraModel,
        LensModel = query.LensModel,
        Iso = query.Iso,
        PathContains = query.PathContains,
        RelativePathContains = query.RelativePathContains,
        FilenameContains = query.FilenameContains,
        KeywordsContains = query.KeywordsContains,
        DescriptionContains = query.DescriptionContains,
        Grouping = query.Grouping,
        Limit = query.Limit,
        Cursor = query.Cursor,
    };

    /// <summary>
    /// Resolves the expression's unindexed field conditions by scanning the catalogs that appear in the search index.
    /// </summary>
    private async Task<SearchResidualOutcome> ResolveResidualAsync(
        SqliteConnection connection,
        SearchQuery query,
        CancellationToken ct)
    {
        if (query.Expression == null) return SearchResidualOutcome.NothingToDo;

        // Only conditions the index cannot answer need a catalog scan.
        var probe = SearchQuerySqlBuilder.Build(query, unavailableVolumeCatalogIds: null);
        // Build is called here only to learn which leaves need a scan; with none, no catalog
        // lookups are made.
        if (probe.ResidualLeaves.Count == 0) return SearchResidualOutcome.NothingToDo;

        // A blank or whitespace CatalogId scans every catalog id in search_meta; otherwise only
        // the trimmed id is matched, compared as text rather than parsed as a GUID.
        var catalogIds = (await connection.QueryAsync<string>(new CommandDefinition(
                string.IsNullOrWhiteSpace(query.CatalogId)
                    ? "SELECT DISTINCT catalog_id FROM search_meta"
                    : "SELECT DISTINCT catalog_id FROM search_meta WHERE catalog_id = @CatalogId",
                new { CatalogId = query.CatalogId?.Trim() }, flags: CommandFlags.Buffered, cancellationToken: ct))
            .ConfigureAwait(false)).ToList();
        // Keys are GUID strings compared case-insensitively, so ids in search_meta match
        // regardless of letter case. Duplicate catalog ids from the library would make
        // ToDictionary throw.
        var registered = (await _libraryService.GetCatalogsAsync(ct).ConfigureAwait(false))
            .ToDictionary(catalog => catalog.CatalogId.ToString(), catalog => catalog.DbPath,
                StringComparer.OrdinalIgnoreCase);
        // An indexed catalog with no registered entry is still passed on, with a null path.
        var sources = catalogIds.Select(id =>
            new SearchCatalogSource(id, registered.TryGetValue(id, out var path) ? path : null)).ToList();

        // The outcome's UnreadableCount becomes UnreadableCatalogCount in the completeness info
        // shown on every page.
        var outcome = await SearchResidualResolver.FillAsync(connection, probe.ResidualLeaves, sources, ct)
            .ConfigureAwait(false);
        _logger.LogDebug("Search resolved {LeafCount} unindexed field condition(s) over {Scanned} catalog(s); {Unreadable} unreadable.",
            probe.ResidualLeaves.Count, outcome.CatalogsScanned, outcome.UnreadableCount);
        return outcome;
    }


    /// <summary>
    /// Owns the read-only <c>search.db</c> connection for a single paginated query sequence.
    /// All pages are read over this connection; the session keeps the cursor state needed to continue.
    /// </summary>
    private sealed class SearchSession(
        SqliteConnection connection,
        SearchQuery query,
        SearchCompletenessInfo completeness,
        ILibraryService library,
        ILogger logger) : ISearchSession
    {
        private readonly SqliteConnection _connection = connection;
        private readonly SearchQuery _query = query;
        private readonly SearchCompletenessInfo _completeness = completeness;
        private readonly ILibraryService _library = library;
        private readonly ILogger _logger = logger;

        /// <summary>
        /// Starting from the query's cursor lets a new session resume after a page returned
        /// earlier.
        /// </summary>
        private SearchResultCursor? _cursor = query.Cursor;
        /// <summary>
        /// Set once a page yields no next cursor; from then on no further queries run.
        /// </summary>
        private bool _exhausted;

        public async Task<SearchResultPage> NextPageAsync(CancellationToken ct = default)
        {
            // An exhausted session returns a page with no items and no cursor, but still reports
            // completeness.
            if (_exhausted)
                return new SearchResultPage { Completeness = _completeness };

            // This writes to the session's own copy, leaving the caller's query unchanged.
            _query.Cursor = _cursor;

            // Only catalogs pointing at an unmounted volume are hidden — database errors propagate.
            var unavailableVolumeCatalogIds = await _library
                .GetUnavailableVolumeCatalogIdsAsync(ct).ConfigureAwait(false);
            // Unavailable volumes are fetched again for every page, so a volume mounted or
            // unmounted between pages changes the pages that follow.
            var command = SearchQuerySqlBuilder.Build(_query, unavailableVolumeCatalogIds);
            var rows = (await _connection.QueryAsync<SearchResultRow>(
                new CommandDefinition(command.Sql, command.Parameters,
                cancellationToken: ct)).ConfigureAwait(false)).ToList();

            // Any row past PageSize only signals that more rows exist. With PageSize 50, 51 rows
            // give hasMore true, the list is cut to 50 and the cursor comes from row 50; 50 rows
            // give no cursor and end the session.
            var hasMore = rows.Count > command.PageSize;
            if (hasMore)
                rows = rows.Take(command.PageSize).ToList();

            // A blank ThumbnailModified becomes null; other text is parsed with the invariant
            // culture, and text it cannot parse throws from this call.
            var items = rows.Select(row => new SearchResultItem(
                    FileId: row.FileId,
                    CatalogId: row.CatalogId,
                    Path: row.Path,
                    RelativePath: row.RelativePath,
                    Filename: row.Filename,
                    ReleaseStatus: row.ReleaseStatus,
                    FileType: row.FileType,
                    DateTaken: row.DateTakenKey,
                    CameraModel: row.CameraModel,
                    LensModel: row.LensModel,
                    Iso: row.Iso,
                    ThumbnailGuid: row.ThumbnailGuid,
                    ThumbnailHash: row.ThumbnailHash,
                    ThumbnailModified: string.IsNullOrWhiteSpace(row.ThumbnailModified)
                        ? null
                        : DateTime.Parse(row.ThumbnailModified, CultureInfo.InvariantCulture)))
                .ToList();

            SearchResultCursor? nextCursor = null;
            // The count check covers a page size of zero, where hasMore can be true with no rows
            // left; then no cursor is made and the session ends.
            if (hasMore && rows.Count > 0)
            {
                var last = rows[^1];
                // The cursor is built from the last kept row's values so the next Build can
                // continue after it. Rank is carried only when the query uses text ranking.
                nextCursor = new SearchResultCursor
                {
                    Rank = command.UsesTextRank ? last.Rank : null,
                    GroupSortKey = last.GroupSortKey,
                    DateTaken = last.DateTakenKey,
                    Filename = last.Filename,
                    FileId = last.FileId
                };
            }

            _cursor = nextCursor;
            _exhausted = nextCursor is null;
            _logger.LogDebug(
                "Search page completed. Match={HasMatch}, Results={ResultCount}, HasMore={HasMore}",
                command.UsesTextRank,
                items.Count,
                hasMore);

            return new SearchResultPage
            {
                Items = items,
                NextCursor = nextCursor,
                HasMore = hasMore,
                Completeness = _completeness
            };
        }

        /// <summary>
        /// This closes the connection that every page of the session reads through.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Dapper row shape for the paginated <c>search_meta</c> projection.
    /// </summary>
    private sealed class SearchResultRow
    {
        public required string FileId { get; init; }
        public required string CatalogId { get; init; }
        public required string Path { get; init; }
        public required string RelativePath { get; init; }
        public required string Filename { get; init; }
        public required string ReleaseStatus { get; init; }
        /// <summary>
        /// DateTakenKey feeds both the item's DateTaken and the cursor's DateTaken.
        /// </summary>
        public required string DateTakenKey { get; init; }
        public required string FileType { get; init; }
        public required string CameraModel { get; init; }
        public required string LensModel { get; init; }
        public int? Iso { get; init; }
        public string? ThumbnailGuid { get; init; }
        public string? ThumbnailHash { get; init; }
        public string? ThumbnailModified { get; init; }
        /// <summary>
        /// GroupSortKey and Rank are read only to build the next cursor and are not copied into
        /// result items.
        /// </summary>
        public required string GroupSortKey { get; init; }
        public double? Rank { get; init; }
    }
}

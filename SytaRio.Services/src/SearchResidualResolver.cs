using Dapper;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services;

/// <summary>
/// Evaluates the residual leaves of a search expression (conditions on catalog-only fields) in
/// each catalog database and writes the matching file ids into <c>temp.search_residual</c> of the
/// search connection, by leaf index. Catalogs that cannot be read land in
/// <c>temp.search_unreadable</c>.
/// </summary>
internal static class SearchResidualResolver
{
    /// <summary>
    /// A read-only URI for a database file, so the connection can never write to it. The temp
    /// schema of such a connection stays writable.
    /// </summary>
    internal static string ReadOnlyUri(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        return new Uri(Path.GetFullPath(databasePath)).AbsoluteUri + "?mode=ro";
    }

    internal static async Task<SearchResidualOutcome> FillAsync(
        SqliteConnection connection,
        IReadOnlyList<SearchResidualLeaf> leaves,
        IReadOnlyList<SearchCatalogSource> sources,
        CancellationToken ct)
    {
        await connection.ExecuteAsync(new CommandDefinition("""
            CREATE TEMP TABLE IF NOT EXISTS search_residual (leaf INTEGER NOT NULL, file_id TEXT NOT NULL);
            CREATE TEMP TABLE IF NOT EXISTS search_unreadable (catalog_id TEXT NOT NULL);
            DELETE FROM temp.search_residual;
            DELETE FROM temp.search_unreadable;
            """, cancellationToken: ct)).ConfigureAwait(false);

        int scanned = 0;
        int unreadable = 0;
        foreach (var source in sources)
        {
            ct.ThrowIfCancellationRequested();
            var matches = await TryReadMatchesAsync(source, leaves, ct).ConfigureAwait(false);
            if (matches is null)
            {
                unreadable++;
                await connection.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO temp.search_unreadable (catalog_id) VALUES (@CatalogId);",
                    new { source.CatalogId }, cancellationToken: ct)).ConfigureAwait(false);
                continue;
            }

            scanned++;
            if (matches.Count == 0)
            {
                continue;
            }

            await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO temp.search_residual (leaf, file_id) VALUES (@Leaf, @FileId);",
                matches.Select(match => new { Leaf = match.Leaf, FileId = match.FileId }),
                transaction, cancellationToken: ct)).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }

        return new SearchResidualOutcome(scanned, unreadable);
    }

    /// <summary>
    /// Null when the catalog is unregistered, missing or fails to answer.
    /// </summary>
    private static async Task<List<(int Leaf, string FileId)>?> TryReadMatchesAsync(
        SearchCatalogSource source,
        IReadOnlyList<SearchResidualLeaf> leaves,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(source.DatabasePath) || !File.Exists(source.DatabasePath))
        {
            return null;
        }

        try
        {
            await using var catalog = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = source.DatabasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            await catalog.OpenAsync(ct).ConfigureAwait(false);
            SearchCatalogJsonPredicate.RegisterFunctions(catalog);

            var matches = new List<(int Leaf, string FileId)>();
            foreach (var leaf in leaves)
            {
                var ids = await catalog.QueryAsync<string>(new CommandDefinition(
                    "SELECT f.file_id FROM files f WHERE " + leaf.Where + ";",
                    leaf.Parameters, cancellationToken: ct)).ConfigureAwait(false);
                matches.AddRange(ids.Where(id => !string.IsNullOrEmpty(id)).Select(id => (leaf.Index, id)));
            }

            return matches;
        }
        catch (SqliteException)
        {
            return null;
        }
    }
}

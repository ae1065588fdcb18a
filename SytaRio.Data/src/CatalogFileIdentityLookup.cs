using Dapper;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

/// <summary>
/// Resolves catalogue relative paths to their file_id in batches on an open connection.
/// </summary>
internal static class CatalogFileIdentityLookup
{
    private const int BatchSize = 500;

    /// <summary>
    /// Returns one entry per path that has a files row, keyed by the path as given. Paths without
    /// a row, or with an unreadable id, are left out.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, Guid>> ResolveAsync(
        SqliteConnection connection,
        IReadOnlyList<string> relativePaths,
        CancellationToken ct = default)
    {
        var result = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var paths = relativePaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.Ordinal).ToList();
        for (var offset = 0; offset < paths.Count; offset += BatchSize)
        {
            ct.ThrowIfCancellationRequested();
            var batch = paths.Skip(offset).Take(BatchSize).ToList();
            var rows = await connection.QueryAsync<(string RelativePath, string FileId)>(
                new CommandDefinition(
                    "SELECT relative_path, file_id FROM files WHERE relative_path IN @RelativePaths",
                    new { RelativePaths = batch },
                    cancellationToken: ct)).ConfigureAwait(false);
            foreach (var (relativePath, fileId) in rows)
            {
                if (Guid.TryParse(fileId, out var id))
                    result[relativePath] = id;
            }
        }

        return result;
    }
}

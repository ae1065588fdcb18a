/*
 * Maps relative file paths to catalog file ids in one batch: each path is normalized, then the
 * whole list goes to a shared lookup over a single read connection, and an empty ordinal-keyed map
 * is returned when there is nothing to query.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Data;

public sealed partial class CatalogService
{
    /// <summary>Resolves catalog <c>file_id</c> values for source-correlated relative paths in one batch.</summary>
    public async Task<IReadOnlyDictionary<string, Guid>> ResolveFileIdsByRelativePathsAsync(
        IReadOnlyList<string> relativePaths,
        CancellationToken ct = default)
    {
        // An empty request returns at once, so no connection is opened.
        if (relativePaths.Count == 0)
            return new Dictionary<string, Guid>(StringComparer.Ordinal);

        await using var connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);
        // When no read connection is available, the result is an empty map, the same as for an
        // empty request.
        if (connection is null)
            return new Dictionary<string, Guid>(StringComparer.Ordinal);

        // Paths are normalized in input order, and duplicates are kept.
        var normalized = relativePaths
            .Select(NormalizeRelativePath)
            .ToList();

        // The await using disposes the connection right after this call, so the lookup must finish
        // all its reads before it returns.
        return await CatalogFileIdentityLookup.ResolveAsync(connection, normalized, ct).ConfigureAwait(false);
    }
}

/*
 * Registers a catalog folder in the catalog registry database and returns its catalog record. It
 * opens a registry connection, confirms the folder's volume has not changed, then takes one of
 * three paths. It can reuse and tidy an existing row found by folder path or by volume and
 * relative path. It can adopt the catalog id stored inside the catalog database itself. Otherwise
 * it inserts a new row and writes the new id back into that database. Every path calls
 * EnsureCatalogSearchStateCoreAsync before returning.
 */
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using SytaRio.Data.Connection;
using System.Text.Json;

namespace SytaRio.Data;

public sealed partial class LibraryService : ILibraryService
{
    /// <summary>
    /// Shared SELECT prefix whose aliases match LibraryCatalogDto property names for Dapper;
    /// callers append a WHERE clause starting with a newline.
    /// </summary>
    private const string SelectCatalogColumns = """
        SELECT
            catalog_id AS CatalogId,
            folder_path AS FolderPath,
            db_path AS DbPath,
            last_scan AS LastScan,
            volume_id AS VolumeId
        FROM catalogs
        """;

    /// <summary>
    /// When volumeId is null, the SQL test volume_id = NULL is never true, so candidates come only
    /// from the folder_path comparison.
    /// </summary>
    private async Task<LibraryCatalog> RegisterCatalogUnderWriteLockAsync(
        string normalizedFolderPath,
        string dbPath,
        string? volumeId,
        string? relativePath,
        CancellationToken writeCt)
    {
        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(_catalogRegistryPath, writeCt)
            .ConfigureAwait(false);

        // The route is looked up again here; if it now reports another volume or none,
        // registration stops rather than storing a stale volume id.
        if (volumeId != null
            && volumeId != CatalogStoragePathResolver.GetVolumeRoute(normalizedFolderPath)?.VolumeId)
        {
            throw new IOException("The storage volume changed during catalog registration.");
        }

        var candidates = await connection.QueryAsync<LibraryCatalogDto>(
            SelectCatalogColumns + "\nWHERE folder_path = @FolderPath\n   OR (volume_id = @VolumeId AND volume_relative_path = @RelativePath)",
            new { FolderPath = normalizedFolderPath, VolumeId = volumeId, RelativePath = relativePath })
            .ConfigureAwait(false);

        var matches = candidates
            .Where(row =>
            {
                // Volumes must match exactly, and two nulls count as equal; rows on a volume must
                // also point at the same catalog database.
                if (string.Equals(row.VolumeId, volumeId, StringComparison.Ordinal)
                    && (volumeId == null || SameCatalogPath(row.DbPath, dbPath)))
                {
                    return true;
                }

                // A row registered without a volume is claimed by a volume registration only if
                // the database is not a volume cache and its stored portable id equals the row's
                // id.
                if (row.VolumeId == null
                    && volumeId != null
                    && !CatalogStoragePathResolver.IsVolumeCacheDatabase(dbPath)
                    && SameCatalogPath(row.DbPath, dbPath))
                {
                    return TryReadPortableCatalogId(dbPath)?.ToString() == row.CatalogId;
                }

                return false;
            })
            .ToList();

        if (matches.Count > 0)
        {
            var existing = matches[0];

            if (matches.Count > 1)
            {
                // Only the first match is kept; with three matches, the other two catalog ids are
                // deleted so a single row remains.
                var duplicateIds = matches.Skip(1).Select(item => item.CatalogId).ToArray();
                await connection.ExecuteAsync(
                    "DELETE FROM catalogs WHERE catalog_id IN @CatalogIds",
                    new { CatalogIds = duplicateIds })
                    .ConfigureAwait(false);
            }

            // The row is rewritten only when a location field differs, and the DTO is patched so
            // the returned catalog reflects the new values without re-querying.
            if (!SameCatalogPath(existing.DbPath, dbPath)
                || !SameCatalogPath(existing.FolderPath, normalizedFolderPath)
                || !string.Equals(existing.VolumeId, volumeId, StringComparison.Ordinal))
            {
                await connection.ExecuteAsync(
                    "UPDATE catalogs SET db_path = @DbPath, folder_path = @FolderPath,\n    volume_id = @VolumeId, volume_relative_path = @RelativePath WHERE catalog_id = @CatalogId",
                    new
                    {
                        DbPath = dbPath,
                        FolderPath = normalizedFolderPath,
                        VolumeId = volumeId,
                        RelativePath = relativePath,
                        CatalogId = existing.CatalogId,
                    })
                    .ConfigureAwait(false);

                existing.DbPath = dbPath;
                existing.FolderPath = normalizedFolderPath;
                existing.VolumeId = volumeId;
            }

            // Guid.Parse throws if the stored catalog_id is not a valid GUID.
            await EnsureCatalogSearchStateCoreAsync(Guid.Parse(existing.CatalogId), writeCt).ConfigureAwait(false);
            return MapToLibraryCatalog(existing);
        }

        // With no registry match, the id saved inside the catalog database lets a moved folder
        // keep its catalog id.
        var portableId = TryReadPortableCatalogId(dbPath);
        if (portableId.HasValue)
        {
            var portableCatalogId = portableId.Value;
            var byId = (await connection.QueryAsync<LibraryCatalogDto>(
                SelectCatalogColumns + "\nWHERE catalog_id = @CatalogId",
                new { CatalogId = portableCatalogId.ToString() })
                .ConfigureAwait(false))
                .FirstOrDefault();

            // A row with that id is reused when it has no volume or the same volume, and its
            // location is rewritten to the current paths.
            if (byId != null && (byId.VolumeId == null || byId.VolumeId == volumeId))
            {
                await connection.ExecuteAsync(
                    "UPDATE catalogs SET folder_path = @FolderPath, db_path = @DbPath,\n    volume_id = @VolumeId, volume_relative_path = @RelativePath WHERE catalog_id = @CatalogId",
                    new
                    {
                        FolderPath = normalizedFolderPath,
                        DbPath = dbPath,
                        VolumeId = volumeId,
                        RelativePath = relativePath,
                        CatalogId = portableCatalogId.ToString(),
                    })
                    .ConfigureAwait(false);

                await EnsureCatalogSearchStateCoreAsync(portableCatalogId, writeCt).ConfigureAwait(false);

                byId.FolderPath = normalizedFolderPath;
                byId.DbPath = dbPath;
                byId.VolumeId = volumeId;
                return MapToLibraryCatalog(byId);
            }

            if (byId != null)
            {
                // The id belongs to a row on another volume, so it is dropped and a fresh GUID is
                // generated below, preventing two folders from sharing one id.
                portableId = null;
            }
        }

        var catalogId = portableId ?? Guid.NewGuid();
        await connection.ExecuteAsync(
            "INSERT INTO catalogs (catalog_id, folder_path, db_path, last_scan, volume_id, volume_relative_path)\nVALUES (@CatalogId, @FolderPath, @DbPath, @LastScan, @VolumeId, @RelativePath)",
            new
            {
                CatalogId = catalogId.ToString(),
                FolderPath = normalizedFolderPath,
                DbPath = dbPath,
                LastScan = (string?)null,
                VolumeId = volumeId,
                RelativePath = relativePath,
            })
            .ConfigureAwait(false);

        await EnsureCatalogSearchStateCoreAsync(catalogId, writeCt).ConfigureAwait(false);
        // Storing the id in the catalog database lets a later registration of the moved folder
        // find it through the portable-id path.
        TryWritePortableCatalogId(dbPath, catalogId);

        return new LibraryCatalog
        {
            CatalogId = catalogId,
            FolderPath = normalizedFolderPath,
            DbPath = dbPath,
            LastScan = null,
        };
    }

    private enum SettingsScope
    {
        User,
        Shared,
    }
}

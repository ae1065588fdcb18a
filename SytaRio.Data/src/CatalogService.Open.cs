/*
 * Opens a catalogue folder's database and makes it the current catalogue. OpenAsync takes folder
 * access for the new folder and the previous one, closes the previous catalogue and registers the
 * folder. In one serialized write it then creates missing tables, adds missing columns and
 * indexes, and runs backfills. It compares the stored row count with the media files on disk to
 * decide whether a rescan is needed, then publishes the connection and state and raises
 * CurrentChanged.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Data.Connection;
using SytaRio.Data.Migrations;

namespace SytaRio.Data;

public sealed partial class CatalogService
{
    /// <summary>The catalogue database's own tables, created on open when missing.</summary>
    private static readonly string[] CatalogTables =
    [
        CatalogSchema.CreateFilesTable,
        CatalogSchema.CreateCatalogSettingsTable,
        CatalogSchema.CreateVisualFingerprintsTable,
        CatalogSchema.CreateVisualAnalysisTable,
        CatalogSchema.CreatePortraitRetouchAnalysisTable,
        CatalogSchema.CreateFileFilterIndexTable,
        ReleaseCatalogSchema.CreateReleaseImagePersonLinksTable,
        ReleaseCatalogSchema.CreateReleaseImagePropertyLinksTable,
        ReleaseCatalogSchema.CreateImageReleaseOverridesTable,
        ReleaseCatalogSchema.CreateReleaseAssignmentsTable,
        ReleaseCatalogSchema.CreateReleaseAssignmentImagesTable,
        ReleaseCatalogSchema.CreateImageReleaseValidationTable,
        StockCatalogSchema.CreateImageStockStatesTable,
    ];

    /// <summary>
    /// Columns of files the queries read that the table's CREATE statement lacks (and columns
    /// older databases may lack), added on open when missing.
    /// </summary>
    private static readonly (string Column, string Type)[] AddedFileColumns =
    [
        ("metadata_edit_draft", "TEXT"),
        ("metadata_draft", "INTEGER"),
        ("custom_rank", "TEXT"),
        ("metadata_hash", "TEXT"),
        ("custom_order", "INTEGER"),
        ("content_sha256", "TEXT"),
        ("pixel_sha256", "TEXT"),
        ("hashed_at_utc", "TEXT"),
        ("source_fingerprint", "TEXT"),
        ("indexed_at", "TEXT"),
    ];

    /// <summary>
    /// Closes the open catalogue, registers the folder in the library, opens (creating when
    /// missing) its database and makes it <see cref="Current"/>.
    /// </summary>
    public async Task<CatalogState> OpenAsync(string folderPath, CancellationToken ct = default)
    {
        var previous = Current;
        // Both the new folder and the one being closed are acquired; e.g. switching from A to B
        // takes A and B.
        IEnumerable<string> folders = previous?.FolderPath is { } previousFolder ? [folderPath, previousFolder] : [folderPath];
        await using var folderAccess = await CatalogWorkAccess.AcquireFoldersAsync(folders, ct).ConfigureAwait(false);

        // The previous catalogue is closed before the directory check, so a missing folder still
        // leaves no catalogue open.
        await CloseCoreAsync(false, ct).ConfigureAwait(false);
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException("Directory not found: " + folderPath);

        _thumbnailService.SetCatalogRoot(folderPath);
        var catalog = await _libraryService.RegisterCatalogAsync(folderPath, ct).ConfigureAwait(false);
        // Registration decides the database path, and its folder is created when the path has one.
        var databaseFolder = Path.GetDirectoryName(catalog.DbPath);
        if (!string.IsNullOrEmpty(databaseFolder)) Directory.CreateDirectory(databaseFolder);

        // The connection stays local until every step below succeeds; on any failure it is
        // disposed and the exception rethrown, leaving _connection unset.
        var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(catalog.DbPath, ct).ConfigureAwait(false);
        int fileCount;
        int diskCount;
        try
        {
            // Schema work runs as one serialized write in a fixed order: tables, then the file
            // columns the queries need, then indexes on those columns, then the backfills that
            // fill them.
            await SqliteWriteCoordinator.RunSerializedAsync(catalog.DbPath, async writeCt =>
            {
                foreach (var sql in CatalogTables)
                    await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: writeCt)).ConfigureAwait(false);
                foreach (var (column, type) in AddedFileColumns)
                    await EnsureColumnExistsAsync(connection, "files", column, type, writeCt).ConfigureAwait(false);
                // The release_assignments scope columns are added only after CatalogTables has
                // created that table.
                await EnsureColumnExistsAsync(connection, "release_assignments", "scope_key", "TEXT", writeCt).ConfigureAwait(false);
                await EnsureColumnExistsAsync(connection, "release_assignments", "scope_json", "TEXT", writeCt).ConfigureAwait(false);
                await connection.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS idx_files_custom_order ON files(custom_order);" +
                    "CREATE INDEX IF NOT EXISTS idx_files_custom_rank ON files(custom_rank);",
                    cancellationToken: writeCt)).ConfigureAwait(false);
                await BackfillIndexedAtAsync(connection, writeCt).ConfigureAwait(false);
                await BackfillCustomRankAsync(connection, writeCt).ConfigureAwait(false);
                await BackfillFileFilterIndexAsync(connection, writeCt).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
            // Both counts are read outside the write slot, on the new connection and on the disk.
            fileCount = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM files", cancellationToken: ct)).ConfigureAwait(false);
            diskCount = await GetDiskFileCountAsync(catalog.FolderPath, ct).ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Published only after every step has succeeded.
        _connection = connection;
        _currentDatabasePath = catalog.DbPath;
        // With 120 rows and 118 files on disk NeedsRescan starts true; with 120 and 120 it starts
        // false.
        Current = new CatalogState
        {
            Id = catalog.CatalogId,
            FolderPath = catalog.FolderPath,
            DatabasePath = catalog.DbPath,
            FileCount = fileCount,
            // A catalogue whose row count differs from the media files on disk is compared with
            // the disk first (a file replaced by another of the same count is not seen here).
            NeedsRescan = fileCount != diskCount
        };
        _logger.LogInformation("[OPEN] {FolderPath} ({FileCount} files)", catalog.FolderPath, fileCount);
        // CurrentChanged is raised with the new state before the method returns it.
        CurrentChanged?.Invoke(this, Current);
        return Current;
    }
}

/*
 * Links release documents to image files through two SQLite tables: release_assignments has one
 * row per assignment, and release_assignment_images has one row per file that an assignment
 * includes. Each read returns only assignments that are active and not deleted, joined to
 * undeleted image rows when files are involved. AttachReleaseToFilesAsync creates one assignment
 * plus image rows for files not yet included, and DetachReleaseFromFileAsync flags a file's image
 * rows as deleted. Both writes run inside the SqliteWriteCoordinator.RunSerializedAsync callback,
 * and every method takes the database path as an argument.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

public sealed class ReleaseAssignmentRepository
{
    /// <summary>
    /// Returns active, undeleted assignments that have at least one undeleted image row for the
    /// file, oldest first. DISTINCT stops an assignment from being listed once for each matching
    /// image row when it holds several for this file.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseAssignmentRecord>> GetAssignmentsForFileAsync(
        string databasePath,
        Guid fileId,
        CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);
        var rows = await connection.QueryAsync<AssignmentRow>(
            """
            SELECT DISTINCT
                a.assignment_id AS AssignmentId,
                a.release_document_id AS ReleaseDocumentId,
                a.coverage_scope_type AS CoverageScopeType,
                a.scope_key AS ScopeKey,
                a.scope_json AS ScopeJson,
                a.coverage_status AS CoverageStatus,
                a.notes AS Notes,
                a.created_utc AS CreatedUtc,
                a.updated_utc AS UpdatedUtc,
                a.is_deleted AS IsDeleted,
                a.deleted_utc AS DeletedUtc
            FROM release_assignments a
            JOIN release_assignment_images ai ON ai.assignment_id = a.assignment_id
            WHERE ai.file_id = @FileId
              AND ai.is_deleted = 0
              AND a.is_deleted = 0
              AND a.coverage_status = 'active'
            ORDER BY a.created_utc ASC
            """,
            new { FileId = fileId.ToString() });

        return rows.Select(MapAssignment).ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<Guid>>> GetAssignedDocumentIdsByFileAsync(
        string databasePath,
        IReadOnlyList<Guid> fileIds,
        CancellationToken ct = default)
    {
        // An empty id list returns an empty dictionary without opening a connection.
        if (fileIds.Count == 0)
        {
            return new Dictionary<Guid, IReadOnlyList<Guid>>();
        }

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);
        var rows = await connection.QueryAsync<FileDocumentRow>(
            """
            SELECT DISTINCT
                ai.file_id AS FileId,
                ai.release_document_id AS ReleaseDocumentId
            FROM release_assignment_images ai
            JOIN release_assignments a ON a.assignment_id = ai.assignment_id
            WHERE ai.file_id IN @FileIds
              AND ai.is_deleted = 0
              AND a.is_deleted = 0
              AND a.coverage_status = 'active'
            """,
            new { FileIds = fileIds.Select(id => id.ToString()).ToArray() });

        return rows
            .GroupBy(row => Guid.Parse(row.FileId))
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<Guid>)group.Select(row => Guid.Parse(row.ReleaseDocumentId)).Distinct().ToList());
    }

    /// <summary>
    /// Includes assignments whose image rows have all been flagged as deleted, because detaching
    /// only changes image rows.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseAssignmentRecord>> GetActiveAssignmentsAsync(
        string databasePath,
        CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);
        var rows = await connection.QueryAsync<AssignmentRow>(
            """
            SELECT
                assignment_id AS AssignmentId,
                release_document_id AS ReleaseDocumentId,
                coverage_scope_type AS CoverageScopeType,
                scope_key AS ScopeKey,
                scope_json AS ScopeJson,
                coverage_status AS CoverageStatus,
                notes AS Notes,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_assignments
            WHERE is_deleted = 0
              AND coverage_status = 'active'
            ORDER BY created_utc ASC
            """);

        return rows.Select(MapAssignment).ToList();
    }

    /// <summary>
    /// Skips any file that already has an undeleted 'include' row for this document under any
    /// assignment. All new files share one new assignment stored as 'active'. Blank notes, scope
    /// key and scope JSON are saved as null, and other values are trimmed. Every inserted row gets
    /// the same timestamp.
    /// </summary>
    public async Task AttachReleaseToFilesAsync(
        string databasePath,
        Guid releaseDocumentId,
        IReadOnlyList<Guid> fileIds,
        string coverageScopeType,
        string? notes = null,
        string? scopeKey = null,
        string? scopeJson = null,
        CancellationToken ct = default)
    {
        // Returns before entering the serialized write or opening a connection.
        if (fileIds.Count == 0)
        {
            return;
        }

        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            // Finds which requested files are already included for this document, so repeated
            // calls do not add duplicate image rows.
            var existingFileIds = (await connection.QueryAsync<string>(
                    """
                    SELECT file_id
                    FROM release_assignment_images
                    WHERE release_document_id = @ReleaseDocumentId
                      AND file_id IN @FileIds
                      AND inclusion_mode = 'include'
                      AND is_deleted = 0
                    """,
                    new
                    {
                        ReleaseDocumentId = releaseDocumentId.ToString(),
                        FileIds = fileIds.Select(id => id.ToString()).ToArray()
                    }))
                .Select(Guid.Parse)
                .ToHashSet();

            // Example: with fileIds [A, B, B, C] and A already included, existingFileIds is {A}
            // and missingFileIds is [B, C]; Distinct gives B one image row, not two.
            var missingFileIds = fileIds.Where(fileId => !existingFileIds.Contains(fileId)).Distinct().ToList();
            // When every file is already attached, no assignment row is created.
            if (missingFileIds.Count == 0)
            {
                return;
            }

            var utcNow = DateTime.UtcNow;
            // Created before the inserts so that the assignment row and each image row below share
            // the same id.
            var assignmentId = Guid.NewGuid();

            await connection.ExecuteAsync(
                """
                INSERT INTO release_assignments (
                    assignment_id, release_document_id, coverage_scope_type, scope_key, scope_json, coverage_status,
                    notes, created_utc, updated_utc, is_deleted, deleted_utc)
                VALUES (
                    @AssignmentId, @ReleaseDocumentId, @CoverageScopeType, @ScopeKey, @ScopeJson, 'active',
                    @Notes, @CreatedUtc, @UpdatedUtc, 0, NULL)
                """,
                new
                {
                    AssignmentId = assignmentId.ToString(),
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    CoverageScopeType = coverageScopeType,
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                    ScopeKey = string.IsNullOrWhiteSpace(scopeKey) ? null : scopeKey.Trim(),
                    ScopeJson = string.IsNullOrWhiteSpace(scopeJson) ? null : scopeJson.Trim(),
                    CreatedUtc = utcNow.ToString("O"),
                    UpdatedUtc = utcNow.ToString("O")
                });

            // One insert per missing file, each with its own assignment_image_id.
            foreach (var fileId in missingFileIds)
            {
                await connection.ExecuteAsync(
                    """
                    INSERT INTO release_assignment_images (
                        assignment_image_id, assignment_id, file_id, release_document_id, inclusion_mode,
                        created_utc, updated_utc, is_deleted, deleted_utc)
                    VALUES (
                        @AssignmentImageId, @AssignmentId, @FileId, @ReleaseDocumentId, 'include',
                        @CreatedUtc, @UpdatedUtc, 0, NULL)
                    """,
                    new
                    {
                        AssignmentImageId = Guid.NewGuid().ToString(),
                        AssignmentId = assignmentId.ToString(),
                        FileId = fileId.ToString(),
                        ReleaseDocumentId = releaseDocumentId.ToString(),
                        CreatedUtc = utcNow.ToString("O"),
                        UpdatedUtc = utcNow.ToString("O")
                    });
            }
        }, ct);
    }

    /// <summary>
    /// Flags the file's undeleted 'include' rows for this document in every assignment that holds
    /// them. Assignment rows and other files' image rows stay unchanged, and a call that matches no
    /// row raises no error. A later AttachReleaseToFilesAsync no longer counts the flagged rows, so
    /// it creates a new assignment.
    /// </summary>
    public async Task DetachReleaseFromFileAsync(
        string databasePath,
        Guid fileId,
        Guid releaseDocumentId,
        CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            await connection.ExecuteAsync(
                """
                UPDATE release_assignment_images
                SET is_deleted = 1,
                    deleted_utc = @DeletedUtc,
                    updated_utc = @UpdatedUtc
                WHERE file_id = @FileId
                  AND release_document_id = @ReleaseDocumentId
                  AND inclusion_mode = 'include'
                  AND is_deleted = 0
                """,
                new
                {
                    FileId = fileId.ToString(),
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    DeletedUtc = DateTime.UtcNow.ToString("O"),
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                });
        }, ct);
    }

    /// <summary>
    /// Parses text ids and timestamps the same way as the reads expect: Guid.Parse, DateTime.Parse
    /// with ToUniversalTime, any nonzero flag as deleted, and a blank deleted_utc as null. A
    /// malformed value throws inside the caller's ToList.
    /// </summary>
    private static ReleaseAssignmentRecord MapAssignment(AssignmentRow row)
    {
        return new ReleaseAssignmentRecord
        {
            AssignmentId = Guid.Parse(row.AssignmentId),
            ReleaseDocumentId = Guid.Parse(row.ReleaseDocumentId),
            CoverageScopeType = row.CoverageScopeType,
            ScopeKey = row.ScopeKey,
            ScopeJson = row.ScopeJson,
            CoverageStatus = row.CoverageStatus,
            Notes = row.Notes,
            CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
            UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
            IsDeleted = row.IsDeleted != 0,
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc)
                ? null
                : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };
    }

    /// <summary>
    /// Target of both assignment queries; its property names match their column aliases.
    /// </summary>
    private sealed class AssignmentRow
    {
        public required string AssignmentId { get; init; }
        public required string ReleaseDocumentId { get; init; }
        public required string CoverageScopeType { get; init; }
        public string? ScopeKey { get; init; }
        public string? ScopeJson { get; init; }
        public required string CoverageStatus { get; init; }
        public string? Notes { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        public int IsDeleted { get; init; }
        public string? DeletedUtc { get; init; }
    }

    /// <summary>
    /// One distinct (file, document) pair, kept as text until it is grouped and parsed.
    /// </summary>
    private sealed class FileDocumentRow
    {
        public required string FileId { get; init; }
        public required string ReleaseDocumentId { get; init; }
    }
}

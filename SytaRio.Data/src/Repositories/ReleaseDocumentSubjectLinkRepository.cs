/*
 * Keeps the links between a release document and the people, property subjects and groups it
 * covers in a SQLite database, and reads those linked subjects back as core records. Each kind of
 * subject has three calls: a read, an attach and a detach. Reads open a configured connection
 * directly. Attaches and detaches run inside SqliteWriteCoordinator.RunSerializedAsync, so writes
 * to the same database path are funnelled through that coordinator. Every call opens its own
 * connection and disposes it before returning, and the instance keeps no state besides the
 * database path. Ids are stored as Guid strings and timestamps as round-trip ("O") strings, then
 * parsed back by the private mappers.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

/// <summary>
/// Each method takes the release document's Guid, and the attach and detach methods also take the
/// subject's Guid, matching rows by the Guid's default string form, so ids must have been written
/// in that same form to match.
/// </summary>
public sealed class ReleaseDocumentSubjectLinkRepository
{
    /// <summary>
    /// Passed unchanged to every connection and serialized write, so one repository instance always
    /// targets one database file.
    /// </summary>
    private readonly string _databasePath;

    public ReleaseDocumentSubjectLinkRepository(string databasePath)
    {
        _databasePath = databasePath;
    }

    public async Task<IReadOnlyList<ReleasePersonRecord>> GetPeopleAsync(
        Guid releaseDocumentId,
        CancellationToken ct = default)
    {
        // The connection is scoped to this call by await using; the token reaches the open call
        // only, not the query that follows.
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);

        // Column aliases match PersonRow property names, which is how Dapper fills each row.
        // Soft-deleted people (is_deleted other than 0) are left out, so every returned record has
        // IsDeleted false. NOCASE folds ASCII letters only, so "alice" sorts before "Bob", while
        // non-ASCII letters still compare by their code points.
        var rows = await connection.QueryAsync<PersonRow>(
            """
            SELECT
                p.person_id AS PersonId,
                p.canonical_name AS CanonicalName,
                p.legal_name AS LegalName,
                p.age_category AS AgeCategory,
                p.identity_status AS IdentityStatus,
                p.notes AS Notes,
                p.created_utc AS CreatedUtc,
                p.updated_utc AS UpdatedUtc,
                p.created_by AS CreatedBy,
                p.updated_by AS UpdatedBy,
                p.is_deleted AS IsDeleted,
                p.deleted_utc AS DeletedUtc
            FROM release_document_persons dp
            JOIN release_persons p ON p.person_id = dp.person_id
            WHERE dp.release_document_id = @ReleaseDocumentId
              AND p.is_deleted = 0
            ORDER BY p.canonical_name COLLATE NOCASE ASC
            """,
            new { ReleaseDocumentId = releaseDocumentId.ToString() });

        // ToList materialises the list before the connection is disposed; a malformed id or
        // timestamp in any row makes the whole call throw.
        return rows.Select(MapPerson).ToList();
    }

    public async Task<IReadOnlyList<PropertySubjectRecord>> GetPropertySubjectsAsync(
        Guid releaseDocumentId,
        CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);

        // Same shape as the person query, over the property link table, ordered by display name
        // without regard to ASCII case and excluding soft-deleted subjects.
        var rows = await connection.QueryAsync<PropertyRow>(
            """
            SELECT
                p.property_subject_id AS PropertySubjectId,
                p.display_name AS DisplayName,
                p.subject_kind AS SubjectKind,
                p.owner_display_name AS OwnerDisplayName,
                p.location_hint AS LocationHint,
                p.identity_status AS IdentityStatus,
                p.default_release_requirement AS DefaultReleaseRequirement,
                p.notes AS Notes,
                p.created_utc AS CreatedUtc,
                p.updated_utc AS UpdatedUtc,
                p.created_by AS CreatedBy,
                p.updated_by AS UpdatedBy,
                p.is_deleted AS IsDeleted,
                p.deleted_utc AS DeletedUtc
            FROM release_document_properties dp
            JOIN property_subjects p ON p.property_subject_id = dp.property_subject_id
            WHERE dp.release_document_id = @ReleaseDocumentId
              AND p.is_deleted = 0
            ORDER BY p.display_name COLLATE NOCASE ASC
            """,
            new { ReleaseDocumentId = releaseDocumentId.ToString() });

        return rows.Select(MapProperty).ToList();
    }

    public async Task<IReadOnlyList<ReleaseGroupRecord>> GetGroupsAsync(
        Guid releaseDocumentId,
        CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);

        // Groups carry fewer columns than the other subjects: there is no created_by or
        // updated_by, and the link table has no link_role.
        var rows = await connection.QueryAsync<GroupRow>(
            """
            SELECT
                g.group_id AS GroupId,
                g.display_name AS DisplayName,
                g.group_kind AS GroupKind,
                g.notes AS Notes,
                g.created_utc AS CreatedUtc,
                g.updated_utc AS UpdatedUtc,
                g.is_deleted AS IsDeleted,
                g.deleted_utc AS DeletedUtc
            FROM release_document_groups dg
            JOIN release_groups g ON g.group_id = dg.group_id
            WHERE dg.release_document_id = @ReleaseDocumentId
              AND g.is_deleted = 0
            ORDER BY g.display_name COLLATE NOCASE ASC
            """,
            new { ReleaseDocumentId = releaseDocumentId.ToString() });

        return rows.Select(MapGroup).ToList();
    }

    public async Task AttachPersonAsync(
        Guid releaseDocumentId,
        Guid personId,
        CancellationToken ct = default)
    {
        // The write body is a lambda handed to the coordinator, and it uses the coordinator's own
        // token, writeCt, when opening its connection. The connection is therefore opened only
        // when the coordinator runs the body.
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);

            // A fresh link id is made on every call, so it never causes the conflict itself. OR
            // IGNORE makes SQLite drop the row without an error when any constraint on the table
            // would reject it. Whether attaching the same person twice leaves one link or two
            // therefore rests on the table's own constraints. The role is always the literal
            // 'covered_subject', and the "O" format writes the UTC time with a trailing Z.
            await connection.ExecuteAsync(
                """
                INSERT OR IGNORE INTO release_document_persons (
                    document_person_link_id, release_document_id, person_id, link_role, created_utc)
                VALUES (
                    @DocumentPersonLinkId, @ReleaseDocumentId, @PersonId, 'covered_subject', @CreatedUtc)
                """,
                new
                {
                    DocumentPersonLinkId = Guid.NewGuid().ToString(),
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    PersonId = personId.ToString(),
                    CreatedUtc = DateTime.UtcNow.ToString("O")
                });
        }, ct);
    }

    public async Task DetachPersonAsync(
        Guid releaseDocumentId,
        Guid personId,
        CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);

            // Removes every link row for this document and person pair, whatever its link_role.
            // When no row matches, the delete affects nothing and the call still completes
            // normally. The person row itself is left untouched.
            await connection.ExecuteAsync(
                """
                DELETE FROM release_document_persons
                WHERE release_document_id = @ReleaseDocumentId
                  AND person_id = @PersonId
                """,
                new
                {
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    PersonId = personId.ToString()
                });
        }, ct);
    }

    public async Task AttachPropertySubjectAsync(
        Guid releaseDocumentId,
        Guid propertySubjectId,
        CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);

            // Mirrors the person attach: a new link id, a fixed 'covered_subject' role, a
            // round-trip UTC timestamp, and a silent skip when a constraint rejects the row.
            await connection.ExecuteAsync(
                """
                INSERT OR IGNORE INTO release_document_properties (
                    document_property_link_id, release_document_id, property_subject_id, link_role, created_utc)
                VALUES (
                    @DocumentPropertyLinkId, @ReleaseDocumentId, @PropertySubjectId, 'covered_subject', @CreatedUtc)
                """,
                new
                {
                    DocumentPropertyLinkId = Guid.NewGuid().ToString(),
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    PropertySubjectId = propertySubjectId.ToString(),
                    CreatedUtc = DateTime.UtcNow.ToString("O")
                });
        }, ct);
    }

    public async Task DetachPropertySubjectAsync(
        Guid releaseDocumentId,
        Guid propertySubjectId,
        CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);

            // Deletes all link rows for the document and property pair. The property subject row
            // itself is not touched.
            await connection.ExecuteAsync(
                """
                DELETE FROM release_document_properties
                WHERE release_document_id = @ReleaseDocumentId
                  AND property_subject_id = @PropertySubjectId
                """,
                new
                {
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    PropertySubjectId = propertySubjectId.ToString()
                });
        }, ct);
    }

    public async Task AttachGroupAsync(
        Guid releaseDocumentId,
        Guid groupId,
        CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);

            // Unlike the person and property attaches, this insert has no link_role column, and
            // only the link id, the two ids and created_utc are written.
            await connection.ExecuteAsync(
                """
                INSERT OR IGNORE INTO release_document_groups (
                    document_group_link_id, release_document_id, group_id, created_utc)
                VALUES (
                    @DocumentGroupLinkId, @ReleaseDocumentId, @GroupId, @CreatedUtc)
                """,
                new
                {
                    DocumentGroupLinkId = Guid.NewGuid().ToString(),
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    GroupId = groupId.ToString(),
                    CreatedUtc = DateTime.UtcNow.ToString("O")
                });
        }, ct);
    }

    public async Task DetachGroupAsync(
        Guid releaseDocumentId,
        Guid groupId,
        CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);

            // Deletes all link rows for the document and group pair. It succeeds as a no-op when
            // the group was never attached.
            await connection.ExecuteAsync(
                """
                DELETE FROM release_document_groups
                WHERE release_document_id = @ReleaseDocumentId
                  AND group_id = @GroupId
                """,
                new
                {
                    ReleaseDocumentId = releaseDocumentId.ToString(),
                    GroupId = groupId.ToString()
                });
        }, ct);
    }

    /// <summary>
    /// Guid.Parse throws FormatException on a malformed stored id. A stored "O" value ending in Z
    /// is parsed into local time, and ToUniversalTime brings it back to the same UTC instant, so
    /// the records always hold UTC values. A null, empty or whitespace DeletedUtc becomes null
    /// instead of a parse failure. IsDeleted maps any nonzero integer to true.
    /// </summary>
    private static ReleasePersonRecord MapPerson(PersonRow row) =>
        new()
        {
            PersonId = Guid.Parse(row.PersonId),
            CanonicalName = row.CanonicalName,
            LegalName = row.LegalName,
            AgeCategory = row.AgeCategory,
            IdentityStatus = row.IdentityStatus,
            Notes = row.Notes,
            CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
            UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
            CreatedBy = row.CreatedBy,
            UpdatedBy = row.UpdatedBy,
            IsDeleted = row.IsDeleted != 0,
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc) ? null : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };

    /// <summary>
    /// Same conversions as MapPerson: the id through Guid.Parse, timestamps turned back to UTC, a
    /// blank deletion time mapped to null, and the integer flag mapped to a bool. The remaining
    /// text columns are copied as they are.
    /// </summary>
    private static PropertySubjectRecord MapProperty(PropertyRow row) =>
        new()
        {
            PropertySubjectId = Guid.Parse(row.PropertySubjectId),
            DisplayName = row.DisplayName,
            SubjectKind = row.SubjectKind,
            OwnerDisplayName = row.OwnerDisplayName,
            LocationHint = row.LocationHint,
            IdentityStatus = row.IdentityStatus,
            DefaultReleaseRequirement = row.DefaultReleaseRequirement,
            Notes = row.Notes,
            CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
            UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
            CreatedBy = row.CreatedBy,
            UpdatedBy = row.UpdatedBy,
            IsDeleted = row.IsDeleted != 0,
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc) ? null : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };

    /// <summary>
    /// Copies only the columns the group query selects. Timestamps and the deletion flag follow the
    /// same rules as the other mappers.
    /// </summary>
    private static ReleaseGroupRecord MapGroup(GroupRow row) =>
        new()
        {
            GroupId = Guid.Parse(row.GroupId),
            DisplayName = row.DisplayName,
            GroupKind = row.GroupKind,
            Notes = row.Notes,
            CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
            UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
            IsDeleted = row.IsDeleted != 0,
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc) ? null : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };

    /// <summary>
    /// Holds raw column values exactly as SQLite hands them back. Ids and times stay strings here
    /// and are converted only in MapPerson.
    /// </summary>
    private sealed class PersonRow
    {
        public required string PersonId { get; init; }
        public required string CanonicalName { get; init; }
        public string? LegalName { get; init; }
        public required string AgeCategory { get; init; }
        public required string IdentityStatus { get; init; }
        public string? Notes { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        public string? CreatedBy { get; init; }
        public string? UpdatedBy { get; init; }
        /// <summary>
        /// SQLite keeps booleans as integers, so the flag is read as an int and turned into a bool
        /// by the mapper.
        /// </summary>
        public int IsDeleted { get; init; }
        /// <summary>
        /// Nullable because a row that has never been deleted may have no deletion time.
        /// </summary>
        public string? DeletedUtc { get; init; }
    }

    /// <summary>
    /// Raw property query row; each property name must match a column alias in
    /// GetPropertySubjectsAsync for Dapper to fill it.
    /// </summary>
    private sealed class PropertyRow
    {
        public required string PropertySubjectId { get; init; }
        public required string DisplayName { get; init; }
        public required string SubjectKind { get; init; }
        public string? OwnerDisplayName { get; init; }
        public string? LocationHint { get; init; }
        public required string IdentityStatus { get; init; }
        public required string DefaultReleaseRequirement { get; init; }
        public string? Notes { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        public string? CreatedBy { get; init; }
        public string? UpdatedBy { get; init; }
        public int IsDeleted { get; init; }
        public string? DeletedUtc { get; init; }
    }

    /// <summary>
    /// Raw group query row with no audit user columns, matching the narrower group select.
    /// </summary>
    private sealed class GroupRow
    {
        public required string GroupId { get; init; }
        public required string DisplayName { get; init; }
        public required string GroupKind { get; init; }
        public string? Notes { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        public int IsDeleted { get; init; }
        public string? DeletedUtc { get; init; }
    }
}

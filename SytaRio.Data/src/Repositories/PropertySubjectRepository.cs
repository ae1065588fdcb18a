/*
 * Stores and reads property subjects in a SQLite table, flagging deleted rows instead of removing
 * them. Each method opens its own connection through SqliteWriteCoordinator using the path given
 * to the constructor. The two write methods run their SQL inside the callback passed to
 * SqliteWriteCoordinator.RunSerializedAsync, using the token that callback receives. Guids and
 * timestamps are stored as text and IsDeleted as 0 or 1, and MapProperty turns the PropertyRow
 * strings read back into a PropertySubjectRecord.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

public sealed class PropertySubjectRepository
{
    /// <summary>
    /// Passed unchanged to every connection open and every serialized write, so one instance always
    /// works against a single database file.
    /// </summary>
    private readonly string _databasePath;

    public PropertySubjectRepository(string databasePath)
    {
        _databasePath = databasePath;
    }

    /// <summary>
    /// Returns every subject whose is_deleted is 0, sorted by display name without regard to case,
    /// so "apple" comes before "Banana"; an empty table gives an empty list. Dapper fills
    /// PropertyRow by matching the column aliases to its property names, so renaming a column needs
    /// a matching alias.
    /// </summary>
    public async Task<IReadOnlyList<PropertySubjectRecord>> GetPropertySubjectsAsync(CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        var rows = await connection.QueryAsync<PropertyRow>(
            """
            SELECT
                property_subject_id AS PropertySubjectId,
                display_name AS DisplayName,
                subject_kind AS SubjectKind,
                owner_display_name AS OwnerDisplayName,
                location_hint AS LocationHint,
                identity_status AS IdentityStatus,
                default_release_requirement AS DefaultReleaseRequirement,
                notes AS Notes,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                created_by AS CreatedBy,
                updated_by AS UpdatedBy,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM property_subjects
            WHERE is_deleted = 0
            ORDER BY display_name COLLATE NOCASE ASC
            """);

        return rows.Select(MapProperty).ToList();
    }

    /// <summary>
    /// Inserts the record, or overwrites the row that has the same id. created_utc and created_by
    /// are left out of the update list, so the first stored creation values survive later saves.
    /// Because is_deleted and deleted_utc are overwritten, saving a record with IsDeleted false
    /// makes a soft-deleted subject appear in GetPropertySubjectsAsync again.
    /// </summary>
    public async Task UpsertPropertySubjectAsync(PropertySubjectRecord propertySubject, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            // Timestamps use the round-trip "O" format so that MapProperty can read them back with
            // DateTime.Parse; a null DeletedUtc is stored as null and read back as null.
            await connection.ExecuteAsync(
                """
                INSERT INTO property_subjects (
                    property_subject_id, display_name, subject_kind, owner_display_name, location_hint,
                    identity_status, default_release_requirement, notes, created_utc, updated_utc,
                    created_by, updated_by, is_deleted, deleted_utc)
                VALUES (
                    @PropertySubjectId, @DisplayName, @SubjectKind, @OwnerDisplayName, @LocationHint,
                    @IdentityStatus, @DefaultReleaseRequirement, @Notes, @CreatedUtc, @UpdatedUtc,
                    @CreatedBy, @UpdatedBy, @IsDeleted, @DeletedUtc)
                ON CONFLICT(property_subject_id) DO UPDATE SET
                    display_name = excluded.display_name,
                    subject_kind = excluded.subject_kind,
                    owner_display_name = excluded.owner_display_name,
                    location_hint = excluded.location_hint,
                    identity_status = excluded.identity_status,
                    default_release_requirement = excluded.default_release_requirement,
                    notes = excluded.notes,
                    updated_utc = excluded.updated_utc,
                    updated_by = excluded.updated_by,
                    is_deleted = excluded.is_deleted,
                    deleted_utc = excluded.deleted_utc
                """,
                new
                {
                    PropertySubjectId = propertySubject.PropertySubjectId.ToString(),
                    propertySubject.DisplayName,
                    propertySubject.SubjectKind,
                    propertySubject.OwnerDisplayName,
                    propertySubject.LocationHint,
                    propertySubject.IdentityStatus,
                    propertySubject.DefaultReleaseRequirement,
                    propertySubject.Notes,
                    CreatedUtc = propertySubject.CreatedUtc.ToString("O"),
                    UpdatedUtc = propertySubject.UpdatedUtc.ToString("O"),
                    propertySubject.CreatedBy,
                    propertySubject.UpdatedBy,
                    IsDeleted = propertySubject.IsDeleted ? 1 : 0,
                    DeletedUtc = propertySubject.DeletedUtc?.ToString("O")
                });
        }, ct);
    }

    /// <summary>
    /// Sets deleted_utc and updated_utc to the same current UTC time. An id with no row updates
    /// nothing and raises no error, and calling it again on a deleted row moves both timestamps
    /// forward.
    /// </summary>
    public async Task SoftDeletePropertySubjectAsync(Guid propertySubjectId, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            var utcNow = DateTime.UtcNow.ToString("O");
            await connection.ExecuteAsync(
                """
                UPDATE property_subjects
                SET is_deleted = 1,
                    deleted_utc = @DeletedUtc,
                    updated_utc = @DeletedUtc
                WHERE property_subject_id = @PropertySubjectId
                """,
                new { PropertySubjectId = propertySubjectId.ToString(), DeletedUtc = utcNow });
        }, ct);
    }

    /// <summary>
    /// Text ids go through Guid.Parse, and text timestamps go through DateTime.Parse and then
    /// ToUniversalTime. Any nonzero flag counts as deleted, and a blank deleted_utc becomes null. A
    /// malformed id or timestamp throws inside the ToList of GetPropertySubjectsAsync, which fails
    /// the whole read.
    /// </summary>
    private static PropertySubjectRecord MapProperty(PropertyRow row)
    {
        return new PropertySubjectRecord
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
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc)
                ? null
                : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };
    }

    /// <summary>
    /// Raw row shape as Dapper reads it, with ids and times kept as text and the deleted flag as an
    /// integer; the required members are the values MapProperty parses without a null check.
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
}

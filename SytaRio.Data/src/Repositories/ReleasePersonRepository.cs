/*
 * Keeps release people, and the guardian entries tied to each person, in the same SQLite file. It
 * follows the group repository's pattern: a fresh connection per call from SqliteWriteCoordinator,
 * each write wrapped in RunSerializedAsync for the path, and private row classes converted by
 * MapPerson and MapGuardian. People and guardians are only soft-deleted here, and reads skip
 * flagged rows. Soft-deleting a person also flags that person's guardian rows, so they vanish from
 * GetGuardiansAsync along with the person.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

public sealed class ReleasePersonRepository
{
    /// <summary>
    /// The database file path passed to the coordinator on each call.
    /// </summary>
    private readonly string _databasePath;

    public ReleasePersonRepository(string databasePath)
    {
        _databasePath = databasePath;
    }

    /// <summary>
    /// Lists people with is_deleted = 0, ordered by canonical name ignoring ASCII case. An empty
    /// table gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ReleasePersonRecord>> GetPeopleAsync(CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        var rows = await connection.QueryAsync<PersonRow>("""
SELECT
    person_id AS PersonId,
    canonical_name AS CanonicalName,
    legal_name AS LegalName,
    age_category AS AgeCategory,
    identity_status AS IdentityStatus,
    notes AS Notes,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc,
    created_by AS CreatedBy,
    updated_by AS UpdatedBy,
    is_deleted AS IsDeleted,
    deleted_utc AS DeletedUtc
FROM release_persons
WHERE is_deleted = 0
ORDER BY canonical_name COLLATE NOCASE ASC
""");
        return rows.Select(MapPerson).ToList();
    }

    /// <summary>
    /// Inserts the person, or on an existing person_id overwrites the editable columns, updated_by
    /// and the deletion fields. created_utc and created_by are absent from the update list, so the
    /// first insert's values persist even if the record differs. Bools go in as 1/0 and dates as
    /// round-trip "O" text, which MapPerson relies on when reading them back.
    /// </summary>
    public async Task UpsertPersonAsync(ReleasePersonRecord person, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            await connection.ExecuteAsync("""
INSERT INTO release_persons (
    person_id, canonical_name, legal_name, age_category, identity_status, notes,
    created_utc, updated_utc, created_by, updated_by, is_deleted, deleted_utc)
VALUES (
    @PersonId, @CanonicalName, @LegalName, @AgeCategory, @IdentityStatus, @Notes,
    @CreatedUtc, @UpdatedUtc, @CreatedBy, @UpdatedBy, @IsDeleted, @DeletedUtc)
ON CONFLICT(person_id) DO UPDATE SET
    canonical_name = excluded.canonical_name,
    legal_name = excluded.legal_name,
    age_category = excluded.age_category,
    identity_status = excluded.identity_status,
    notes = excluded.notes,
    updated_utc = excluded.updated_utc,
    updated_by = excluded.updated_by,
    is_deleted = excluded.is_deleted,
    deleted_utc = excluded.deleted_utc
""", new
            {
                PersonId = person.PersonId.ToString(),
                person.CanonicalName,
                person.LegalName,
                person.AgeCategory,
                person.IdentityStatus,
                person.Notes,
                CreatedUtc = person.CreatedUtc.ToString("O"),
                UpdatedUtc = person.UpdatedUtc.ToString("O"),
                person.CreatedBy,
                person.UpdatedBy,
                IsDeleted = person.IsDeleted ? 1 : 0,
                DeletedUtc = person.DeletedUtc?.ToString("O")
            });
        }, ct);
    }

    /// <summary>
    /// Both updates run in one RunSerializedAsync callback on one connection and share one
    /// deletedUtc string. The person and each of that person's guardian rows therefore end with
    /// identical deleted_utc and updated_utc. Guardians deleted earlier get their timestamps
    /// overwritten with this one. Group membership rows are untouched; GetGroupMembersAsync hides
    /// the person by its own flag.
    /// </summary>
    public async Task SoftDeletePersonAsync(Guid personId, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            var deletedUtc = DateTime.UtcNow.ToString("O");
            await connection.ExecuteAsync("""
UPDATE release_persons
SET is_deleted = 1,
    deleted_utc = @DeletedUtc,
    updated_utc = @DeletedUtc
WHERE person_id = @PersonId
""", new { PersonId = personId.ToString(), DeletedUtc = deletedUtc });
            // Cascades the flag by person_id; a person with no guardians updates zero rows here
            // without error.
            await connection.ExecuteAsync("""
UPDATE guardian_infos
SET is_deleted = 1,
    deleted_utc = @DeletedUtc,
    updated_utc = @DeletedUtc
WHERE person_id = @PersonId
""", new { PersonId = personId.ToString(), DeletedUtc = deletedUtc });
        }, ct);
    }

    /// <summary>
    /// Returns one person's unflagged guardians. is_primary DESC puts rows stored as 1 first, then
    /// sorts by name ignoring case: Zoe (primary), bea and Al come back as Zoe, Al, bea. Nothing
    /// here limits a person to one primary, so several primaries sort among themselves by name.
    /// </summary>
    public async Task<IReadOnlyList<GuardianInfoRecord>> GetGuardiansAsync(Guid personId, CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        var rows = await connection.QueryAsync<GuardianRow>("""
SELECT
    guardian_id AS GuardianId,
    person_id AS PersonId,
    guardian_name AS GuardianName,
    relationship_type AS RelationshipType,
    contact_email AS ContactEmail,
    contact_phone AS ContactPhone,
    is_primary AS IsPrimary,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc,
    is_deleted AS IsDeleted,
    deleted_utc AS DeletedUtc
FROM guardian_infos
WHERE person_id = @PersonId
  AND is_deleted = 0
ORDER BY is_primary DESC, guardian_name COLLATE NOCASE ASC
""", new { PersonId = personId.ToString() });
        return rows.Select(MapGuardian).ToList();
    }

    /// <summary>
    /// person_id and created_utc are left out of the conflict update. Upserting an existing
    /// guardian_id with another PersonId therefore keeps the guardian on its original person.
    /// IsDeleted false with DeletedUtc null restores a guardian hidden by RemoveGuardianAsync or by
    /// a person's soft delete.
    /// </summary>
    public async Task UpsertGuardianAsync(GuardianInfoRecord guardian, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            await connection.ExecuteAsync("""
INSERT INTO guardian_infos (
    guardian_id, person_id, guardian_name, relationship_type, contact_email,
    contact_phone, is_primary, created_utc, updated_utc, is_deleted, deleted_utc)
VALUES (
    @GuardianId, @PersonId, @GuardianName, @RelationshipType, @ContactEmail,
    @ContactPhone, @IsPrimary, @CreatedUtc, @UpdatedUtc, @IsDeleted, @DeletedUtc)
ON CONFLICT(guardian_id) DO UPDATE SET
    guardian_name = excluded.guardian_name,
    relationship_type = excluded.relationship_type,
    contact_email = excluded.contact_email,
    contact_phone = excluded.contact_phone,
    is_primary = excluded.is_primary,
    updated_utc = excluded.updated_utc,
    is_deleted = excluded.is_deleted,
    deleted_utc = excluded.deleted_utc
""", new
            {
                GuardianId = guardian.GuardianId.ToString(),
                PersonId = guardian.PersonId.ToString(),
                guardian.GuardianName,
                guardian.RelationshipType,
                guardian.ContactEmail,
                guardian.ContactPhone,
                IsPrimary = guardian.IsPrimary ? 1 : 0,
                CreatedUtc = guardian.CreatedUtc.ToString("O"),
                UpdatedUtc = guardian.UpdatedUtc.ToString("O"),
                IsDeleted = guardian.IsDeleted ? 1 : 0,
                DeletedUtc = guardian.DeletedUtc?.ToString("O")
            });
        }, ct);
    }

    /// <summary>
    /// The row stays: it is flagged deleted, with deleted_utc and updated_utc set to the same
    /// instant. An unknown id updates nothing.
    /// </summary>
    public async Task RemoveGuardianAsync(Guid guardianId, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            var now = DateTime.UtcNow.ToString("O");
            await connection.ExecuteAsync("""
UPDATE guardian_infos
SET is_deleted = 1,
    deleted_utc = @DeletedUtc,
    updated_utc = @DeletedUtc
WHERE guardian_id = @GuardianId
""", new { GuardianId = guardianId.ToString(), DeletedUtc = now });
        }, ct);
    }

    /// <summary>
    /// Guid.Parse throws on a malformed id. "O" timestamps are parsed and returned to UTC with
    /// ToUniversalTime, and a null or blank deleted_utc maps to null.
    /// </summary>
    private static ReleasePersonRecord MapPerson(PersonRow row) => new()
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
    /// Any nonzero is_primary or is_deleted counts as true, matching the 1/0 written by
    /// UpsertGuardianAsync. Timestamps follow the same parsing as MapPerson.
    /// </summary>
    private static GuardianInfoRecord MapGuardian(GuardianRow row) => new()
    {
        GuardianId = Guid.Parse(row.GuardianId),
        PersonId = Guid.Parse(row.PersonId),
        GuardianName = row.GuardianName,
        RelationshipType = row.RelationshipType,
        ContactEmail = row.ContactEmail,
        ContactPhone = row.ContactPhone,
        IsPrimary = row.IsPrimary != 0,
        CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
        UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
        IsDeleted = row.IsDeleted != 0,
        DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc) ? null : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
    };

    /// <summary>
    /// Dapper fills each property from the alias of the same name in GetPeopleAsync.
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
        public int IsDeleted { get; init; }
        public string? DeletedUtc { get; init; }
    }

    /// <summary>
    /// Raw guardian columns as aliased in GetGuardiansAsync, with ids and times as text and flags
    /// as integers.
    /// </summary>
    private sealed class GuardianRow
    {
        public required string GuardianId { get; init; }
        public required string PersonId { get; init; }
        public required string GuardianName { get; init; }
        public required string RelationshipType { get; init; }
        public string? ContactEmail { get; init; }
        public string? ContactPhone { get; init; }
        public int IsPrimary { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        public int IsDeleted { get; init; }
        public string? DeletedUtc { get; init; }
    }
}

/*
 * Reads and writes release groups and their person memberships in one SQLite database file. Each
 * method opens its own connection through SqliteWriteCoordinator.OpenConfiguredConnectionAsync.
 * Each write runs inside SqliteWriteCoordinator.RunSerializedAsync, keyed by the same path and
 * using the token that call passes in. Guids, timestamps and bools are written as text and
 * integers, and MapGroup and MapPerson turn the private row classes back into core records. Groups
 * are soft-deleted and hidden from reads, while membership links are inserted and deleted
 * outright.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

public sealed class ReleaseGroupRepository
{
    /// <summary>
    /// The coordinator gets this path on every call; no connection is kept between calls.
    /// </summary>
    private readonly string _databasePath;

    public ReleaseGroupRepository(string databasePath)
    {
        _databasePath = databasePath;
    }

    /// <summary>
    /// Returns only groups with is_deleted = 0, sorted by display name ignoring ASCII case, so
    /// "alpha" comes before "Beta". An empty table gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseGroupRecord>> GetGroupsAsync(CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        var rows = await connection.QueryAsync<GroupRow>("""
SELECT
    group_id AS GroupId,
    display_name AS DisplayName,
    group_kind AS GroupKind,
    notes AS Notes,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc,
    is_deleted AS IsDeleted,
    deleted_utc AS DeletedUtc
FROM release_groups
WHERE is_deleted = 0
ORDER BY display_name COLLATE NOCASE ASC
""");
        return rows.Select(MapGroup).ToList();
    }

    /// <summary>
    /// Inserts the group, or on an existing group_id overwrites every column except created_utc, so
    /// the first insert's creation time stays even if the record carries another. Passing IsDeleted
    /// false with DeletedUtc null brings a soft-deleted group back, since the update copies both
    /// fields.
    /// </summary>
    public async Task UpsertGroupAsync(ReleaseGroupRecord group, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            await connection.ExecuteAsync("""
INSERT INTO release_groups (
    group_id, display_name, group_kind, notes, created_utc, updated_utc, is_deleted, deleted_utc)
VALUES (
    @GroupId, @DisplayName, @GroupKind, @Notes, @CreatedUtc, @UpdatedUtc, @IsDeleted, @DeletedUtc)
ON CONFLICT(group_id) DO UPDATE SET
    display_name = excluded.display_name,
    group_kind = excluded.group_kind,
    notes = excluded.notes,
    updated_utc = excluded.updated_utc,
    is_deleted = excluded.is_deleted,
    deleted_utc = excluded.deleted_utc
""", new
            {
                GroupId = group.GroupId.ToString(),
                group.DisplayName,
                group.GroupKind,
                group.Notes,
                CreatedUtc = group.CreatedUtc.ToString("O"),
                UpdatedUtc = group.UpdatedUtc.ToString("O"),
                IsDeleted = group.IsDeleted ? 1 : 0,
                DeletedUtc = group.DeletedUtc?.ToString("O")
            });
        }, ct);
    }

    /// <summary>
    /// Flags the row instead of removing it, stamping deleted_utc and updated_utc with the same
    /// instant; membership rows stay. An unknown id matches no row and completes without error.
    /// </summary>
    public async Task SoftDeleteGroupAsync(Guid groupId, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            var now = DateTime.UtcNow.ToString("O");
            await connection.ExecuteAsync("""
UPDATE release_groups
SET is_deleted = 1,
    deleted_utc = @DeletedUtc,
    updated_utc = @DeletedUtc
WHERE group_id = @GroupId
""", new { GroupId = groupId.ToString(), DeletedUtc = now });
        }, ct);
    }

    /// <summary>
    /// Joins membership links to people for one group and drops people whose own is_deleted is set,
    /// sorted by canonical name ignoring case; the group's deleted flag is not consulted.
    /// </summary>
    public async Task<IReadOnlyList<ReleasePersonRecord>> GetGroupMembersAsync(Guid groupId, CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        var rows = await connection.QueryAsync<PersonRow>("""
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
FROM release_group_members gm
JOIN release_persons p ON p.person_id = gm.person_id
WHERE gm.group_id = @GroupId
  AND p.is_deleted = 0
ORDER BY p.canonical_name COLLATE NOCASE ASC
""", new { GroupId = groupId.ToString() });
        return rows.Select(MapPerson).ToList();
    }

    /// <summary>
    /// group_member_id is new on every call, so it never collides itself. OR IGNORE makes the
    /// insert a silent no-op whenever any other table constraint rejects the row.
    /// </summary>
    public async Task AddPersonToGroupAsync(Guid groupId, Guid personId, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            await connection.ExecuteAsync("""
INSERT OR IGNORE INTO release_group_members (
    group_member_id, group_id, person_id, created_utc)
VALUES (
    @GroupMemberId, @GroupId, @PersonId, @CreatedUtc)
""", new
            {
                GroupMemberId = Guid.NewGuid().ToString(),
                GroupId = groupId.ToString(),
                PersonId = personId.ToString(),
                CreatedUtc = DateTime.UtcNow.ToString("O")
            });
        }, ct);
    }

    /// <summary>
    /// Physically deletes the link, unlike the soft deletes used for groups and people; an unlinked
    /// pair affects no rows and raises nothing.
    /// </summary>
    public async Task RemovePersonFromGroupAsync(Guid groupId, Guid personId, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            await connection.ExecuteAsync("""
DELETE FROM release_group_members
WHERE group_id = @GroupId
  AND person_id = @PersonId
""", new { GroupId = groupId.ToString(), PersonId = personId.ToString() });
        }, ct);
    }

    /// <summary>
    /// Guid.Parse throws FormatException on a malformed id. A UTC value written with "O" ends in
    /// "Z"; DateTime.Parse reads it as local time, and ToUniversalTime turns it back into UTC. A
    /// null or blank deleted_utc maps to null.
    /// </summary>
    private static ReleaseGroupRecord MapGroup(GroupRow row) => new()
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
    /// Dapper fills these by the AS aliases in GetGroupsAsync, so renaming a property needs the
    /// alias changed too. Ids and times stay strings and is_deleted stays an integer, as written.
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
}

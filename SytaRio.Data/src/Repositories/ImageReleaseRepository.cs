/*
 * Reads and writes three SQLite tables keyed by file id: person links, property links and per-file
 * release overrides. Each read opens its own connection through
 * SqliteWriteCoordinator.OpenConfiguredConnectionAsync, lets Dapper fill a private row class whose
 * properties are all text or integers, then maps that row into a core record by parsing Guids and
 * timestamps. Each write passes a callback to SqliteWriteCoordinator.RunSerializedAsync and opens
 * its connection inside that callback. Guids are stored as their default ToString() text and times
 * as round-trip "O" text, so the mappers must be able to parse exactly what the upserts write.
 * Deletion is soft: every read here filters on is_deleted = 0, and an upsert on the same key
 * brings a deleted row back.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

/// <summary>
/// Repository for Image Release data. Handles reads and writes for
/// person links, property links, and manual release overrides.
/// No tray visibility logic lives here — that belongs in the service layer.
/// </summary>
public sealed class ImageReleaseRepository
{


    // Reads — Image Release

    public async Task<IReadOnlyList<ImageReleasePersonLinkRecord>> GetPersonLinksAsync(
        string databasePath, IReadOnlyList<Guid> fileIds,
        CancellationToken ct = default)
    {
        // An empty id list returns an empty list at once, so no connection is opened and no query
        // is sent with an empty IN list.
        if (fileIds.Count == 0) return [];

        // The connection is disposed when the method returns, so the mapped list must be
        // materialized before then. ToList below does that.
        await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);

        // Dapper expands the FileIds array into one parameter per element inside IN. Ids go in as
        // Guid.ToString() text, which only matches rows written by the upserts below, since they
        // use the same format. Duplicate ids do no harm: IN is set membership, so passing [a, a]
        // returns each live link of a once. There is no ORDER BY, so callers must not rely on row
        // order here, unlike the single-file overload.
        var rows = await db.QueryAsync<PersonLinkRow>(
            """
            SELECT
                image_person_link_id AS ImagePersonLinkId,
                file_id AS FileId,
                person_id AS PersonId,
                link_role AS LinkRole,
                identifiability_status AS IdentifiabilityStatus,
                link_state AS LinkState,
                release_need_override AS ReleaseNeedOverride,
                notes AS Notes,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_image_person_links
            WHERE file_id IN @FileIds
              AND is_deleted = 0
            """,
            new { FileIds = fileIds.Select(id => id.ToString()).ToArray() }
        );

        // Each row goes through MapPersonLink. A malformed id or timestamp in any row throws there
        // and fails the whole batch.
        return rows.Select(MapPersonLink).ToList();
    }

    /// <summary>
    /// Single-file form of the batch read above. It differs in sorting the links by created_utc.
    /// That sort runs on the stored text, which is in time order only while every value was written
    /// in the same "O" offset form, for example all from UTC DateTime values.
    /// </summary>
    public async Task<IReadOnlyList<ImageReleasePersonLinkRecord>> GetPersonLinksAsync(
        string databasePath, Guid fileId,
        CancellationToken ct = default)
    {
        // No early exit is needed here: a file with no live links simply yields an empty list.
        await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);

        var rows = await db.QueryAsync<PersonLinkRow>(
            """
            SELECT
                image_person_link_id AS ImagePersonLinkId,
                file_id AS FileId,
                person_id AS PersonId,
                link_role AS LinkRole,
                identifiability_status AS IdentifiabilityStatus,
                link_state AS LinkState,
                release_need_override AS ReleaseNeedOverride,
                notes AS Notes,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_image_person_links
            WHERE file_id = @FileId
              AND is_deleted = 0
            ORDER BY created_utc ASC
            """,
            new { FileId = fileId.ToString() }
        );

        return rows.Select(MapPersonLink).ToList();
    }

    /// <summary>
    /// Property-link counterpart of the batch person-link read. It has the same empty-list
    /// shortcut, text Guid matching and unordered result.
    /// </summary>
    public async Task<IReadOnlyList<ImageReleasePropertyLinkRecord>> GetPropertyLinksAsync(
        string databasePath, IReadOnlyList<Guid> fileIds,
        CancellationToken ct = default)
    {
        // Returns without touching the database when there is nothing to look up.
        if (fileIds.Count == 0) return [];

        await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);

        // The columns differ from person links only in property_subject_id, property_role and
        // visibility_status. The is_deleted = 0 filter again hides soft-deleted links.
        var rows = await db.QueryAsync<PropertyLinkRow>(
            """
            SELECT
                image_property_link_id AS ImagePropertyLinkId,
                file_id AS FileId,
                property_subject_id AS PropertySubjectId,
                property_role AS PropertyRole,
                visibility_status AS VisibilityStatus,
                link_state AS LinkState,
                release_need_override AS ReleaseNeedOverride,
                notes AS Notes,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_image_property_links
            WHERE file_id IN @FileIds
              AND is_deleted = 0
            """,
            new { FileIds = fileIds.Select(id => id.ToString()).ToArray() }
        );

        return rows.Select(MapPropertyLink).ToList();
    }

    /// <summary>
    /// Single-file property-link read, ordered by created_utc text in the same way as the
    /// person-link overload.
    /// </summary>
    public async Task<IReadOnlyList<ImageReleasePropertyLinkRecord>> GetPropertyLinksAsync(
        string databasePath, Guid fileId,
        CancellationToken ct = default)
    {
        await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);

        var rows = await db.QueryAsync<PropertyLinkRow>(
            """
            SELECT
                image_property_link_id AS ImagePropertyLinkId,
                file_id AS FileId,
                property_subject_id AS PropertySubjectId,
                property_role AS PropertyRole,
                visibility_status AS VisibilityStatus,
                link_state AS LinkState,
                release_need_override AS ReleaseNeedOverride,
                notes AS Notes,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_image_property_links
            WHERE file_id = @FileId
              AND is_deleted = 0
            ORDER BY created_utc ASC
            """,
            new { FileId = fileId.ToString() }
        );

        return rows.Select(MapPropertyLink).ToList();
    }

    /// <summary>
    /// Batch read of overrides. Because UpsertOverrideAsync conflicts on file_id alone, the table
    /// holds at most one row per file. So this returns at most one record per distinct id, and none
    /// for files whose override is soft-deleted.
    /// </summary>
    public async Task<IReadOnlyList<ImageReleaseOverrideRecord>> GetOverridesAsync(
        string databasePath, IReadOnlyList<Guid> fileIds,
        CancellationToken ct = default)
    {
        // Skips the query entirely for an empty id list.
        if (fileIds.Count == 0) return [];

        await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);

        var rows = await db.QueryAsync<OverrideRow>(
            """
            SELECT
                image_release_override_id AS ImageReleaseOverrideId,
                file_id AS FileId,
                export_mode_override AS ExportModeOverride,
                manual_reason_code AS ManualReasonCode,
                notes AS Notes,
                resolved_by AS ResolvedBy,
                resolved_utc AS ResolvedUtc,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM image_release_overrides
            WHERE file_id IN @FileIds
              AND is_deleted = 0
            """,
            new { FileIds = fileIds.Select(id => id.ToString()).ToArray() }
        );

        return rows.Select(MapOverride).ToList();
    }

    /// <summary>
    /// Returns the live override for one file, or null. A soft-deleted override counts as absent.
    /// </summary>
    public async Task<ImageReleaseOverrideRecord?> GetOverrideAsync(
        string databasePath, Guid fileId,
        CancellationToken ct = default)
    {
        await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);

        // QuerySingleOrDefaultAsync yields null for zero rows and throws for more than one. The
        // one-row-per-file_id key that the upsert relies on keeps that second case from arising.
        var row = await db.QuerySingleOrDefaultAsync<OverrideRow>(
            """
            SELECT
                image_release_override_id AS ImageReleaseOverrideId,
                file_id AS FileId,
                export_mode_override AS ExportModeOverride,
                manual_reason_code AS ManualReasonCode,
                notes AS Notes,
                resolved_by AS ResolvedBy,
                resolved_utc AS ResolvedUtc,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM image_release_overrides
            WHERE file_id = @FileId
              AND is_deleted = 0
            """,
            new { FileId = fileId.ToString() }
        );

        // Only a present row is mapped. A missing row passes through as null rather than an empty
        // record.
        return row is null ? null : MapOverride(row);
    }

    // Writes — Image Release

    public async Task UpsertPersonLinkAsync(
        string databasePath, ImageReleasePersonLinkRecord link,
        CancellationToken ct = default)
    {
        // The callback gets its own token, writeCt, and uses it for opening the connection. ct is
        // handed to RunSerializedAsync itself. The connection lives only for the duration of the
        // callback.
        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async (writeCt) =>
        {
            await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            // The pair (file_id, person_id) is the natural key. On conflict, the existing row
            // keeps its image_person_link_id and created_utc, so the id and creation time in link
            // are dropped. Every other column is replaced, and the row is forced live. Worked
            // case: a record with IsDeleted = true is inserted as a deleted row when no row
            // exists, but the same record over an existing row leaves it live with deleted_utc
            // NULL.
            await db.ExecuteAsync(
                """
                INSERT INTO release_image_person_links (
                    image_person_link_id, file_id, person_id, link_role, identifiability_status,
                    link_state, release_need_override, notes, created_utc, updated_utc, is_deleted, deleted_utc)
                VALUES (
                    @ImagePersonLinkId, @FileId, @PersonId, @LinkRole, @IdentifiabilityStatus,
                    @LinkState, @ReleaseNeedOverride, @Notes, @CreatedUtc, @UpdatedUtc, @IsDeleted, @DeletedUtc)
                ON CONFLICT(file_id, person_id) DO UPDATE SET
                    link_role = excluded.link_role,
                    identifiability_status = excluded.identifiability_status,
                    link_state = excluded.link_state,
                    release_need_override = excluded.release_need_override,
                    notes = excluded.notes,
                    updated_utc = excluded.updated_utc,
                    is_deleted = 0,
                    deleted_utc = NULL
                """,
                new
                {
                    ImagePersonLinkId = link.ImagePersonLinkId.ToString(),
                    FileId = link.FileId.ToString(),
                    PersonId = link.PersonId.ToString(),
                    link.LinkRole,
                    link.IdentifiabilityStatus,
                    link.LinkState,
                    link.ReleaseNeedOverride,
                    link.Notes,
                    CreatedUtc = link.CreatedUtc.ToString("O"),
                    UpdatedUtc = link.UpdatedUtc.ToString("O"),
                    IsDeleted = link.IsDeleted ? 1 : 0,
                    DeletedUtc = link.DeletedUtc?.ToString("O")
                }
            );
        }, ct);
    }

    /// <summary>
    /// Marks the single live link for the pair as deleted. If there is none, or it is already
    /// deleted, the UPDATE matches nothing and returns without error. The affected-row count from
    /// ExecuteAsync is discarded, so callers cannot tell these cases apart.
    /// </summary>
    public async Task SoftDeletePersonLinkAsync(
        string databasePath, Guid fileId, Guid personId,
        CancellationToken ct = default)
    {
        // Runs under the same coordinator as the upserts, so soft delete and upsert go through one
        // path for this database.
        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async (writeCt) =>
        {
            await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            // The is_deleted = 0 guard keeps an existing deleted_utc from being overwritten by a
            // repeated delete. DateTime.UtcNow is read twice below, so deleted_utc and updated_utc
            // may differ by a few ticks.
            await db.ExecuteAsync(
                """
                UPDATE release_image_person_links
                SET is_deleted = 1,
                    deleted_utc = @DeletedUtc,
                    updated_utc = @UpdatedUtc
                WHERE file_id = @FileId
                  AND person_id = @PersonId
                  AND is_deleted = 0
                """,
                new
                {
                    FileId = fileId.ToString(),
                    PersonId = personId.ToString(),
                    DeletedUtc = DateTime.UtcNow.ToString("O"),
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                }
            );
        }, ct);
    }

    /// <summary>
    /// Property-link upsert, keyed on (file_id, property_subject_id). It behaves like the
    /// person-link upsert: the existing id and created_utc survive a conflict, and a conflicting
    /// upsert always leaves the row live.
    /// </summary>
    public async Task UpsertPropertyLinkAsync(
        string databasePath, ImageReleasePropertyLinkRecord link,
        CancellationToken ct = default)
    {
        // As with the other writes, the connection is opened inside the coordinator callback with
        // writeCt.
        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async (writeCt) =>
        {
            await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            // The excluded.* values are the ones just passed in. is_deleted and deleted_utc are
            // set to literals instead, so the record's own IsDeleted and DeletedUtc only matter on
            // a fresh insert.
            await db.ExecuteAsync(
                """
                INSERT INTO release_image_property_links (
                    image_property_link_id, file_id, property_subject_id, property_role, visibility_status,
                    link_state, release_need_override, notes, created_utc, updated_utc, is_deleted, deleted_utc)
                VALUES (
                    @ImagePropertyLinkId, @FileId, @PropertySubjectId, @PropertyRole, @VisibilityStatus,
                    @LinkState, @ReleaseNeedOverride, @Notes, @CreatedUtc, @UpdatedUtc, @IsDeleted, @DeletedUtc)
                ON CONFLICT(file_id, property_subject_id) DO UPDATE SET
                    property_role = excluded.property_role,
                    visibility_status = excluded.visibility_status,
                    link_state = excluded.link_state,
                    release_need_override = excluded.release_need_override,
                    notes = excluded.notes,
                    updated_utc = excluded.updated_utc,
                    is_deleted = 0,
                    deleted_utc = NULL
                """,
                new
                {
                    ImagePropertyLinkId = link.ImagePropertyLinkId.ToString(),
                    FileId = link.FileId.ToString(),
                    PropertySubjectId = link.PropertySubjectId.ToString(),
                    link.PropertyRole,
                    link.VisibilityStatus,
                    link.LinkState,
                    link.ReleaseNeedOverride,
                    link.Notes,
                    CreatedUtc = link.CreatedUtc.ToString("O"),
                    UpdatedUtc = link.UpdatedUtc.ToString("O"),
                    IsDeleted = link.IsDeleted ? 1 : 0,
                    DeletedUtc = link.DeletedUtc?.ToString("O")
                }
            );
        }, ct);
    }

    /// <summary>
    /// Soft-deletes the live property link for the file and subject pair. A missing or already
    /// deleted link leaves the table unchanged without error.
    /// </summary>
    public async Task SoftDeletePropertyLinkAsync(
        string databasePath, Guid fileId, Guid propertySubjectId,
        CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async (writeCt) =>
        {
            await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            // The two UtcNow reads below produce separate timestamps for deleted_utc and
            // updated_utc.
            await db.ExecuteAsync(
                """
                UPDATE release_image_property_links
                SET is_deleted = 1,
                    deleted_utc = @DeletedUtc,
                    updated_utc = @UpdatedUtc
                WHERE file_id = @FileId
                  AND property_subject_id = @PropertySubjectId
                  AND is_deleted = 0
                """,
                new
                {
                    FileId = fileId.ToString(),
                    PropertySubjectId = propertySubjectId.ToString(),
                    DeletedUtc = DateTime.UtcNow.ToString("O"),
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                }
            );
        }, ct);
    }

    /// <summary>
    /// Upserts the one override row a file can have. file_id alone is the conflict key, so a second
    /// override for the same file replaces the first's fields. The stored image_release_override_id
    /// and created_utc are kept.
    /// </summary>
    public async Task UpsertOverrideAsync(
        string databasePath, ImageReleaseOverrideRecord record,
        CancellationToken ct = default)
    {
        // Uses the same serialized write path as the link upserts.
        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async (writeCt) =>
        {
            await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            // A null ResolvedUtc or DeletedUtc is written as SQL NULL through the ?. calls below.
            // On conflict, resolved_by and resolved_utc are overwritten, so passing nulls clears
            // an earlier resolution.
            await db.ExecuteAsync(
                """
                INSERT INTO image_release_overrides (
                    image_release_override_id, file_id, export_mode_override, manual_reason_code, notes,
                    resolved_by, resolved_utc, created_utc, updated_utc, is_deleted, deleted_utc)
                VALUES (
                    @ImageReleaseOverrideId, @FileId, @ExportModeOverride, @ManualReasonCode, @Notes,
                    @ResolvedBy, @ResolvedUtc, @CreatedUtc, @UpdatedUtc, @IsDeleted, @DeletedUtc)
                ON CONFLICT(file_id) DO UPDATE SET
                    export_mode_override = excluded.export_mode_override,
                    manual_reason_code = excluded.manual_reason_code,
                    notes = excluded.notes,
                    resolved_by = excluded.resolved_by,
                    resolved_utc = excluded.resolved_utc,
                    updated_utc = excluded.updated_utc,
                    is_deleted = 0,
                    deleted_utc = NULL
                """,
                new
                {
                    ImageReleaseOverrideId = record.ImageReleaseOverrideId.ToString(),
                    FileId = record.FileId.ToString(),
                    record.ExportModeOverride,
                    record.ManualReasonCode,
                    record.Notes,
                    record.ResolvedBy,
                    ResolvedUtc = record.ResolvedUtc?.ToString("O"),
                    CreatedUtc = record.CreatedUtc.ToString("O"),
                    UpdatedUtc = record.UpdatedUtc.ToString("O"),
                    IsDeleted = record.IsDeleted ? 1 : 0,
                    DeletedUtc = record.DeletedUtc?.ToString("O")
                }
            );
        }, ct);
    }

    /// <summary>
    /// Soft-deletes the file's override if it is live. GetOverrideAsync and GetOverridesAsync then
    /// stop returning it until the next UpsertOverrideAsync revives the row.
    /// </summary>
    public async Task SoftDeleteOverrideAsync(
        string databasePath, Guid fileId,
        CancellationToken ct = default)
    {
        // The UPDATE is guarded by is_deleted = 0, so an earlier deleted_utc is never moved
        // forward.
        await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async (writeCt) =>
        {
            await using var db = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
            await db.ExecuteAsync(
                """
                UPDATE image_release_overrides
                SET is_deleted = 1,
                    deleted_utc = @DeletedUtc,
                    updated_utc = @UpdatedUtc
                WHERE file_id = @FileId
                  AND is_deleted = 0
                """,
                new
                {
                    FileId = fileId.ToString(),
                    DeletedUtc = DateTime.UtcNow.ToString("O"),
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                }
            );
        }, ct);
    }

    // Private row types
    private sealed class PersonLinkRow
    {
        /// <summary>
        /// Row classes mirror the columns as SQLite returns them: ids and timestamps as text, the
        /// deleted flag as an integer. Dapper binds them by the AS aliases in the SELECTs, so
        /// renaming a property means changing those aliases too.
        /// </summary>
        public required string ImagePersonLinkId { get; init; }
        public required string FileId { get; init; }
        public required string PersonId { get; init; }
        public required string LinkRole { get; init; }
        public required string IdentifiabilityStatus { get; init; }
        public required string LinkState { get; init; }
        public required string ReleaseNeedOverride { get; init; }
        public string? Notes { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        /// <summary>
        /// Stored as an integer flag. Every read here filters on is_deleted = 0, so it is 0 in
        /// practice, and the mapper turns any nonzero value into true.
        /// </summary>
        public int IsDeleted { get; init; }
        /// <summary>
        /// Null for live rows, since the upserts write NULL for a live link and the mapper treats
        /// null or blank as no deletion time.
        /// </summary>
        public string? DeletedUtc { get; init; }
    }

    private sealed class PropertyLinkRow
    {
        /// <summary>
        /// Same shape as PersonLinkRow, with property_subject_id in place of person_id and
        /// property_role and visibility_status as the differing text columns.
        /// </summary>
        public required string ImagePropertyLinkId { get; init; }
        public required string FileId { get; init; }
        public required string PropertySubjectId { get; init; }
        public required string PropertyRole { get; init; }
        public required string VisibilityStatus { get; init; }
        public required string LinkState { get; init; }
        public required string ReleaseNeedOverride { get; init; }
        public string? Notes { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        /// <summary>
        /// Integer flag, converted to bool by MapPropertyLink.
        /// </summary>
        public int IsDeleted { get; init; }
        public string? DeletedUtc { get; init; }
    }

    private sealed class OverrideRow
    {
        /// <summary>
        /// Override columns. Only the id, file id, export mode and the created and updated times
        /// are required. The reason, notes and resolution fields may be NULL.
        /// </summary>
        public required string ImageReleaseOverrideId { get; init; }
        public required string FileId { get; init; }
        public required string ExportModeOverride { get; init; }
        public string? ManualReasonCode { get; init; }
        public string? Notes { get; init; }
        public string? ResolvedBy { get; init; }
        /// <summary>
        /// Nullable text. MapOverride treats null or whitespace as no resolution time.
        /// </summary>
        public string? ResolvedUtc { get; init; }
        public required string CreatedUtc { get; init; }
        public required string UpdatedUtc { get; init; }
        public int IsDeleted { get; init; }
        public string? DeletedUtc { get; init; }
    }

    /// <summary>
    /// Guid.Parse throws on malformed id text. DateTime.Parse reads the "O" text, and an "O" string
    /// ending in Z comes back as local time, so ToUniversalTime is needed to return it to UTC. A
    /// string with no offset is taken as local and shifted by the machine's offset. DeletedUtc
    /// stays null for null or blank text instead of failing to parse.
    /// </summary>
    private static ImageReleasePersonLinkRecord MapPersonLink(PersonLinkRow row) =>
        new()
        {
            ImagePersonLinkId = Guid.Parse(row.ImagePersonLinkId),
            FileId = Guid.Parse(row.FileId),
            PersonId = Guid.Parse(row.PersonId),
            LinkRole = row.LinkRole,
            IdentifiabilityStatus = row.IdentifiabilityStatus,
            LinkState = row.LinkState,
            ReleaseNeedOverride = row.ReleaseNeedOverride,
            Notes = row.Notes,
            CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
            UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
            IsDeleted = row.IsDeleted != 0,
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc)
                ? null
                : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };

    /// <summary>
    /// Same conversions as MapPersonLink. Guids are parsed, timestamps are parsed and normalized
    /// with ToUniversalTime, the integer flag becomes a bool, and blank DeletedUtc becomes null.
    /// </summary>
    private static ImageReleasePropertyLinkRecord MapPropertyLink(PropertyLinkRow row) =>
        new()
        {
            ImagePropertyLinkId = Guid.Parse(row.ImagePropertyLinkId),
            FileId = Guid.Parse(row.FileId),
            PropertySubjectId = Guid.Parse(row.PropertySubjectId),
            PropertyRole = row.PropertyRole,
            VisibilityStatus = row.VisibilityStatus,
            LinkState = row.LinkState,
            ReleaseNeedOverride = row.ReleaseNeedOverride,
            Notes = row.Notes,
            CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
            UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
            IsDeleted = row.IsDeleted != 0,
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc)
                ? null
                : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };

    /// <summary>
    /// ResolvedUtc and DeletedUtc are both optional and follow the same blank-means-null rule.
    /// CreatedUtc and UpdatedUtc are required and throw if their text cannot be parsed.
    /// </summary>
    private static ImageReleaseOverrideRecord MapOverride(OverrideRow row) =>
        new()
        {
            ImageReleaseOverrideId = Guid.Parse(row.ImageReleaseOverrideId),
            FileId = Guid.Parse(row.FileId),
            ExportModeOverride = row.ExportModeOverride,
            ManualReasonCode = row.ManualReasonCode,
            Notes = row.Notes,
            ResolvedBy = row.ResolvedBy,
            ResolvedUtc = string.IsNullOrWhiteSpace(row.ResolvedUtc)
                ? null
                : DateTime.Parse(row.ResolvedUtc).ToUniversalTime(),
            CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
            UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
            IsDeleted = row.IsDeleted != 0,
            DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc)
                ? null
                : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
        };
}

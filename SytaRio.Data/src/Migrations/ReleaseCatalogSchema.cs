/*
 * Defines per-catalog release tables that tie image files to persons, property subjects and
 * release documents, plus one override and one cached validation result per file. Rows are
 * soft-deleted through is_deleted and deleted_utc. None of these scripts declares a foreign key,
 * so SQLite does not check ids such as person_id or release_document_id against any table.
 */
namespace SytaRio.Data.Migrations;

public static class ReleaseCatalogSchema
{
    /// <summary>
    /// UNIQUE(file_id, person_id) covers soft-deleted rows too, so relinking a person to a file
    /// after a soft delete collides with the old row, which has to be revived rather than
    /// reinserted. Unset columns default to a confirmed primary_subject link that inherits its
    /// release need.
    /// </summary>
    public const string CreateReleaseImagePersonLinksTable = """
CREATE TABLE IF NOT EXISTS release_image_person_links (
    image_person_link_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL,
    person_id TEXT NOT NULL,
    link_role TEXT NOT NULL DEFAULT 'primary_subject',
    identifiability_status TEXT NOT NULL DEFAULT 'identifiable',
    link_state TEXT NOT NULL DEFAULT 'confirmed',
    release_need_override TEXT NOT NULL DEFAULT 'inherit',
    notes TEXT,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT,
    UNIQUE(file_id, person_id)
);
CREATE INDEX IF NOT EXISTS idx_release_image_person_links_file_id ON release_image_person_links(file_id);
CREATE INDEX IF NOT EXISTS idx_release_image_person_links_person_id ON release_image_person_links(person_id);
""";

    /// <summary>
    /// Mirrors the person links for property subjects, with the same uniqueness per (file_id,
    /// property_subject_id) across soft-deleted rows.
    /// </summary>
    public const string CreateReleaseImagePropertyLinksTable = """
CREATE TABLE IF NOT EXISTS release_image_property_links (
    image_property_link_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL,
    property_subject_id TEXT NOT NULL,
    property_role TEXT NOT NULL DEFAULT 'primary_property',
    visibility_status TEXT NOT NULL DEFAULT 'visible',
    link_state TEXT NOT NULL DEFAULT 'confirmed',
    release_need_override TEXT NOT NULL DEFAULT 'inherit',
    notes TEXT,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT,
    UNIQUE(file_id, property_subject_id)
);
CREATE INDEX IF NOT EXISTS idx_release_image_property_links_file_id ON release_image_property_links(file_id);
CREATE INDEX IF NOT EXISTS idx_release_image_property_links_property_id ON release_image_property_links(property_subject_id);
""";

    /// <summary>
    /// file_id is UNIQUE, giving at most one override row per file; export_mode_override defaults
    /// to 'inherit'.
    /// </summary>
    public const string CreateImageReleaseOverridesTable = """
CREATE TABLE IF NOT EXISTS image_release_overrides (
    image_release_override_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL UNIQUE,
    export_mode_override TEXT NOT NULL DEFAULT 'inherit',
    manual_reason_code TEXT,
    notes TEXT,
    resolved_by TEXT,
    resolved_utc TEXT,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT
);
CREATE INDEX IF NOT EXISTS idx_image_release_overrides_file_id ON image_release_overrides(file_id);
CREATE INDEX IF NOT EXISTS idx_image_release_overrides_mode ON image_release_overrides(export_mode_override);
""";

    public const string CreateReleaseAssignmentsTable = """
CREATE TABLE IF NOT EXISTS release_assignments (
    assignment_id TEXT PRIMARY KEY,
    release_document_id TEXT NOT NULL,
    coverage_scope_type TEXT NOT NULL DEFAULT 'image',
    coverage_status TEXT NOT NULL DEFAULT 'active',
    notes TEXT,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT
);
CREATE INDEX IF NOT EXISTS idx_release_assignments_document_id ON release_assignments(release_document_id);
CREATE INDEX IF NOT EXISTS idx_release_assignments_scope ON release_assignments(coverage_scope_type);
""";

    /// <summary>
    /// Uniqueness is per (file_id, release_document_id, inclusion_mode), so a file and document
    /// pair may appear once for each distinct inclusion mode. release_document_id is stored here as
    /// well as on the assignment and has its own index.
    /// </summary>
    public const string CreateReleaseAssignmentImagesTable = """
CREATE TABLE IF NOT EXISTS release_assignment_images (
    assignment_image_id TEXT PRIMARY KEY,
    assignment_id TEXT NOT NULL,
    file_id TEXT NOT NULL,
    release_document_id TEXT NOT NULL,
    inclusion_mode TEXT NOT NULL DEFAULT 'include',
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT,
    UNIQUE(file_id, release_document_id, inclusion_mode)
);
CREATE INDEX IF NOT EXISTS idx_release_assignment_images_assignment_id ON release_assignment_images(assignment_id);
CREATE INDEX IF NOT EXISTS idx_release_assignment_images_file_id ON release_assignment_images(file_id);
CREATE INDEX IF NOT EXISTS idx_release_assignment_images_document_id ON release_assignment_images(release_document_id);
""";

    /// <summary>
    /// One cached result per file, since file_id is UNIQUE. The profile defaults name the
    /// generic_commercial profile seeded in ReleaseGlobalSchema, and reasons_json defaults to an
    /// empty JSON array.
    /// </summary>
    public const string CreateImageReleaseValidationTable = """
CREATE TABLE IF NOT EXISTS image_release_validation (
    validation_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL UNIQUE,
    status_code TEXT NOT NULL,
    status_text TEXT NOT NULL,
    summary_text TEXT NOT NULL,
    info_text TEXT NOT NULL,
    validation_profile_code TEXT NOT NULL DEFAULT 'generic_commercial',
    validation_profile_name TEXT NOT NULL DEFAULT 'Generic Commercial Stock',
    commercial_readiness_code TEXT NOT NULL DEFAULT 'not_ready',
    commercial_readiness_text TEXT NOT NULL DEFAULT 'Not ready',
    reasons_json TEXT NOT NULL DEFAULT '[]',
    computed_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_image_release_validation_file_id ON image_release_validation(file_id);
CREATE INDEX IF NOT EXISTS idx_image_release_validation_status ON image_release_validation(status_code);
""";
}

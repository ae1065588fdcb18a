/*
 * Defines the SQLite schema shared across catalogs: release documents, the persons, property
 * subjects and groups they cover, a migration log and validation profiles. Documents reach
 * persons, properties and groups through three link tables, each with a unique index that blocks a
 * duplicate link. Consent metadata and guardians attach to documents and persons by foreign key.
 * Most tables soft-delete through is_deleted and deleted_utc. The profile script seeds four system
 * profiles, and the validation defaults in ReleaseCatalogSchema refer to one of them by code.
 */
namespace SytaRio.Data.Migrations;

public static class ReleaseGlobalSchema
{
    /// <summary>
    /// One row per applied migration id; the primary key makes recording the same id twice fail.
    /// </summary>
    public const string CreateSchemaMigrationsTable = """
CREATE TABLE IF NOT EXISTS schema_migrations (
    migration_id TEXT PRIMARY KEY,
    applied_utc TEXT NOT NULL
);
""";

    /// <summary>
    /// sha256 is UNIQUE across all rows, soft-deleted ones included, so importing identical file
    /// content again fails on insert instead of creating a second document. version_no starts at 1.
    /// replaced_by_document_id has no foreign key, so SQLite does not check the replacement link.
    /// page_count defaults to 0 and primary_preview_page to 1.
    /// </summary>
    public const string CreateReleaseDocumentsTable = """
CREATE TABLE IF NOT EXISTS release_documents (
    release_document_id TEXT PRIMARY KEY,
    release_kind TEXT NOT NULL,
    document_status TEXT NOT NULL,
    version_no INTEGER NOT NULL DEFAULT 1,
    replaced_by_document_id TEXT NULL,
    source_type TEXT NOT NULL,
    original_file_name TEXT NOT NULL,
    mime_type TEXT NOT NULL,
    file_extension TEXT NOT NULL,
    sha256 TEXT NOT NULL UNIQUE,
    file_size_bytes INTEGER NOT NULL,
    page_count INTEGER NOT NULL DEFAULT 0,
    primary_preview_page INTEGER NOT NULL DEFAULT 1,
    preview_state TEXT NOT NULL,
    source_path TEXT NULL,
    source_state TEXT NOT NULL,
    managed_rel_path TEXT NOT NULL,
    primary_preview_rel_path TEXT NULL,
    imported_utc TEXT NOT NULL,
    signed_utc TEXT NULL,
    effective_from_utc TEXT NULL,
    effective_to_utc TEXT NULL,
    issuer_notes TEXT NULL,
    parser_state TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    created_by TEXT NULL,
    updated_by TEXT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_release_documents_status ON release_documents(document_status);
CREATE INDEX IF NOT EXISTS idx_release_documents_kind ON release_documents(release_kind);
CREATE INDEX IF NOT EXISTS idx_release_documents_imported_utc ON release_documents(imported_utc);
CREATE INDEX IF NOT EXISTS idx_release_documents_source_state ON release_documents(source_state);
""";

    /// <summary>
    /// release_document_id is UNIQUE, allowing at most one metadata row per document. The presence
    /// flags default to 0 but, unlike the flags in LibrarySchema, have no CHECK, so values other
    /// than 0 and 1 are accepted. The foreign key has no ON DELETE action, so with foreign keys
    /// enforced, a document row that still has metadata cannot be deleted.
    /// </summary>
    public const string CreateReleaseConsentMetadataTable = """
CREATE TABLE IF NOT EXISTS release_consent_metadata (
    consent_metadata_id TEXT PRIMARY KEY,
    release_document_id TEXT NOT NULL UNIQUE,
    consent_scope TEXT NOT NULL,
    territory_scope TEXT NOT NULL,
    usage_restrictions_json TEXT NULL,
    signature_present INTEGER NOT NULL DEFAULT 0,
    date_present INTEGER NOT NULL DEFAULT 0,
    witness_present INTEGER NOT NULL DEFAULT 0,
    guardian_signature_present INTEGER NOT NULL DEFAULT 0,
    translator_present INTEGER NOT NULL DEFAULT 0,
    document_language TEXT NULL,
    completeness_state TEXT NOT NULL,
    notes TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    FOREIGN KEY (release_document_id) REFERENCES release_documents(release_document_id)
);
CREATE INDEX IF NOT EXISTS idx_release_consent_metadata_scope ON release_consent_metadata(consent_scope);
""";

    /// <summary>
    /// canonical_name is required and indexed for lookup; legal_name is optional.
    /// </summary>
    public const string CreateReleasePersonsTable = """
CREATE TABLE IF NOT EXISTS release_persons (
    person_id TEXT PRIMARY KEY,
    canonical_name TEXT NOT NULL,
    legal_name TEXT NULL,
    age_category TEXT NOT NULL,
    identity_status TEXT NOT NULL,
    notes TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    created_by TEXT NULL,
    updated_by TEXT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_release_persons_canonical_name ON release_persons(canonical_name);
CREATE INDEX IF NOT EXISTS idx_release_persons_identity_status ON release_persons(identity_status);
""";

    /// <summary>
    /// is_primary defaults to 1 and no constraint limits a person to one primary guardian, so
    /// adding a second guardian without setting is_primary leaves two primaries.
    /// </summary>
    public const string CreateGuardianInfosTable = """
CREATE TABLE IF NOT EXISTS guardian_infos (
    guardian_id TEXT PRIMARY KEY,
    person_id TEXT NOT NULL,
    guardian_name TEXT NOT NULL,
    relationship_type TEXT NOT NULL,
    contact_email TEXT NULL,
    contact_phone TEXT NULL,
    is_primary INTEGER NOT NULL DEFAULT 1,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT NULL,
    FOREIGN KEY (person_id) REFERENCES release_persons(person_id)
);
CREATE INDEX IF NOT EXISTS idx_guardian_infos_person_id ON guardian_infos(person_id);
""";

    /// <summary>
    /// default_release_requirement is NOT NULL with no default, so every insert must supply it.
    /// </summary>
    public const string CreatePropertySubjectsTable = """
CREATE TABLE IF NOT EXISTS property_subjects (
    property_subject_id TEXT PRIMARY KEY,
    display_name TEXT NOT NULL,
    subject_kind TEXT NOT NULL,
    owner_display_name TEXT NULL,
    location_hint TEXT NULL,
    identity_status TEXT NOT NULL,
    default_release_requirement TEXT NOT NULL,
    notes TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    created_by TEXT NULL,
    updated_by TEXT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_property_subjects_display_name ON property_subjects(display_name);
CREATE INDEX IF NOT EXISTS idx_property_subjects_subject_kind ON property_subjects(subject_kind);
""";

    public const string CreateReleaseGroupsTable = """
CREATE TABLE IF NOT EXISTS release_groups (
    group_id TEXT PRIMARY KEY,
    display_name TEXT NOT NULL,
    group_kind TEXT NOT NULL,
    notes TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_release_groups_display_name ON release_groups(display_name);
""";

    /// <summary>
    /// The unique (group_id, person_id) index stops a person joining the same group twice. Members
    /// have no soft-delete columns, so removing a member means deleting the row.
    /// </summary>
    public const string CreateReleaseGroupMembersTable = """
CREATE TABLE IF NOT EXISTS release_group_members (
    group_member_id TEXT PRIMARY KEY,
    group_id TEXT NOT NULL,
    person_id TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    FOREIGN KEY (group_id) REFERENCES release_groups(group_id),
    FOREIGN KEY (person_id) REFERENCES release_persons(person_id)
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_release_group_members_group_person ON release_group_members(group_id, person_id);
CREATE INDEX IF NOT EXISTS idx_release_group_members_person_id ON release_group_members(person_id);
""";

    /// <summary>
    /// Uniqueness includes link_role, so a person can be linked to one document under several roles
    /// but only once per role; link_role defaults to 'covered_subject'.
    /// </summary>
    public const string CreateReleaseDocumentPersonsTable = """
CREATE TABLE IF NOT EXISTS release_document_persons (
    document_person_link_id TEXT PRIMARY KEY,
    release_document_id TEXT NOT NULL,
    person_id TEXT NOT NULL,
    link_role TEXT NOT NULL DEFAULT 'covered_subject',
    created_utc TEXT NOT NULL,
    FOREIGN KEY (release_document_id) REFERENCES release_documents(release_document_id),
    FOREIGN KEY (person_id) REFERENCES release_persons(person_id)
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_release_document_persons_doc_person_role ON release_document_persons(release_document_id, person_id, link_role);
CREATE INDEX IF NOT EXISTS idx_release_document_persons_person_id ON release_document_persons(person_id);
""";

    /// <summary>
    /// Same rule as the person links, keyed on property_subject_id.
    /// </summary>
    public const string CreateReleaseDocumentPropertiesTable = """
CREATE TABLE IF NOT EXISTS release_document_properties (
    document_property_link_id TEXT PRIMARY KEY,
    release_document_id TEXT NOT NULL,
    property_subject_id TEXT NOT NULL,
    link_role TEXT NOT NULL DEFAULT 'covered_subject',
    created_utc TEXT NOT NULL,
    FOREIGN KEY (release_document_id) REFERENCES release_documents(release_document_id),
    FOREIGN KEY (property_subject_id) REFERENCES property_subjects(property_subject_id)
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_release_document_properties_doc_property_role ON release_document_properties(release_document_id, property_subject_id, link_role);
CREATE INDEX IF NOT EXISTS idx_release_document_properties_property_id ON release_document_properties(property_subject_id);
""";

    /// <summary>
    /// Group links carry no role, so each (document, group) pair occurs at most once.
    /// </summary>
    public const string CreateReleaseDocumentGroupsTable = """
CREATE TABLE IF NOT EXISTS release_document_groups (
    document_group_link_id TEXT PRIMARY KEY,
    release_document_id TEXT NOT NULL,
    group_id TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    FOREIGN KEY (release_document_id) REFERENCES release_documents(release_document_id),
    FOREIGN KEY (group_id) REFERENCES release_groups(group_id)
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_release_document_groups_doc_group ON release_document_groups(release_document_id, group_id);
CREATE INDEX IF NOT EXISTS idx_release_document_groups_group_id ON release_document_groups(group_id);
""";

    /// <summary>
    /// INSERT OR IGNORE seeds four system profiles with fixed ids. On a later run, any row whose id
    /// or profile_code already exists is skipped, so edits to a seeded profile survive and changes
    /// to this seed text do not reach existing databases. Among the seeded rows, only
    /// generic_commercial has is_default = 1. In rules_json, the second and third rows require
    /// explicit subject bindings, and the third also treats a missing guardian as required_missing.
    /// editorial_only maps every missing case to editorial_only and sets allowEditorialFallback to
    /// true.
    /// </summary>
    public const string CreateValidationProfilesTable = """
CREATE TABLE IF NOT EXISTS validation_profiles (
    validation_profile_id TEXT PRIMARY KEY,
    profile_code TEXT NOT NULL UNIQUE,
    display_name TEXT NOT NULL,
    profile_kind TEXT NOT NULL,
    is_system INTEGER NOT NULL DEFAULT 1,
    is_default INTEGER NOT NULL DEFAULT 0,
    rules_json TEXT NOT NULL,
    version INTEGER NOT NULL DEFAULT 1,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_validation_profiles_kind ON validation_profiles(profile_kind);
CREATE INDEX IF NOT EXISTS idx_validation_profiles_default ON validation_profiles(is_default);

INSERT OR IGNORE INTO validation_profiles (
    validation_profile_id, profile_code, display_name, profile_kind,
    is_system, is_default, rules_json, version, created_utc, updated_utc, is_deleted)
VALUES
('19c2fcb3-4f8b-4a79-88ce-7fa0ed0ef101', 'generic_commercial', 'Generic Commercial Stock', 'generic_commercial', 1, 1, '{"missingCoverageStatus":"required_missing","unresolvedLinksStatus":"review_needed","guardianMissingStatus":"review_needed","assignedWithoutSubjectBindingsStatus":"attached","requireExplicitSubjectBindings":false,"allowEditorialFallback":false}', 1, '2026-04-12T00:00:00.0000000Z', '2026-04-12T00:00:00.0000000Z', 0),
('f12f5d80-b0bf-46a4-8d0f-a8cb734d0102', 'adobe_like', 'Adobe-like', 'adobe_like', 1, 0, '{"missingCoverageStatus":"required_missing","unresolvedLinksStatus":"review_needed","guardianMissingStatus":"review_needed","assignedWithoutSubjectBindingsStatus":"review_needed","requireExplicitSubjectBindings":true,"allowEditorialFallback":false}', 1, '2026-04-12T00:00:00.0000000Z', '2026-04-12T00:00:00.0000000Z', 0),
('9bd9bbf8-f6b7-4a57-8c61-79b2c50f0103', 'shutterstock_like', 'Shutterstock-like', 'shutterstock_like', 1, 0, '{"missingCoverageStatus":"required_missing","unresolvedLinksStatus":"review_needed","guardianMissingStatus":"required_missing","assignedWithoutSubjectBindingsStatus":"review_needed","requireExplicitSubjectBindings":true,"allowEditorialFallback":false}', 1, '2026-04-12T00:00:00.0000000Z', '2026-04-12T00:00:00.0000000Z', 0),
('a824af15-a0d6-4f60-a691-fd5372470104', 'editorial_only', 'Editorial-only', 'editorial_only', 1, 0, '{"missingCoverageStatus":"editorial_only","unresolvedLinksStatus":"editorial_only","guardianMissingStatus":"editorial_only","assignedWithoutSubjectBindingsStatus":"attached","requireExplicitSubjectBindings":false,"allowEditorialFallback":true}', 1, '2026-04-12T00:00:00.0000000Z', '2026-04-12T00:00:00.0000000Z', 0);
""";
}

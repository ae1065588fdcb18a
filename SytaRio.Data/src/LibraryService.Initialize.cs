/*
 * Creates or upgrades the schemas of four SQLite databases: the catalog registry, the shared
 * settings database, the search database and the user settings database. InitializeAsync handles
 * them one after another. Each stage passes the database path and a callback to
 * SqliteWriteCoordinator.RunSerializedAsync; the callback opens a connection with
 * OpenConfiguredConnectionAsync and runs DDL written with IF NOT EXISTS, WHERE NOT EXISTS or OR
 * IGNORE, so a rerun creates nothing twice. Columns that an existing table may lack are then added
 * through EnsureColumnExistsAsync or EnsureSearchMetaColumnsAsync. When the shared and user
 * settings paths match ignoring case, the user tables go into that same file and app_settings is
 * declared only once.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Exceptions;
using SytaRio.Data.Connection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

public sealed partial class LibraryService : ILibraryService
{
    /// <summary>
    /// Each stage is awaited before the next starts, so an exception or cancellation in one stage
    /// leaves the later databases untouched. The caller's ct goes to every RunSerializedAsync call,
    /// and each callback uses the writeCt it receives for its own commands. The DDL here creates
    /// nothing twice and re-inserts no seed rows, so the method can run on every start against
    /// databases that already hold data.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Stage one is the catalog registry at _catalogRegistryPath. It has to finish before the
        // settings and search stages begin, because the awaits run in sequence.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _catalogRegistryPath,
            async writeCt =>
            {
                // The connection is scoped to the callback by await using, so it is disposed when
                // the callback returns or throws. No connection is shared between stages.
                await using SqliteConnection connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_catalogRegistryPath, writeCt);

                // The braces limit the command's lifetime to the catalogs script and the column
                // and index steps that follow it. The connection stays open until the callback
                // ends.
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    // catalogs maps a catalog_id to its folder and database file, and last_scan
                    // may be null. The folder_path index is not unique, so the schema itself
                    // allows two catalogs with the same folder. CREATE TABLE IF NOT EXISTS never
                    // alters an existing table, so editing a column here changes only newly
                    // created databases.
                    command.CommandText = """
                        CREATE TABLE IF NOT EXISTS catalogs (
                            catalog_id TEXT PRIMARY KEY,
                            folder_path TEXT NOT NULL,
                            db_path TEXT NOT NULL,
                            last_scan TEXT
                        );
                        CREATE INDEX IF NOT EXISTS idx_catalogs_folder_path ON catalogs(folder_path);
                        """;
                    // Microsoft.Data.Sqlite runs each statement of a multi-statement CommandText
                    // in turn. The table and the folder_path index exist once this returns.
                    await command.ExecuteNonQueryAsync(writeCt);
                    // volume_id does not appear in the CREATE TABLE above, so every catalogs table
                    // gets the column only through this call. It must run before the index on the
                    // columns is created.
                    await EnsureColumnExistsAsync(connection, "catalogs", "volume_id", "TEXT", writeCt);
                    // volume_relative_path is likewise absent from the CREATE TABLE, and it is the
                    // second column of the composite index created next.
                    await EnsureColumnExistsAsync(connection, "catalogs", "volume_relative_path", "TEXT", writeCt);
                    // SQLite rejects an index that names a missing column, so this statement must
                    // follow both EnsureColumnExistsAsync calls. With volume_id leading the index,
                    // it serves lookups by volume alone or by volume and relative path together.
                    await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_catalogs_volume ON catalogs(volume_id, volume_relative_path)");
                    // CreateCatalogMovesTable runs last on the same connection, after catalogs and
                    // its columns are in place.
                    await connection.ExecuteAsync(CreateCatalogMovesTable);
                }
            },
            ct);

        // Stage two builds the shared settings database at _sharedSettingsDatabasePath. It runs
        // only after the registry stage has completed without throwing.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _sharedSettingsDatabasePath,
            async writeCt =>
            {
                // This is a separate connection for the shared settings file, opened the same way
                // as the registry connection and disposed when this callback ends.
                await using SqliteConnection connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_sharedSettingsDatabasePath, writeCt);

                // The script below creates the settings, search-state, discovery, attribution,
                // idle-index map, migration, release and validation tables in one command. Each
                // statement is written so it can repeat: a second pass finds every table and index
                // present, inserts no new singleton or seed rows, and the DELETE statements find
                // nothing to remove.
                await using (SqliteCommand settingsCmd = connection.CreateCommand())
                {
                    // search_rebuild_state and discovery_state are kept to one row each. The
                    // INSERT adds a default row only when the table is empty, and the DELETE then
                    // drops every row but the first one returned by SELECT rowid LIMIT 1. For
                    // example, with three rows present the insert adds none and the delete removes
                    // two. That query has no ORDER BY, so SQLite picks which row survives. Because
                    // attribution_items cascades from attribution_jobs, deleting a job removes its
                    // items, but only when SQLite foreign-key enforcement is on for the
                    // connection.
                    settingsCmd.CommandText = """
                        CREATE TABLE IF NOT EXISTS app_settings (
                            setting_key TEXT PRIMARY KEY,
                            setting_value TEXT
                        );
                        CREATE TABLE IF NOT EXISTS catalog_search_state (
                            catalog_id TEXT PRIMARY KEY,
                            search_index_version INTEGER NOT NULL,
                            search_index_state TEXT NOT NULL,
                            last_built_utc TEXT NULL
                        );
                        CREATE INDEX IF NOT EXISTS idx_catalog_search_state_state ON catalog_search_state(search_index_state);
                        CREATE TABLE IF NOT EXISTS search_rebuild_state (
                            rebuild_all_active INTEGER NOT NULL DEFAULT 0 CHECK (rebuild_all_active IN (0, 1)),
                            started_utc TEXT NULL
                        );
                        INSERT INTO search_rebuild_state (rebuild_all_active, started_utc)
                        SELECT 0, NULL
                        WHERE NOT EXISTS (SELECT 1 FROM search_rebuild_state);
                        DELETE FROM search_rebuild_state
                        WHERE rowid NOT IN (SELECT rowid FROM search_rebuild_state LIMIT 1);
                        CREATE TABLE IF NOT EXISTS discovery_state (
                            last_run_utc TEXT NULL,
                            current_path TEXT NULL,
                            serialized_queue TEXT NULL,
                            is_running INTEGER NOT NULL DEFAULT 0 CHECK (is_running IN (0, 1))
                        );
                        INSERT INTO discovery_state (last_run_utc, current_path, serialized_queue, is_running)
                        SELECT NULL, NULL, '[]', 0
                        WHERE NOT EXISTS (SELECT 1 FROM discovery_state);
                        DELETE FROM discovery_state
                        WHERE rowid NOT IN (SELECT rowid FROM discovery_state LIMIT 1);
                        CREATE TABLE IF NOT EXISTS excluded_folders (
                            path TEXT PRIMARY KEY,
                            created_utc TEXT NOT NULL
                        );
                        CREATE INDEX IF NOT EXISTS idx_excluded_folders_created_utc ON excluded_folders(created_utc);
                        CREATE TABLE IF NOT EXISTS attribution_jobs (
                            job_id TEXT PRIMARY KEY,
                            mode TEXT NOT NULL,
                            settings_json TEXT NOT NULL,
                            status TEXT NOT NULL,
                            created_at_utc TEXT NOT NULL,
                            updated_at_utc TEXT NULL,
                            started_at_utc TEXT NULL,
                            completed_at_utc TEXT NULL,
                            error_message TEXT NULL,
                            target_count INTEGER NOT NULL DEFAULT 40,
                            requires_moderation INTEGER NOT NULL DEFAULT 1 CHECK (requires_moderation IN (0, 1)),
                            user_hint TEXT NULL,
                            style_id TEXT NULL,
                            ai_mode TEXT NOT NULL DEFAULT 'Balanced',
                            image_count INTEGER NOT NULL DEFAULT 0
                        );
                        CREATE INDEX IF NOT EXISTS idx_attribution_jobs_status ON attribution_jobs(status);
                        CREATE INDEX IF NOT EXISTS idx_attribution_jobs_created_at_utc ON attribution_jobs(created_at_utc);
                        CREATE TABLE IF NOT EXISTS attribution_items (
                            item_id TEXT PRIMARY KEY,
                            job_id TEXT NOT NULL,
                            file_id TEXT NOT NULL,
                            catalog_id TEXT NOT NULL,
                            catalog_folder_path TEXT NOT NULL,
                            catalog_db_path TEXT NOT NULL,
                            file_path TEXT NOT NULL,
                            relative_path TEXT NOT NULL,
                            queue_order INTEGER NOT NULL,
                            status TEXT NOT NULL,
                            result_json TEXT NULL,
                            ai_result_json TEXT NULL,
                            error TEXT NULL,
                            created_at_utc TEXT NOT NULL,
                            updated_at_utc TEXT NULL,
                            started_at_utc TEXT NULL,
                            completed_at_utc TEXT NULL,
                            confidence TEXT NULL,
                            requires_review INTEGER NOT NULL DEFAULT 0 CHECK (requires_review IN (0, 1)),
                            FOREIGN KEY (job_id) REFERENCES attribution_jobs(job_id) ON DELETE CASCADE
                        );
                        CREATE INDEX IF NOT EXISTS idx_attribution_items_job_id ON attribution_items(job_id);
                        CREATE INDEX IF NOT EXISTS idx_attribution_items_status ON attribution_items(status);
                        CREATE INDEX IF NOT EXISTS idx_attribution_items_job_status ON attribution_items(job_id, status);
                        CREATE INDEX IF NOT EXISTS idx_attribution_items_queue_order ON attribution_items(job_id, queue_order);
                        CREATE TABLE IF NOT EXISTS idle_index_device_maps (
                            device_key TEXT PRIMARY KEY,
                            root_path TEXT NOT NULL,
                            drive_type TEXT NOT NULL,
                            state TEXT NOT NULL,
                            last_seen_utc TEXT,
                            last_map_started_utc TEXT,
                            last_map_completed_utc TEXT,
                            map_expiry_utc TEXT,
                            last_completed_path TEXT,
                            current_generation_id TEXT,
                            frontier_json TEXT,
                            last_error TEXT
                        );
                        CREATE INDEX IF NOT EXISTS idx_idle_index_device_maps_root_path ON idle_index_device_maps(root_path);
                        CREATE TABLE IF NOT EXISTS idle_index_folder_maps (
                            folder_path TEXT PRIMARY KEY,
                            device_key TEXT NOT NULL,
                            parent_path TEXT,
                            state TEXT NOT NULL,
                            last_seen_utc TEXT,
                            last_index_check_utc TEXT,
                            next_probe_utc TEXT,
                            image_file_count INTEGER NOT NULL DEFAULT 0,
                            other_file_count INTEGER NOT NULL DEFAULT 0,
                            subfolder_count INTEGER NOT NULL DEFAULT 0,
                            has_catalog INTEGER NOT NULL DEFAULT 0,
                            generation_id TEXT,
                            last_error TEXT
                        );
                        CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_device_key ON idle_index_folder_maps(device_key);
                        CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_next_probe_utc ON idle_index_folder_maps(next_probe_utc);
                        CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_due_candidates ON idle_index_folder_maps(next_probe_utc)
                            WHERE has_catalog = 1 OR state = 'Candidate';
                        CREATE TABLE IF NOT EXISTS schema_migrations (
                            migration_id TEXT PRIMARY KEY,
                            applied_utc TEXT NOT NULL
                        );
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
                    // Running the batch also enforces several rules. release_documents.sha256 is
                    // UNIQUE, so a second document with the same hash fails to insert.
                    // release_consent_metadata allows one row per document. Link tables reject
                    // duplicate document/person/role, document/property/role, document/group and
                    // group/person pairs. The partial index on idle_index_folder_maps is used only
                    // by queries whose WHERE clause implies has_catalog = 1 OR state =
                    // 'Candidate'. INSERT OR IGNORE seeds four system validation profiles under
                    // fixed ids. On later runs the primary key or the unique profile_code makes
                    // them no-ops, so edited seed rows are not overwritten, and only the first
                    // seed row has is_default = 1.
                    await settingsCmd.ExecuteNonQueryAsync(writeCt);
                }
            },
            ct);

        // Stage three builds the search database at _searchDatabasePath. It starts only after the
        // shared settings script has run.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _searchDatabasePath,
            async writeCt =>
            {
                // This is a third, independent connection that opens the search file and is
                // disposed at the end of this callback.
                await using SqliteConnection connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_searchDatabasePath, writeCt);

                // In search_meta, file_id is the primary key and catalog_id, path and names are
                // required. Through SQLite's leftmost-prefix rule, the composite index on
                // catalog_id, release_status and date_taken also serves filters on catalog_id
                // alone or on catalog_id with release_status.
                await using (SqliteCommand searchCmd = connection.CreateCommand())
                {
                    // search_fts is tied to search_meta by rowid, which search_meta has implicitly
                    // because its key is TEXT. The insert trigger gives each new row an FTS row
                    // with the same rowid and empty keywords and description. The update trigger
                    // fires only when file_id or filename changes and leaves keywords and
                    // description as they are. The delete trigger removes the matching FTS row, so
                    // search_meta and search_fts stay one-to-one through these triggers.
                    searchCmd.CommandText = """
                        CREATE TABLE IF NOT EXISTS search_meta (
                            file_id TEXT PRIMARY KEY,
                            catalog_id TEXT NOT NULL,
                            path TEXT NOT NULL,
                            relative_path TEXT NOT NULL,
                            filename TEXT NOT NULL,
                            date_taken TEXT NULL,
                            file_type TEXT NULL,
                            release_status TEXT NULL,
                            camera_model TEXT NULL,
                            lens_model TEXT NULL,
                            iso INTEGER NULL,
                            thumbnail_guid TEXT NULL,
                            thumbnail_hash TEXT NULL,
                            thumbnail_modified TEXT NULL
                        );
                        CREATE INDEX IF NOT EXISTS idx_search_meta_catalog_id ON search_meta(catalog_id);
                        CREATE INDEX IF NOT EXISTS idx_search_meta_release_status ON search_meta(release_status);
                        CREATE INDEX IF NOT EXISTS idx_search_meta_date_taken ON search_meta(date_taken);
                        CREATE INDEX IF NOT EXISTS idx_search_meta_catalog_release_date ON search_meta(catalog_id, release_status, date_taken);
                        CREATE VIRTUAL TABLE IF NOT EXISTS search_fts USING fts5(
                            file_id UNINDEXED,
                            filename,
                            keywords,
                            description,
                            tokenize = 'unicode61 remove_diacritics 2'
                        );
                        CREATE TRIGGER IF NOT EXISTS trg_search_meta_ai
                        AFTER INSERT ON search_meta
                        BEGIN
                            INSERT INTO search_fts (rowid, file_id, filename, keywords, description)
                            VALUES (new.rowid, new.file_id, new.filename, '', '');
                        END;

                        CREATE TRIGGER IF NOT EXISTS trg_search_meta_au
                        AFTER UPDATE OF file_id, filename ON search_meta
                        BEGIN
                            UPDATE search_fts
                            SET file_id = new.file_id,
                                filename = new.filename
                            WHERE rowid = old.rowid;
                        END;

                        CREATE TRIGGER IF NOT EXISTS trg_search_meta_ad
                        AFTER DELETE ON search_meta
                        BEGIN
                            DELETE FROM search_fts
                            WHERE rowid = old.rowid;
                        END;
                        """;
                    // The FTS5 tokenizer is fixed when search_fts is first created. unicode61 with
                    // remove_diacritics 2 folds case and strips accents, so a search for cafe also
                    // matches café. Because the table is created with IF NOT EXISTS, changing the
                    // tokenize option here has no effect on an existing search database.
                    await searchCmd.ExecuteNonQueryAsync(writeCt);
                    // This call runs after the batch, so search_meta already exists when its
                    // columns are checked. It uses the same connection and writeCt as the script.
                    await EnsureSearchMetaColumnsAsync(connection, writeCt).ConfigureAwait(false);
                }
            },
            ct);

        // The settings paths are compared ordinal and case-insensitive. For example,
        // C:\Data\settings.db and c:\data\settings.db count as the same file and take the else
        // branch, where the app_settings table created in stage two is not declared again.
        if (!string.Equals(_sharedSettingsDatabasePath, _userSettingsDatabasePath, StringComparison.OrdinalIgnoreCase))
        {
            // If the paths differ, the user settings file gets its own app_settings table along
            // with the platform, lease and safe-write tables.
            await SqliteWriteCoordinator.RunSerializedAsync(
                _userSettingsDatabasePath,
                async writeCt =>
                {
                    // This connection opens the separate user settings file and is disposed when
                    // this callback completes or throws.
                    await using SqliteConnection connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_userSettingsDatabasePath, writeCt);

                    // The command wraps the user settings script and the column step that follows
                    // it. Both run before the connection is released.
                    await using (SqliteCommand settingsCmd = connection.CreateCommand())
                    {
                        // The unique index on stock_platforms uses COLLATE NOCASE, so two
                        // platforms whose display names differ only in ASCII letter case collide.
                        // That applies even to soft-deleted rows, because the index ignores
                        // is_deleted. safe_write_rules.enabled is limited to 0 or 1 by its CHECK,
                        // and operation_leases keeps a process id and heartbeat per operation_id.
                        settingsCmd.CommandText = """
                            CREATE TABLE IF NOT EXISTS app_settings (
                                setting_key TEXT PRIMARY KEY,
                                setting_value TEXT
                            );
                            CREATE TABLE IF NOT EXISTS stock_platforms (
                                stock_platform_id TEXT PRIMARY KEY,
                                display_name TEXT NOT NULL,
                                public_portfolio_url TEXT NULL,
                                created_utc TEXT NOT NULL,
                                updated_utc TEXT NOT NULL,
                                is_deleted INTEGER NOT NULL DEFAULT 0,
                                deleted_utc TEXT NULL
                            );
                            CREATE UNIQUE INDEX IF NOT EXISTS idx_stock_platforms_display_name_unique ON stock_platforms(display_name COLLATE NOCASE);
                            CREATE INDEX IF NOT EXISTS idx_stock_platforms_is_deleted ON stock_platforms(is_deleted);
                            CREATE TABLE IF NOT EXISTS operation_leases (
                                operation_id TEXT PRIMARY KEY,
                                catalog_folder_path TEXT NOT NULL,
                                journal_db_path TEXT NOT NULL,
                                kind TEXT NOT NULL,
                                status TEXT NOT NULL,
                                process_id INTEGER NOT NULL,
                                opened_at_utc TEXT NOT NULL,
                                heartbeat_at_utc TEXT NOT NULL
                            );
                            CREATE INDEX IF NOT EXISTS idx_operation_leases_status ON operation_leases(status);
                            CREATE TABLE IF NOT EXISTS safe_write_rules (
                                path TEXT PRIMARY KEY,
                                enabled INTEGER NOT NULL DEFAULT 0 CHECK (enabled IN (0, 1)),
                                volume_stable_id TEXT,
                                created_utc TEXT NOT NULL
                            );
                            CREATE INDEX IF NOT EXISTS idx_safe_write_rules_volume_stable_id ON safe_write_rules(volume_stable_id);
                            """;
                        // This executes every statement in the batch, in order, on the user
                        // settings connection.
                        await settingsCmd.ExecuteNonQueryAsync(writeCt);
                        // public_portfolio_url is already in the CREATE TABLE, but CREATE TABLE IF
                        // NOT EXISTS leaves an existing stock_platforms table as it is. A table
                        // without the column therefore gets it only through this call.
                        await EnsureColumnExistsAsync(connection, "stock_platforms", "public_portfolio_url", "TEXT", writeCt);
                    }
                },
                ct);
        }
        else
        {
            // Here the user settings path names the shared settings file, so this callback adds
            // the user tables to the database that stage two just built.
            await SqliteWriteCoordinator.RunSerializedAsync(
                _userSettingsDatabasePath,
                async writeCt =>
                {
                    // This opens a new connection to the same file that stage two used. That
                    // earlier connection was already disposed when its callback returned.
                    await using SqliteConnection connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_userSettingsDatabasePath, writeCt);

                    // The scope matches the other branch: the script runs first, then the column
                    // check, on this connection.
                    await using (SqliteCommand settingsCmd = connection.CreateCommand())
                    {
                        // This script is identical to the separate-file script except that it
                        // omits app_settings, which stage two has already created in this file.
                        // Edits to stock_platforms, operation_leases or safe_write_rules have to
                        // be made in both scripts to keep the two layouts the same.
                        settingsCmd.CommandText = """
                            CREATE TABLE IF NOT EXISTS stock_platforms (
                                stock_platform_id TEXT PRIMARY KEY,
                                display_name TEXT NOT NULL,
                                public_portfolio_url TEXT NULL,
                                created_utc TEXT NOT NULL,
                                updated_utc TEXT NOT NULL,
                                is_deleted INTEGER NOT NULL DEFAULT 0,
                                deleted_utc TEXT NULL
                            );
                            CREATE UNIQUE INDEX IF NOT EXISTS idx_stock_platforms_display_name_unique ON stock_platforms(display_name COLLATE NOCASE);
                            CREATE INDEX IF NOT EXISTS idx_stock_platforms_is_deleted ON stock_platforms(is_deleted);
                            CREATE TABLE IF NOT EXISTS operation_leases (
                                operation_id TEXT PRIMARY KEY,
                                catalog_folder_path TEXT NOT NULL,
                                journal_db_path TEXT NOT NULL,
                                kind TEXT NOT NULL,
                                status TEXT NOT NULL,
                                process_id INTEGER NOT NULL,
                                opened_at_utc TEXT NOT NULL,
                                heartbeat_at_utc TEXT NOT NULL
                            );
                            CREATE INDEX IF NOT EXISTS idx_operation_leases_status ON operation_leases(status);
                            CREATE TABLE IF NOT EXISTS safe_write_rules (
                                path TEXT PRIMARY KEY,
                                enabled INTEGER NOT NULL DEFAULT 0 CHECK (enabled IN (0, 1)),
                                volume_stable_id TEXT,
                                created_utc TEXT NOT NULL
                            );
                            CREATE INDEX IF NOT EXISTS idx_safe_write_rules_volume_stable_id ON safe_write_rules(volume_stable_id);
                            """;
                        // This runs the user-table statements against the shared settings file.
                        await settingsCmd.ExecuteNonQueryAsync(writeCt);
                        // As in the other branch, this adds public_portfolio_url to a
                        // stock_platforms table that already existed without it.
                        await EnsureColumnExistsAsync(connection, "stock_platforms", "public_portfolio_url", "TEXT", writeCt);
                    }
                },
                ct);
        }

    }
}

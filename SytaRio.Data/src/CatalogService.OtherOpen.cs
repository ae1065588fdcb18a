/*
 * Opens a folder as the active catalog. It first closes whatever catalog was open, then uses a
 * media probe to decide whether the folder gets a database at all. If it does, it registers the
 * folder, opens its SQLite file, brings the schema up to date and publishes a new CatalogState.
 * All of this runs while holding folder access for both the new folder and the previous one, and
 * each stage is timed into the log. The schema steps keep a fixed order: tables first, then added
 * columns, then the indexes on those columns, then backfills, then path dedupe ahead of the unique
 * index, and the file counts last.
 */
using System.Diagnostics;
using Dapper;
using SytaRio.Core.Abstractions;
using SytaRio.Core.Core;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Query;
using SytaRio.Data.Connection;
using SytaRio.Data.Crypto;
using SytaRio.Data.Identity;
using SytaRio.Data.Query;
using SytaRio.Data.Repositories;
using SytaRio.Data.Storage;
using SytaRio.Metadata;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// Both return paths hand back the state they have just stored in Current, and both raise
    /// CurrentChanged first. A missing directory, or a database that will not open or configure,
    /// ends in an exception instead. By then the previous catalog has already been closed, and no
    /// new state has been published.
    /// </summary>
    public async Task<CatalogState?> OpenCatalogAsync(
        string folderPath,
        CancellationToken ct)
    {
        var previous = Current;
        // When a catalog is already open, its folder is requested alongside the new one, so access
        // to both is held before CloseCoreAsync runs. With nothing open, only the new path is
        // requested.
        IEnumerable<string> folders = previous is null
            ? [folderPath]
            : [folderPath, previous.FolderPath];

        // The await using releases the folder access when the method leaves, whether it returns or
        // throws. So the close, the schema work and the event raising all happen while the access
        // is held.
        await using var folderAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(folders, ct)
            .ConfigureAwait(false);

        _logger.LogInformation("[OPEN CALL] Path={path}", folderPath);
        // Both markers start at the same timestamp, so the first logged step reports equal step
        // and total times.
        var openStartedAt = Stopwatch.GetTimestamp();
        var lastOpenStepAt = openStartedAt;

        // Each call logs the time since the previous call and the time since the open began, then
        // moves lastOpenStepAt forward. Example: steps finishing 40 ms and 95 ms after the start
        // log 40/40 and then 55/95. The local function captures lastOpenStepAt, so the update is
        // seen by the next call.
        void LogOpenStep(string step)
        {
            var now = Stopwatch.GetTimestamp();
            var elapsed = Stopwatch.GetElapsedTime(lastOpenStepAt, now);
            var total = Stopwatch.GetElapsedTime(openStartedAt, now);
            _logger.LogInformation(
                "[DB METRICS] STEP {step} in {step_ms} ms TOTAL {total_ms} ms",
                step,
                elapsed.TotalMilliseconds,
                total.TotalMilliseconds);
            lastOpenStepAt = now;
        }

        // The previous catalog is closed before the folder is checked or probed. A bad path
        // therefore still leaves no catalog open.
        await CloseCoreAsync(false, ct)
            .ConfigureAwait(false);
        LogOpenStep("close-previous");

        // The existence check comes after the close, so a missing directory throws with the
        // previous catalog already closed and Current not replaced here.
        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException(
                "Directory not found: " + folderPath);
        }

        var folderState = await ProbeFolderMediaAsync(folderPath, ct)
            .ConfigureAwait(false);
        LogOpenStep("probe-folder-media");
        // Every probe result other than Media gets a placeholder catalog with no database. Only
        // the Empty result additionally starts the thumbnail sync. No connection is opened on this
        // path.
        if (folderState != FolderMediaState.Media)
        {
            if (folderState == FolderMediaState.Empty)
            {
                // The sync runs on the thread pool and is not awaited, so this method returns
                // while it may still be running. Because the token is also passed to Task.Run, a
                // token already cancelled before scheduling keeps the delegate from starting.
                _ = Task.Run(
                    async () => await _thumbSyncService.SyncCatalogAsync(folderPath, ct).ConfigureAwait(false),
                    ct);
            }

            // The placeholder keeps the folder path but has no database path and zero files.
            // NeedsRescan is false, so no rescan is requested for this folder.
            Current = new CatalogState
            {
                Id = Guid.Empty,
                FolderPath = folderPath,
                DatabasePath = string.Empty,
                FileCount = 0,
                NeedsRescan = false
            };

            // Handlers run synchronously on this call, still inside the folder access acquired
            // above.
            CurrentChanged?.Invoke(this, Current);
            // This step is logged after the event, so its time includes the handlers.
            LogOpenStep("return-empty-catalog");
            return Current;
        }

        // The thumbnail root is set only for folders that probed as Media, before the catalog is
        // registered.
        _thumbnailService.SetCatalogRoot(folderPath);

        // The registration result supplies the two values used for the rest of the open: the
        // database path and the catalog id placed in the final state.
        var lib = await _libraryService
            .RegisterCatalogAsync(folderPath, ct)
            .ConfigureAwait(false);
        LogOpenStep("register-catalog");

        // GetDirectoryName gives null for a root path or an empty string for a bare file name. In
        // either case the folder step is skipped and the path is used as it stands.
        var dbFolder = Path.GetDirectoryName(lib.DbPath);
        var dbPath = lib.DbPath;

        if (!string.IsNullOrEmpty(dbFolder))
        {
            // CreateDirectory does nothing when the folder already exists, so reopening the same
            // catalog passes through here unchanged.
            Directory.CreateDirectory(dbFolder);
            // Setting the Hidden attribute is not required for the open. Any exception from
            // reading or writing the attributes is swallowed, and the open continues. OR-ing the
            // flag in keeps whatever attributes the folder already had.
            try
            {
                var folderAttributes = File.GetAttributes(dbFolder);
                File.SetAttributes(dbFolder, folderAttributes | FileAttributes.Hidden);
            }
            catch
            {
            }
        }

        // The connection is stored in the field before it is opened, so the helper calls below and
        // a later close all work on this same instance.
        _connection = new SqliteConnection($"Data Source={dbPath}");

        try
        {
            // Configuration is applied right after opening and before any statement, so the schema
            // script below runs on the configured connection. A failure in either call becomes one
            // InvalidOperationException that names the path and keeps the original exception as
            // the inner one.
            await _connection.OpenAsync(ct).ConfigureAwait(false);
            await SqliteWriteCoordinator.ConfigureConnectionAsync(_connection, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Cannot open database at {dbPath}: {ex.Message}",
                ex);
        }

        // The database path is recorded only after the open and the configuration succeed, so a
        // failed open leaves no path recorded for it.
        _currentDatabasePath = dbPath;
        LogOpenStep("open-database");

        using var cmd = _connection.CreateCommand();
        // A negative cache_size is read by SQLite as a size in KiB, so this asks for about 64,000
        // KiB of page cache on this connection. foreign_keys is a per-connection setting in
        // SQLite. Without it, the ON DELETE CASCADE clauses on visual_fingerprints,
        // visual_analysis, portrait_retouch_analysis and image_stock_states (towards files), and
        // on astro_session_frames (towards astro_sessions), would not fire.
        cmd.CommandText =
            "PRAGMA cache_size=-64000;\n" +
            "PRAGMA foreign_keys = ON;\n" +
            "CREATE TABLE IF NOT EXISTS files (\n" +
            "    file_id TEXT PRIMARY KEY,\n" +
            "    relative_path TEXT NOT NULL UNIQUE,\n" +
            "    size INTEGER NOT NULL,\n" +
            "    modified TEXT NOT NULL,\n" +
            "    indexed_at TEXT,\n" +
            "    source_fingerprint TEXT,\n" +
            "    thumbnail_guid TEXT,\n" +
            "    thumbnail_hash TEXT,\n" +
            "    thumbnail_modified TEXT,\n" +
            "    exif_json TEXT,\n" +
            "    iptc_json TEXT,\n" +
            "    app_metadata_json TEXT,\n" +
            "    ai_metadata TEXT,\n" +
            "    metadata_hash TEXT,\n" +
            "    custom_order INTEGER,\n" +
            "    content_sha256 TEXT,\n" +
            "    pixel_sha256 TEXT,\n" +
            "    hashed_at_utc TEXT\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_files_relative_path " +
            "ON files(relative_path);\n" +
            "CREATE TABLE IF NOT EXISTS visual_fingerprints (\n" +
            "    fingerprint_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL,\n" +
            "    fingerprint_type TEXT NOT NULL,\n" +
            "    fingerprint_profile TEXT NOT NULL,\n" +
            "    timestamp_ms INTEGER,\n" +
            "    dhash64 BLOB,\n" +
            "    phash64 BLOB,\n" +
            "    source_width INTEGER,\n" +
            "    source_height INTEGER,\n" +
            "    created_at_utc TEXT NOT NULL,\n" +
            "    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_id " +
            "ON visual_fingerprints(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_type_timestamp " +
            "ON visual_fingerprints(fingerprint_type, timestamp_ms);\n" +
            "CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_type_timestamp " +
            "ON visual_fingerprints(file_id, fingerprint_type, timestamp_ms);\n" +
            "CREATE TABLE IF NOT EXISTS visual_analysis (\n" +
            "    analysis_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL UNIQUE,\n" +
            "    analysis_version TEXT NOT NULL,\n" +
            "    analysis_json TEXT NOT NULL,\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_visual_analysis_file_id " +
            "ON visual_analysis(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_visual_analysis_created_utc " +
            "ON visual_analysis(created_utc);\n" +
            "CREATE TABLE IF NOT EXISTS portrait_retouch_analysis (\n" +
            "    analysis_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL UNIQUE,\n" +
            "    analysis_version TEXT NOT NULL,\n" +
            "    retouch_suggested INTEGER NOT NULL,\n" +
            "    retouch_candidate_count INTEGER NOT NULL,\n" +
            "    retouch_confidence REAL NOT NULL,\n" +
            "    analysis_json TEXT NOT NULL,\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_file_id " +
            "ON portrait_retouch_analysis(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_suggested " +
            "ON portrait_retouch_analysis(retouch_suggested);\n" +
            "CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_created_utc " +
            "ON portrait_retouch_analysis(created_utc);\n" +
            "CREATE TABLE IF NOT EXISTS file_filter_index (\n" +
            "    relative_path TEXT PRIMARY KEY,\n" +
            "    file_type TEXT,\n" +
            "    date_taken TEXT,\n" +
            "    camera_model TEXT,\n" +
            "    lens_model TEXT,\n" +
            "    iso INTEGER,\n" +
            "    submission_readiness TEXT,\n" +
            "    source_metadata_hash TEXT,\n" +
            "    source_readiness_code TEXT,\n" +
            "    updated_utc TEXT NOT NULL\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_file_filter_index_file_type " +
            "ON file_filter_index(file_type);\n" +
            "CREATE INDEX IF NOT EXISTS idx_file_filter_index_date_taken " +
            "ON file_filter_index(date_taken);\n" +
            "CREATE INDEX IF NOT EXISTS idx_file_filter_index_camera_model " +
            "ON file_filter_index(camera_model COLLATE NOCASE);\n" +
            "CREATE INDEX IF NOT EXISTS idx_file_filter_index_lens_model " +
            "ON file_filter_index(lens_model COLLATE NOCASE);\n" +
            "CREATE INDEX IF NOT EXISTS idx_file_filter_index_iso " +
            "ON file_filter_index(iso);\n" +
            "CREATE INDEX IF NOT EXISTS idx_file_filter_index_submission_readiness " +
            "ON file_filter_index(submission_readiness);\n" +
            "CREATE TABLE IF NOT EXISTS catalog_settings (\n" +
            "    setting_key TEXT PRIMARY KEY,\n" +
            "    setting_value TEXT\n" +
            ");\n" +
            "CREATE TABLE IF NOT EXISTS release_image_person_links (\n" +
            "    image_person_link_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL,\n" +
            "    person_id TEXT NOT NULL,\n" +
            "    link_role TEXT NOT NULL DEFAULT 'primary_subject',\n" +
            "    identifiability_status TEXT NOT NULL DEFAULT 'identifiable',\n" +
            "    link_state TEXT NOT NULL DEFAULT 'confirmed',\n" +
            "    release_need_override TEXT NOT NULL DEFAULT 'inherit',\n" +
            "    notes TEXT,\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    updated_utc TEXT NOT NULL,\n" +
            "    is_deleted INTEGER NOT NULL DEFAULT 0,\n" +
            "    deleted_utc TEXT,\n" +
            "    UNIQUE(file_id, person_id)\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_image_person_links_file_id " +
            "ON release_image_person_links(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_image_person_links_person_id " +
            "ON release_image_person_links(person_id);\n" +
            "CREATE TABLE IF NOT EXISTS release_image_property_links (\n" +
            "    image_property_link_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL,\n" +
            "    property_subject_id TEXT NOT NULL,\n" +
            "    property_role TEXT NOT NULL DEFAULT 'primary_property',\n" +
            "    visibility_status TEXT NOT NULL DEFAULT 'visible',\n" +
            "    link_state TEXT NOT NULL DEFAULT 'confirmed',\n" +
            "    release_need_override TEXT NOT NULL DEFAULT 'inherit',\n" +
            "    notes TEXT,\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    updated_utc TEXT NOT NULL,\n" +
            "    is_deleted INTEGER NOT NULL DEFAULT 0,\n" +
            "    deleted_utc TEXT,\n" +
            "    UNIQUE(file_id, property_subject_id)\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_image_property_links_file_id " +
            "ON release_image_property_links(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_image_property_links_property_id " +
            "ON release_image_property_links(property_subject_id);\n" +
            "CREATE TABLE IF NOT EXISTS image_release_overrides (\n" +
            "    image_release_override_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL UNIQUE,\n" +
            "    export_mode_override TEXT NOT NULL DEFAULT 'inherit',\n" +
            "    manual_reason_code TEXT,\n" +
            "    notes TEXT,\n" +
            "    resolved_by TEXT,\n" +
            "    resolved_utc TEXT,\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    updated_utc TEXT NOT NULL,\n" +
            "    is_deleted INTEGER NOT NULL DEFAULT 0,\n" +
            "    deleted_utc TEXT\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_image_release_overrides_file_id " +
            "ON image_release_overrides(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_image_release_overrides_mode " +
            "ON image_release_overrides(export_mode_override);\n" +
            "CREATE TABLE IF NOT EXISTS release_assignments (\n" +
            "    assignment_id TEXT PRIMARY KEY,\n" +
            "    release_document_id TEXT NOT NULL,\n" +
            "    coverage_scope_type TEXT NOT NULL DEFAULT 'image',\n" +
            "    coverage_status TEXT NOT NULL DEFAULT 'active',\n" +
            "    notes TEXT,\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    updated_utc TEXT NOT NULL,\n" +
            "    is_deleted INTEGER NOT NULL DEFAULT 0,\n" +
            "    deleted_utc TEXT\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_assignments_document_id " +
            "ON release_assignments(release_document_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_assignments_scope " +
            "ON release_assignments(coverage_scope_type);\n" +
            "CREATE TABLE IF NOT EXISTS release_assignment_images (\n" +
            "    assignment_image_id TEXT PRIMARY KEY,\n" +
            "    assignment_id TEXT NOT NULL,\n" +
            "    file_id TEXT NOT NULL,\n" +
            "    release_document_id TEXT NOT NULL,\n" +
            "    inclusion_mode TEXT NOT NULL DEFAULT 'include',\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    updated_utc TEXT NOT NULL,\n" +
            "    is_deleted INTEGER NOT NULL DEFAULT 0,\n" +
            "    deleted_utc TEXT,\n" +
            "    UNIQUE(file_id, release_document_id, inclusion_mode)\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_assignment_images_assignment_id " +
            "ON release_assignment_images(assignment_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_assignment_images_file_id " +
            "ON release_assignment_images(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_release_assignment_images_document_id " +
            "ON release_assignment_images(release_document_id);\n" +
            "CREATE TABLE IF NOT EXISTS image_release_validation (\n" +
            "    validation_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL UNIQUE,\n" +
            "    status_code TEXT NOT NULL,\n" +
            "    status_text TEXT NOT NULL,\n" +
            "    summary_text TEXT NOT NULL,\n" +
            "    info_text TEXT NOT NULL,\n" +
            "    validation_profile_code TEXT NOT NULL DEFAULT 'generic_commercial',\n" +
            "    validation_profile_name TEXT NOT NULL DEFAULT 'Generic Commercial Stock',\n" +
            "    commercial_readiness_code TEXT NOT NULL DEFAULT 'not_ready',\n" +
            "    commercial_readiness_text TEXT NOT NULL DEFAULT 'Not ready',\n" +
            "    reasons_json TEXT NOT NULL DEFAULT '[]',\n" +
            "    computed_utc TEXT NOT NULL,\n" +
            "    updated_utc TEXT NOT NULL\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_image_release_validation_file_id " +
            "ON image_release_validation(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_image_release_validation_status " +
            "ON image_release_validation(status_code);\n" +
            "CREATE TABLE IF NOT EXISTS image_stock_states (\n" +
            "    image_stock_state_id TEXT PRIMARY KEY,\n" +
            "    file_id TEXT NOT NULL,\n" +
            "    stock_platform_id TEXT NOT NULL,\n" +
            "    status_code TEXT NOT NULL,\n" +
            "    created_utc TEXT NOT NULL,\n" +
            "    updated_utc TEXT NOT NULL,\n" +
            "    UNIQUE(file_id, stock_platform_id),\n" +
            "    FOREIGN KEY (file_id) REFERENCES files(file_id) ON DELETE CASCADE\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_image_stock_states_file_id " +
            "ON image_stock_states(file_id);\n" +
            "CREATE INDEX IF NOT EXISTS idx_image_stock_states_stock_platform_id " +
            "ON image_stock_states(stock_platform_id);\n" +
            "CREATE TABLE IF NOT EXISTS astro_sessions (\n" +
            "    session_id TEXT PRIMARY KEY,\n" +
            "    session_key TEXT NOT NULL UNIQUE,\n" +
            "    display_name TEXT,\n" +
            "    frame_type TEXT NOT NULL DEFAULT 'Unknown',\n" +
            "    object TEXT,\n" +
            "    filter TEXT,\n" +
            "    instrument TEXT,\n" +
            "    telescope TEXT,\n" +
            "    focal_length REAL,\n" +
            "    binning TEXT,\n" +
            "    gain REAL,\n" +
            "    exposure REAL,\n" +
            "    width INTEGER NOT NULL DEFAULT 0,\n" +
            "    height INTEGER NOT NULL DEFAULT 0,\n" +
            "    started TEXT,\n" +
            "    ended TEXT,\n" +
            "    frame_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    grouping_source TEXT NOT NULL DEFAULT 'Metadata',\n" +
            "    created_utc TEXT NOT NULL\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_sessions_started ON astro_sessions(started);\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_sessions_frame_type ON astro_sessions(frame_type);\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_sessions_object ON astro_sessions(object COLLATE NOCASE);\n" +
            "CREATE TABLE IF NOT EXISTS astro_session_frames (\n" +
            "    session_id TEXT NOT NULL,\n" +
            "    relative_path TEXT NOT NULL,\n" +
            "    frame_type TEXT NOT NULL DEFAULT 'Unknown',\n" +
            "    frame_type_evidence TEXT NOT NULL DEFAULT 'None',\n" +
            "    frame_type_matched_value TEXT,\n" +
            "    inclusion TEXT NOT NULL DEFAULT 'AutoKeep',\n" +
            "    observed TEXT,\n" +
            "    PRIMARY KEY (session_id, relative_path),\n" +
            "    FOREIGN KEY(session_id) REFERENCES astro_sessions(session_id) ON DELETE CASCADE\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_session_frames_path ON astro_session_frames(relative_path);\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_session_frames_inclusion ON astro_session_frames(inclusion);\n" +
            "CREATE TABLE IF NOT EXISTS astro_session_merges (\n" +
            "    member_key TEXT NOT NULL PRIMARY KEY,\n" +
            "    merged_key TEXT NOT NULL,\n" +
            "    created_utc TEXT NOT NULL\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_session_merges_merged ON astro_session_merges(merged_key);\n" +
            "CREATE TABLE IF NOT EXISTS astro_frame_analysis (\n" +
            "    relative_path TEXT PRIMARY KEY,\n" +
            "    session_key TEXT,\n" +
            "    analyzer_version INTEGER NOT NULL DEFAULT 0,\n" +
            "    analyzed_utc TEXT NOT NULL,\n" +
            "    width INTEGER NOT NULL DEFAULT 0,\n" +
            "    height INTEGER NOT NULL DEFAULT 0,\n" +
            "    background_median REAL NOT NULL DEFAULT 0,\n" +
            "    background_sigma REAL NOT NULL DEFAULT 0,\n" +
            "    background_quadrant TEXT,\n" +
            "    gradient_amplitude REAL NOT NULL DEFAULT 0,\n" +
            "    gradient_fraction REAL NOT NULL DEFAULT 0,\n" +
            "    gradient_angle REAL NOT NULL DEFAULT 0,\n" +
            "    local_contrast REAL NOT NULL DEFAULT 0,\n" +
            "    star_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    saturated_star_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    saturated_sample_fraction REAL NOT NULL DEFAULT 0,\n" +
            "    star_flux_median REAL,\n" +
            "    snr_median REAL,\n" +
            "    shapes_measured INTEGER NOT NULL DEFAULT 0,\n" +
            "    fwhm_median REAL,\n" +
            "    fwhm_sigma REAL,\n" +
            "    fwhm_quadrant TEXT,\n" +
            "    eccentricity_median REAL,\n" +
            "    elongation_angle REAL,\n" +
            "    elongation_coherence REAL,\n" +
            "    hot_pixel_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    dead_pixel_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    cosmic_ray_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    trail_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    unknown_transient_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    recommendation TEXT NOT NULL DEFAULT 'Review',\n" +
            "    reasons TEXT,\n" +
            "    explanation TEXT,\n" +
            "    weight REAL NOT NULL DEFAULT 0,\n" +
            "    confidence REAL NOT NULL DEFAULT 0,\n" +
            "    focus_score REAL NOT NULL DEFAULT 0,\n" +
            "    tracking_score REAL NOT NULL DEFAULT 0,\n" +
            "    background_score REAL NOT NULL DEFAULT 0,\n" +
            "    transparency_score REAL NOT NULL DEFAULT 0\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_session ON astro_frame_analysis(session_key);\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_recommendation ON astro_frame_analysis(recommendation);\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_fwhm ON astro_frame_analysis(fwhm_median);\n" +
            "CREATE TABLE IF NOT EXISTS astro_registrations (\n" +
            "    relative_path TEXT NOT NULL,\n" +
            "    session_key TEXT NOT NULL DEFAULT '',\n" +
            "    reference_relative_path TEXT,\n" +
            "    status TEXT NOT NULL DEFAULT 'NotAttempted',\n" +
            "    a REAL NOT NULL DEFAULT 1,\n" +
            "    b REAL NOT NULL DEFAULT 0,\n" +
            "    dx REAL NOT NULL DEFAULT 0,\n" +
            "    dy REAL NOT NULL DEFAULT 0,\n" +
            "    rotation REAL NOT NULL DEFAULT 0,\n" +
            "    scale REAL NOT NULL DEFAULT 1,\n" +
            "    shift_x REAL NOT NULL DEFAULT 0,\n" +
            "    shift_y REAL NOT NULL DEFAULT 0,\n" +
            "    inlier_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    candidate_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    residual_rms REAL,\n" +
            "    failure_reason TEXT,\n" +
            "    registered_utc TEXT NOT NULL,\n" +
            "    PRIMARY KEY (relative_path, session_key)\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_registrations_session ON astro_registrations(session_key);\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_registrations_status ON astro_registrations(status);\n" +
            "CREATE TABLE IF NOT EXISTS astro_integrations (\n" +
            "    integration_id TEXT PRIMARY KEY,\n" +
            "    session_key TEXT,\n" +
            "    reference_relative_path TEXT,\n" +
            "    method TEXT NOT NULL DEFAULT 'SigmaClip',\n" +
            "    frame_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    integration_seconds REAL NOT NULL DEFAULT 0,\n" +
            "    width INTEGER NOT NULL DEFAULT 0,\n" +
            "    height INTEGER NOT NULL DEFAULT 0,\n" +
            "    rejected_sample_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    contributing_sample_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    uncovered_pixel_count INTEGER NOT NULL DEFAULT 0,\n" +
            "    outputs TEXT,\n" +
            "    started_utc TEXT NOT NULL,\n" +
            "    completed_utc TEXT,\n" +
            "    sytario_version TEXT,\n" +
            "    record_json TEXT NOT NULL\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_integrations_session ON astro_integrations(session_key);\n" +
            "CREATE INDEX IF NOT EXISTS idx_astro_integrations_started ON astro_integrations(started_utc);";

        // Microsoft.Data.Sqlite runs the statements in the text one after another. Because every
        // statement uses IF NOT EXISTS, tables and indexes that already exist are left untouched,
        // and that includes any columns they lack. If one statement fails, the exception ends the
        // open.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        LogOpenStep("ensure-schema");

        // Many of these columns also appear in CREATE TABLE, so for them the call matters only in
        // databases created before the column existed. metadata_edit_draft, metadata_draft and
        // custom_rank are added only by these calls, so every files table, new ones included, gets
        // them here.
        await EnsureColumnExistsAsync(_connection, "files", "exif_json", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "iptc_json", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "app_metadata_json", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "ai_metadata", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "metadata_edit_draft", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "metadata_draft", "INTEGER", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "metadata_hash", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "custom_order", "INTEGER", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "content_sha256", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "pixel_sha256", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "hashed_at_utc", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "custom_rank", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "source_fingerprint", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "thumbnail_guid", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "thumbnail_hash", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "thumbnail_modified", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "files", "indexed_at", "TEXT", ct)
            .ConfigureAwait(false);

        // scope_key and scope_json appear only here and not in the release_assignments CREATE
        // TABLE, so every database receives them through these two calls.
        await EnsureColumnExistsAsync(_connection, "release_assignments", "scope_key", "TEXT", ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(_connection, "release_assignments", "scope_json", "TEXT", ct)
            .ConfigureAwait(false);

        // SQLite lets ALTER TABLE ADD COLUMN declare NOT NULL only with a non-null default. The
        // default also fills existing rows, so older validation rows read 'generic_commercial'
        // once this column is added.
        await EnsureColumnExistsAsync(
                _connection,
                "image_release_validation",
                "validation_profile_code",
                "TEXT NOT NULL DEFAULT 'generic_commercial'",
                ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(
                _connection,
                "image_release_validation",
                "validation_profile_name",
                "TEXT NOT NULL DEFAULT 'Generic Commercial Stock'",
                ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(
                _connection,
                "image_release_validation",
                "commercial_readiness_code",
                "TEXT NOT NULL DEFAULT 'not_ready'",
                ct)
            .ConfigureAwait(false);

        await EnsureColumnExistsAsync(
                _connection,
                "image_release_validation",
                "commercial_readiness_text",
                "TEXT NOT NULL DEFAULT 'Not ready'",
                ct)
            .ConfigureAwait(false);

        // This index is built only after the column is ensured. In a database whose
        // image_release_validation table predates validation_profile_code, creating the index in
        // the main script would fail on the missing column.
        await using (var validationProfileIndexCmd = _connection.CreateCommand())
        {
            validationProfileIndexCmd.CommandText =
                "CREATE INDEX IF NOT EXISTS idx_image_release_validation_profile " +
                "ON image_release_validation(validation_profile_code);";
            await validationProfileIndexCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        LogOpenStep("ensure-columns-and-indexes");

        // The backfill runs after indexed_at has been ensured, so it can rely on the column
        // existing even in older databases.
        await BackfillIndexedAtAsync(_connection, ct)
            .ConfigureAwait(false);

        LogOpenStep("backfill-indexed-at");

        // custom_rank is not declared in CREATE TABLE and exists only after the ensure call above.
        // That is why its index, together with the custom_order index, is created here and not in
        // the main script.
        using (var indexCmd = _connection.CreateCommand())
        {
            indexCmd.CommandText =
                "CREATE INDEX IF NOT EXISTS idx_files_custom_order ON files(custom_order);" +
                "CREATE INDEX IF NOT EXISTS idx_files_custom_rank ON files(custom_rank);";
            await indexCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The custom_rank backfill runs once both the column and its index are in place.
        await BackfillCustomRankAsync(_connection, ct).ConfigureAwait(false);

        // Duplicates are grouped by the path with separators normalized to forward slashes, so
        // that a file stored once with backslashes and once with slashes collapses to one path;
        // the surviving rows are then normalized.
        // For each relative_path only the row with the highest rowid survives: if "a\b.jpg" and
        // "a/b.jpg" both exist, with the REPLACE both read "a/b.jpg" and the later-inserted row
        // is kept. The unique index is created last because creating it while duplicates remain
        // would fail the whole statement.
        using var dedupeCmd = _connection.CreateCommand();
        dedupeCmd.CommandText =
            "DELETE FROM files\n" +
            "WHERE rowid NOT IN (\n" +
            "    SELECT MAX(rowid)\n" +
            "    FROM files\n" +
            "    WHERE relative_path IS NOT NULL\n" +
            "    GROUP BY REPLACE(relative_path, '\\', '/')\n" +
            ");\n" +
            "UPDATE files\n" +
            "SET relative_path = REPLACE(relative_path, '\\', '/')\n" +
            "WHERE relative_path IS NOT NULL;\n\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS idx_files_relative_path_unique ON files(relative_path);";
        // The delete must run before the update. Otherwise, rewriting "a\b.jpg" to "a/b.jpg" while
        // "a/b.jpg" still existed would break the UNIQUE constraint on relative_path. With
        // foreign_keys on, each deleted files row also removes its rows in the tables that cascade
        // from files.
        await dedupeCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // The step time covers the delete, the path rewrite and the unique index together, since
        // they run as one command.
        LogOpenStep("dedupe-relative-paths");

        // The filter index backfill runs after the dedupe, once files holds a single normalized
        // row per path.
        await BackfillFileFilterIndexAsync(_connection, ct).ConfigureAwait(false);
        LogOpenStep("backfill-file-filter-index");

        // FileCount comes from the newly opened database. NeedsRescan starts as false and is set
        // below, before any listener is told.
        Current = new CatalogState
        {
            Id = lib.CatalogId,
            FolderPath = folderPath,
            DatabasePath = lib.DbPath,
            FileCount = await GetFileCountInternalAsync(ct).ConfigureAwait(false),
            NeedsRescan = false
        };

        LogOpenStep("load-db-file-count");

        var dbCount = Current.FileCount;
        // The disk count is taken after the database count, so the comparison below pairs the two
        // values from this open.
        var diskCount = await GetDiskFileCountAsync(folderPath, ct).ConfigureAwait(false);
        LogOpenStep("load-disk-file-count");

        // Any mismatch in either direction sets the flag. Example: 120 rows and 123 files on disk
        // gives true; 123 and 123 gives false.
        Current.NeedsRescan = dbCount != diskCount;

        if (Current.NeedsRescan)
        {
            _logger.LogInformation(
                "[Catalog] Rescan required. DB={DbCount}, Disk={DiskCount}",
                dbCount,
                diskCount);
        }

        _logger.LogInformation(
            "[Catalog] Opened catalog at {Path} with {Count} files",
            folderPath,
            Current.FileCount);

        // The event fires only after NeedsRescan has its final value, so handlers see the
        // completed state.
        CurrentChanged?.Invoke(this, Current);
        // As with the placeholder path, this final step's time includes the time the event
        // handlers take.
        LogOpenStep("raise-current-changed");

        return Current;
    }
}

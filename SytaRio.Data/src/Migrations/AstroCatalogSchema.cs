/*
 * Holds the SQLite DDL for the astrophotography catalog as constant strings. Each constant creates
 * one table and then its indexes under IF NOT EXISTS, so running it again leaves existing objects
 * untouched. Frames join sessions through session_id with a cascading foreign key. Frame analysis,
 * registrations and integrations carry session_key as plain text with no foreign key, so deleting
 * a session leaves their rows in place. Each constant holds several statements, so whatever runs
 * it must execute multi-statement text.
 */
namespace SytaRio.Data.Migrations;

public static class AstroCatalogSchema
{
    /// <summary>
    /// session_id is the column frames reference, while session_key is a separate UNIQUE column
    /// used by other tables. The object index uses NOCASE, so SQLite only picks it for comparisons
    /// under that collation. started is TEXT, so its index orders by string comparison.
    /// </summary>
    public const string CreateAstroSessionsTable = """
CREATE TABLE IF NOT EXISTS astro_sessions (
    session_id TEXT PRIMARY KEY,
    session_key TEXT NOT NULL UNIQUE,
    display_name TEXT,
    frame_type TEXT NOT NULL DEFAULT 'Unknown',
    object TEXT,
    filter TEXT,
    instrument TEXT,
    telescope TEXT,
    focal_length REAL,
    binning TEXT,
    gain REAL,
    exposure REAL,
    width INTEGER NOT NULL DEFAULT 0,
    height INTEGER NOT NULL DEFAULT 0,
    started TEXT,
    ended TEXT,
    frame_count INTEGER NOT NULL DEFAULT 0,
    grouping_source TEXT NOT NULL DEFAULT 'Metadata',
    created_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_astro_sessions_started ON astro_sessions(started);
CREATE INDEX IF NOT EXISTS idx_astro_sessions_frame_type ON astro_sessions(frame_type);
CREATE INDEX IF NOT EXISTS idx_astro_sessions_object ON astro_sessions(object COLLATE NOCASE);
""";

    /// <summary>
    /// Keyed by (session_id, relative_path), so a file can sit in several sessions but only once in
    /// each. The separate relative_path index serves lookups across sessions, which the composite
    /// key cannot do because it leads with session_id.
    /// </summary>
    public const string CreateAstroSessionFramesTable = """
CREATE TABLE IF NOT EXISTS astro_session_frames (
    session_id TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    frame_type TEXT NOT NULL DEFAULT 'Unknown',
    frame_type_evidence TEXT NOT NULL DEFAULT 'None',
    frame_type_matched_value TEXT,
    inclusion TEXT NOT NULL DEFAULT 'AutoKeep',
    observed TEXT,
    PRIMARY KEY (session_id, relative_path),
    FOREIGN KEY(session_id) REFERENCES astro_sessions(session_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_astro_session_frames_path ON astro_session_frames(relative_path);
CREATE INDEX IF NOT EXISTS idx_astro_session_frames_inclusion ON astro_session_frames(inclusion);
""";

    /// <summary>
    /// member_key is the primary key, so each member maps to at most one merged key. One merged key
    /// can gather many members, and they are found through the merged_key index.
    /// </summary>
    public const string CreateAstroSessionMergesTable = """
CREATE TABLE IF NOT EXISTS astro_session_merges (
    member_key TEXT NOT NULL PRIMARY KEY,
    merged_key TEXT NOT NULL,
    created_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_astro_session_merges_merged ON astro_session_merges(merged_key);
""";

    /// <summary>
    /// Keyed by relative_path alone, so a file has one analysis row whatever its session. Counts
    /// and scores default to 0, but the star, FWHM, eccentricity and elongation statistics are
    /// nullable, which keeps NULL apart from a measured zero.
    /// </summary>
    public const string CreateAstroFrameAnalysisTable = """
CREATE TABLE IF NOT EXISTS astro_frame_analysis (
    relative_path TEXT PRIMARY KEY,
    session_key TEXT,
    analyzer_version INTEGER NOT NULL DEFAULT 0,
    analyzed_utc TEXT NOT NULL,
    width INTEGER NOT NULL DEFAULT 0,
    height INTEGER NOT NULL DEFAULT 0,
    background_median REAL NOT NULL DEFAULT 0,
    background_sigma REAL NOT NULL DEFAULT 0,
    background_quadrant TEXT,
    gradient_amplitude REAL NOT NULL DEFAULT 0,
    gradient_fraction REAL NOT NULL DEFAULT 0,
    gradient_angle REAL NOT NULL DEFAULT 0,
    local_contrast REAL NOT NULL DEFAULT 0,
    star_count INTEGER NOT NULL DEFAULT 0,
    saturated_star_count INTEGER NOT NULL DEFAULT 0,
    saturated_sample_fraction REAL NOT NULL DEFAULT 0,
    star_flux_median REAL,
    snr_median REAL,
    shapes_measured INTEGER NOT NULL DEFAULT 0,
    fwhm_median REAL,
    fwhm_sigma REAL,
    fwhm_quadrant TEXT,
    eccentricity_median REAL,
    elongation_angle REAL,
    elongation_coherence REAL,
    hot_pixel_count INTEGER NOT NULL DEFAULT 0,
    dead_pixel_count INTEGER NOT NULL DEFAULT 0,
    cosmic_ray_count INTEGER NOT NULL DEFAULT 0,
    trail_count INTEGER NOT NULL DEFAULT 0,
    unknown_transient_count INTEGER NOT NULL DEFAULT 0,
    recommendation TEXT NOT NULL DEFAULT 'Review',
    reasons TEXT,
    explanation TEXT,
    weight REAL NOT NULL DEFAULT 0,
    confidence REAL NOT NULL DEFAULT 0,
    focus_score REAL NOT NULL DEFAULT 0,
    tracking_score REAL NOT NULL DEFAULT 0,
    background_score REAL NOT NULL DEFAULT 0,
    transparency_score REAL NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_session ON astro_frame_analysis(session_key);
CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_recommendation ON astro_frame_analysis(recommendation);
CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_fwhm ON astro_frame_analysis(fwhm_median);
""";

    /// <summary>
    /// session_key being NOT NULL with a default matters here. SQLite admits NULL into non-integer
    /// primary key columns and treats NULLs as distinct, which would let duplicate rows for one
    /// path coexist. Rotation, shift and scale default to 0, 0 and 1.
    /// </summary>
    public const string CreateAstroRegistrationsTable = """
CREATE TABLE IF NOT EXISTS astro_registrations (
    relative_path TEXT NOT NULL,
    session_key TEXT NOT NULL DEFAULT '',
    reference_relative_path TEXT,
    status TEXT NOT NULL DEFAULT 'NotAttempted',
    a REAL NOT NULL DEFAULT 1,
    b REAL NOT NULL DEFAULT 0,
    dx REAL NOT NULL DEFAULT 0,
    dy REAL NOT NULL DEFAULT 0,
    rotation REAL NOT NULL DEFAULT 0,
    scale REAL NOT NULL DEFAULT 1,
    shift_x REAL NOT NULL DEFAULT 0,
    shift_y REAL NOT NULL DEFAULT 0,
    inlier_count INTEGER NOT NULL DEFAULT 0,
    candidate_count INTEGER NOT NULL DEFAULT 0,
    residual_rms REAL,
    failure_reason TEXT,
    registered_utc TEXT NOT NULL,
    PRIMARY KEY (relative_path, session_key)
);
CREATE INDEX IF NOT EXISTS idx_astro_registrations_session ON astro_registrations(session_key);
CREATE INDEX IF NOT EXISTS idx_astro_registrations_status ON astro_registrations(status);
""";

    /// <summary>
    /// started_utc and record_json are required while completed_utc and outputs are nullable, so a
    /// row can be stored before a run finishes.
    /// </summary>
    public const string CreateAstroIntegrationsTable = """
CREATE TABLE IF NOT EXISTS astro_integrations (
    integration_id TEXT PRIMARY KEY,
    session_key TEXT,
    reference_relative_path TEXT,
    method TEXT NOT NULL DEFAULT 'SigmaClip',
    frame_count INTEGER NOT NULL DEFAULT 0,
    integration_seconds REAL NOT NULL DEFAULT 0,
    width INTEGER NOT NULL DEFAULT 0,
    height INTEGER NOT NULL DEFAULT 0,
    rejected_sample_count INTEGER NOT NULL DEFAULT 0,
    contributing_sample_count INTEGER NOT NULL DEFAULT 0,
    uncovered_pixel_count INTEGER NOT NULL DEFAULT 0,
    outputs TEXT,
    started_utc TEXT NOT NULL,
    completed_utc TEXT,
    sytario_version TEXT,
    record_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_astro_integrations_session ON astro_integrations(session_key);
CREATE INDEX IF NOT EXISTS idx_astro_integrations_started ON astro_integrations(started_utc);
""";
}

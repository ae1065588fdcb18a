/*
 * Reads and writes release documents in a SQLite database through Dapper, and on insert can add
 * one linked consent metadata row in the same transaction. No connection is kept: every public
 * method opens its own from the stored path, reading directly and writing inside the delegate
 * given to SqliteWriteCoordinator.RunSerializedAsync. Read queries alias snake_case columns onto
 * the private ReleaseDocumentRow, and Map turns its text ids, enum strings and timestamps into a
 * ReleaseDocumentRecord. Writes go the other way, turning enums into lowercase strings with the
 * ToDb overloads, Guids into strings, booleans into 1 or 0 and times into round-trip "O" text.
 */
using System.Data;
using Dapper;
using SytaRio.Core.Enums;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

/// <summary>
/// Dapper-backed access to the bounded release/consent domain tables.
///
/// _databasePath
/// Purpose:
/// Store the SQLite file used to open a fresh configured connection per operation.
/// </summary>
public sealed class ReleaseDocumentRepository
{
    /// <summary>
    /// It is the only state the instance holds, and no connection outlives a single method call.
    /// </summary>
    private readonly string _databasePath;

    /// <summary>
    /// The path is stored as given; nothing is opened or checked here, only on the first query.
    /// </summary>
    public ReleaseDocumentRepository(string databasePath)
    {
        _databasePath = databasePath;
    }

    /// <summary>
    /// Returns all non-deleted release documents ordered by most recent import.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseDocumentRecord>> GetAllAsync(CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);

        // Only rows with is_deleted = 0 are returned. Timestamps are stored as "O" text, whose
        // fixed-width fields run from year down to fractional seconds, so sorting the text by
        // imported_utc DESC puts the newest imports first when the values share the same suffix
        // form. Rows with the same import time fall back to file name order, A to Z.
        var rows = await connection.QueryAsync<ReleaseDocumentRow>(
            """
            SELECT
                release_document_id AS ReleaseDocumentId,
                release_kind AS ReleaseKind,
                document_status AS DocumentStatus,
                version_no AS VersionNo,
                replaced_by_document_id AS ReplacedByDocumentId,
                source_type AS SourceType,
                original_file_name AS OriginalFileName,
                mime_type AS MimeType,
                file_extension AS FileExtension,
                sha256 AS Sha256,
                file_size_bytes AS FileSizeBytes,
                page_count AS PageCount,
                primary_preview_page AS PrimaryPreviewPage,
                preview_state AS PreviewState,
                source_path AS SourcePath,
                source_state AS SourceState,
                managed_rel_path AS ManagedRelativePath,
                primary_preview_rel_path AS PrimaryPreviewRelativePath,
                imported_utc AS ImportedUtc,
                signed_utc AS SignedUtc,
                effective_from_utc AS EffectiveFromUtc,
                effective_to_utc AS EffectiveToUtc,
                issuer_notes AS IssuerNotes,
                parser_state AS ParserState,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                created_by AS CreatedBy,
                updated_by AS UpdatedBy,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_documents
            WHERE is_deleted = 0
            ORDER BY imported_utc DESC, original_file_name ASC
            """);

        // Map runs on every row before the connection is disposed. A malformed id or non-nullable
        // timestamp in any one row makes Guid.Parse or DateTime.Parse throw and fails the whole
        // call. An empty table gives an empty list, not null.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Returns a single non-deleted release document or null when not found.
    /// </summary>
    public async Task<ReleaseDocumentRecord?> GetByIdAsync(Guid releaseDocumentId, CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);

        // The id is bound as the string from Guid.ToString(), the same lowercase hyphenated form
        // that InsertAsync writes. The column holds text, so another form such as braces or
        // uppercase would not match under plain text equality. Soft-deleted rows are treated as
        // absent.
        var row = await connection.QueryFirstOrDefaultAsync<ReleaseDocumentRow>(
            """
            SELECT
                release_document_id AS ReleaseDocumentId,
                release_kind AS ReleaseKind,
                document_status AS DocumentStatus,
                version_no AS VersionNo,
                replaced_by_document_id AS ReplacedByDocumentId,
                source_type AS SourceType,
                original_file_name AS OriginalFileName,
                mime_type AS MimeType,
                file_extension AS FileExtension,
                sha256 AS Sha256,
                file_size_bytes AS FileSizeBytes,
                page_count AS PageCount,
                primary_preview_page AS PrimaryPreviewPage,
                preview_state AS PreviewState,
                source_path AS SourcePath,
                source_state AS SourceState,
                managed_rel_path AS ManagedRelativePath,
                primary_preview_rel_path AS PrimaryPreviewRelativePath,
                imported_utc AS ImportedUtc,
                signed_utc AS SignedUtc,
                effective_from_utc AS EffectiveFromUtc,
                effective_to_utc AS EffectiveToUtc,
                issuer_notes AS IssuerNotes,
                parser_state AS ParserState,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                created_by AS CreatedBy,
                updated_by AS UpdatedBy,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_documents
            WHERE release_document_id = @ReleaseDocumentId
              AND is_deleted = 0
            """,
            new { ReleaseDocumentId = releaseDocumentId.ToString() });

        // Null from QueryFirstOrDefaultAsync means there is no live row, and it is passed through
        // instead of mapped.
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Returns a non-deleted release document by content hash or null.
    /// </summary>
    public async Task<ReleaseDocumentRecord?> GetBySha256Async(string sha256, CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);

        // The hash is matched exactly as given, so the caller must use the same text form as the
        // stored value, or nothing is found. Nothing here keeps hashes unique, and the query has
        // no ORDER BY. When several live rows share one hash, the one returned is whichever SQLite
        // yields first.
        var row = await connection.QueryFirstOrDefaultAsync<ReleaseDocumentRow>(
            """
            SELECT
                release_document_id AS ReleaseDocumentId,
                release_kind AS ReleaseKind,
                document_status AS DocumentStatus,
                version_no AS VersionNo,
                replaced_by_document_id AS ReplacedByDocumentId,
                source_type AS SourceType,
                original_file_name AS OriginalFileName,
                mime_type AS MimeType,
                file_extension AS FileExtension,
                sha256 AS Sha256,
                file_size_bytes AS FileSizeBytes,
                page_count AS PageCount,
                primary_preview_page AS PrimaryPreviewPage,
                preview_state AS PreviewState,
                source_path AS SourcePath,
                source_state AS SourceState,
                managed_rel_path AS ManagedRelativePath,
                primary_preview_rel_path AS PrimaryPreviewRelativePath,
                imported_utc AS ImportedUtc,
                signed_utc AS SignedUtc,
                effective_from_utc AS EffectiveFromUtc,
                effective_to_utc AS EffectiveToUtc,
                issuer_notes AS IssuerNotes,
                parser_state AS ParserState,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc,
                created_by AS CreatedBy,
                updated_by AS UpdatedBy,
                is_deleted AS IsDeleted,
                deleted_utc AS DeletedUtc
            FROM release_documents
            WHERE sha256 = @Sha256
              AND is_deleted = 0
            """,
            new { Sha256 = sha256 });

        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Inserts a release document and optional consent metadata row.
    /// </summary>
    public async Task InsertAsync(ReleaseDocumentRecord document, ReleaseConsentMetadata? consentMetadata, CancellationToken ct = default)
    {
        // The whole write happens inside this delegate. The outer token ct goes to the
        // coordinator, and the delegate opens its connection with the writeCt it receives.
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            // The connection is opened inside the delegate, so its whole life falls within the
            // coordinated write.
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            // Both inserts join this transaction. If either one throws, the using disposes it
            // uncommitted and neither row stays.
            using var transaction = connection.BeginTransaction();

            // Each column receives the record value in storage form: enums go through ToDb, Guids
            // and the optional replacement id become strings (null stays NULL), times become "O"
            // text, and IsDeleted becomes 1 or 0. For example, a record with DocumentStatus
            // Active, PreviewState Pending and IsDeleted false is stored as "active", "pending"
            // and 0, and Map reverses each conversion. is_deleted comes from the record, so a
            // record inserted already marked deleted is invisible to every read here.
            await connection.ExecuteAsync(
                """
                INSERT INTO release_documents (
                    release_document_id, release_kind, document_status, version_no, replaced_by_document_id,
                    source_type, original_file_name, mime_type, file_extension, sha256, file_size_bytes,
                    page_count, primary_preview_page, preview_state, source_path, source_state,
                    managed_rel_path, primary_preview_rel_path, imported_utc, signed_utc, effective_from_utc,
                    effective_to_utc, issuer_notes, parser_state, created_utc, updated_utc, created_by,
                    updated_by, is_deleted, deleted_utc)
                VALUES (
                    @ReleaseDocumentId, @ReleaseKind, @DocumentStatus, @VersionNo, @ReplacedByDocumentId,
                    @SourceType, @OriginalFileName, @MimeType, @FileExtension, @Sha256, @FileSizeBytes,
                    @PageCount, @PrimaryPreviewPage, @PreviewState, @SourcePath, @SourceState,
                    @ManagedRelativePath, @PrimaryPreviewRelativePath, @ImportedUtc, @SignedUtc, @EffectiveFromUtc,
                    @EffectiveToUtc, @IssuerNotes, @ParserState, @CreatedUtc, @UpdatedUtc, @CreatedBy,
                    @UpdatedBy, @IsDeleted, @DeletedUtc)
                """,
                new
                {
                    ReleaseDocumentId = document.ReleaseDocumentId.ToString(),
                    ReleaseKind = ToDb(document.ReleaseKind),
                    DocumentStatus = ToDb(document.DocumentStatus),
                    VersionNo = document.VersionNo,
                    ReplacedByDocumentId = document.ReplacedByDocumentId?.ToString(),
                    document.SourceType,
                    document.OriginalFileName,
                    document.MimeType,
                    document.FileExtension,
                    document.Sha256,
                    document.FileSizeBytes,
                    document.PageCount,
                    document.PrimaryPreviewPage,
                    PreviewState = ToDb(document.PreviewState),
                    document.SourcePath,
                    SourceState = ToDb(document.SourceState),
                    document.ManagedRelativePath,
                    document.PrimaryPreviewRelativePath,
                    ImportedUtc = document.ImportedUtc.ToString("O"),
                    SignedUtc = document.SignedUtc?.ToString("O"),
                    EffectiveFromUtc = document.EffectiveFromUtc?.ToString("O"),
                    EffectiveToUtc = document.EffectiveToUtc?.ToString("O"),
                    document.IssuerNotes,
                    document.ParserState,
                    CreatedUtc = document.CreatedUtc.ToString("O"),
                    UpdatedUtc = document.UpdatedUtc.ToString("O"),
                    document.CreatedBy,
                    document.UpdatedBy,
                    IsDeleted = document.IsDeleted ? 1 : 0,
                    DeletedUtc = document.DeletedUtc?.ToString("O")
                }, transaction);

            // With no metadata, only the document row is written. The link column takes
            // consentMetadata.ReleaseDocumentId rather than document.ReleaseDocumentId, so the
            // caller must supply a matching id.
            if (consentMetadata is not null)
            {
                // The five presence flags go in as 1 or 0 and the two times as "O" text. The
                // remaining fields, UsageRestrictionsJson included, are bound as they are, without
                // parsing.
                await connection.ExecuteAsync(
                    """
                    INSERT INTO release_consent_metadata (
                        consent_metadata_id, release_document_id, consent_scope, territory_scope,
                        usage_restrictions_json, signature_present, date_present, witness_present,
                        guardian_signature_present, translator_present, document_language,
                        completeness_state, notes, created_utc, updated_utc)
                    VALUES (
                        @ConsentMetadataId, @ReleaseDocumentId, @ConsentScope, @TerritoryScope,
                        @UsageRestrictionsJson, @SignaturePresent, @DatePresent, @WitnessPresent,
                        @GuardianSignaturePresent, @TranslatorPresent, @DocumentLanguage,
                        @CompletenessState, @Notes, @CreatedUtc, @UpdatedUtc)
                    """,
                    new
                    {
                        ConsentMetadataId = consentMetadata.ConsentMetadataId.ToString(),
                        ReleaseDocumentId = consentMetadata.ReleaseDocumentId.ToString(),
                        consentMetadata.ConsentScope,
                        consentMetadata.TerritoryScope,
                        consentMetadata.UsageRestrictionsJson,
                        SignaturePresent = consentMetadata.SignaturePresent ? 1 : 0,
                        DatePresent = consentMetadata.DatePresent ? 1 : 0,
                        WitnessPresent = consentMetadata.WitnessPresent ? 1 : 0,
                        GuardianSignaturePresent = consentMetadata.GuardianSignaturePresent ? 1 : 0,
                        TranslatorPresent = consentMetadata.TranslatorPresent ? 1 : 0,
                        consentMetadata.DocumentLanguage,
                        consentMetadata.CompletenessState,
                        consentMetadata.Notes,
                        CreatedUtc = consentMetadata.CreatedUtc.ToString("O"),
                        UpdatedUtc = consentMetadata.UpdatedUtc.ToString("O")
                    }, transaction);
            }

            // Commit is the last step. An exception or cancellation before it leaves the
            // transaction to roll back on disposal, so a document never lands without the metadata
            // passed with it.
            transaction.Commit();
        }, ct);
    }

    /// <summary>
    /// Updates an existing release document row.
    /// </summary>
    public async Task UpdateAsync(ReleaseDocumentRecord document, CancellationToken ct = default)
    {
        // The update runs through the same coordinator as InsertAsync, but as a single statement
        // with no explicit transaction.
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);

            // Every column except release_document_id and created_utc is overwritten from the
            // record. The stored creation time therefore survives, while any field left at its
            // default in the record replaces the stored value. The WHERE clause has no is_deleted
            // filter, so soft-deleted rows can be updated, and setting IsDeleted true with
            // DeletedUtc hides a row from the reads. An unknown id changes no row; the affected
            // count is discarded and no error is raised.
            await connection.ExecuteAsync(
                """
                UPDATE release_documents
                SET
                    release_kind = @ReleaseKind,
                    document_status = @DocumentStatus,
                    version_no = @VersionNo,
                    replaced_by_document_id = @ReplacedByDocumentId,
                    source_type = @SourceType,
                    original_file_name = @OriginalFileName,
                    mime_type = @MimeType,
                    file_extension = @FileExtension,
                    sha256 = @Sha256,
                    file_size_bytes = @FileSizeBytes,
                    page_count = @PageCount,
                    primary_preview_page = @PrimaryPreviewPage,
                    preview_state = @PreviewState,
                    source_path = @SourcePath,
                    source_state = @SourceState,
                    managed_rel_path = @ManagedRelativePath,
                    primary_preview_rel_path = @PrimaryPreviewRelativePath,
                    imported_utc = @ImportedUtc,
                    signed_utc = @SignedUtc,
                    effective_from_utc = @EffectiveFromUtc,
                    effective_to_utc = @EffectiveToUtc,
                    issuer_notes = @IssuerNotes,
                    parser_state = @ParserState,
                    updated_utc = @UpdatedUtc,
                    created_by = @CreatedBy,
                    updated_by = @UpdatedBy,
                    is_deleted = @IsDeleted,
                    deleted_utc = @DeletedUtc
                WHERE release_document_id = @ReleaseDocumentId
                """,
                new
                {
                    ReleaseDocumentId = document.ReleaseDocumentId.ToString(),
                    ReleaseKind = ToDb(document.ReleaseKind),
                    DocumentStatus = ToDb(document.DocumentStatus),
                    VersionNo = document.VersionNo,
                    ReplacedByDocumentId = document.ReplacedByDocumentId?.ToString(),
                    document.SourceType,
                    document.OriginalFileName,
                    document.MimeType,
                    document.FileExtension,
                    document.Sha256,
                    document.FileSizeBytes,
                    document.PageCount,
                    document.PrimaryPreviewPage,
                    PreviewState = ToDb(document.PreviewState),
                    document.SourcePath,
                    SourceState = ToDb(document.SourceState),
                    document.ManagedRelativePath,
                    document.PrimaryPreviewRelativePath,
                    ImportedUtc = document.ImportedUtc.ToString("O"),
                    SignedUtc = document.SignedUtc?.ToString("O"),
                    EffectiveFromUtc = document.EffectiveFromUtc?.ToString("O"),
                    EffectiveToUtc = document.EffectiveToUtc?.ToString("O"),
                    document.IssuerNotes,
                    document.ParserState,
                    UpdatedUtc = document.UpdatedUtc.ToString("O"),
                    document.CreatedBy,
                    document.UpdatedBy,
                    IsDeleted = document.IsDeleted ? 1 : 0,
                    DeletedUtc = document.DeletedUtc?.ToString("O")
                });
        }, ct);
    }

    // ── Mapping helpers ────────────────────────────────────────────────

    private static ReleaseDocumentRecord Map(ReleaseDocumentRow row)
    {
        // Optional ids and times become null when the column text is null, empty or whitespace.
        // Each time string goes through DateTime.Parse and then ToUniversalTime. An "O" value
        // ending in Z parses to local time and is converted back, giving the same instant with
        // Kind Utc; a value with no offset is taken as local time and shifted. Malformed ids or
        // times throw, but unknown enum strings do not: the Parse helpers fall back to defaults.
        return new ReleaseDocumentRecord
        {
            ReleaseDocumentId = Guid.Parse(row.ReleaseDocumentId),
            ReleaseKind = ParseReleaseDocumentKind(row.ReleaseKind),
            DocumentStatus = ParseReleaseDocumentStatus(row.DocumentStatus),
            VersionNo = row.VersionNo,
            ReplacedByDocumentId = string.IsNullOrWhiteSpace(row.ReplacedByDocumentId)
                ? null
                : Guid.Parse(row.ReplacedByDocumentId),
            SourceType = row.SourceType,
            OriginalFileName = row.OriginalFileName,
            MimeType = row.MimeType,
            FileExtension = row.FileExtension,
            Sha256 = row.Sha256,
            FileSizeBytes = row.FileSizeBytes,
            PageCount = row.PageCount,
            PrimaryPreviewPage = row.PrimaryPreviewPage,
            PreviewState = ParseReleasePreviewState(row.PreviewState),
            SourcePath = row.SourcePath,
            SourceState = ParseReleaseSourceState(row.SourceState),
            ManagedRelativePath = row.ManagedRelativePath,
            PrimaryPreviewRelativePath = row.PrimaryPreviewRelativePath,
            ImportedUtc = DateTime.Parse(row.ImportedUtc).ToUniversalTime(),
            SignedUtc = string.IsNullOrWhiteSpace(row.SignedUtc)
                ? null
                : DateTime.Parse(row.SignedUtc).ToUniversalTime(),
            EffectiveFromUtc = string.IsNullOrWhiteSpace(row.EffectiveFromUtc)
                ? null
                : DateTime.Parse(row.EffectiveFromUtc).ToUniversalTime(),
            EffectiveToUtc = string.IsNullOrWhiteSpace(row.EffectiveToUtc)
                ? null
                : DateTime.Parse(row.EffectiveToUtc).ToUniversalTime(),
            IssuerNotes = row.IssuerNotes,
            ParserState = row.ParserState,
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
    /// Each named member is stored as a lowercase snake_case name. Any other value, such as an
    /// undefined cast integer, is stored as "model". ParseReleaseDocumentKind maps each of these
    /// strings back to the same member.
    /// </summary>
    private static string ToDb(ReleaseDocumentKind value) => value switch
    {
        ReleaseDocumentKind.Model => "model",
        ReleaseDocumentKind.Property => "property",
        ReleaseDocumentKind.GroupModel => "group_model",
        ReleaseDocumentKind.GenericConsent => "generic_consent",
        _ => "model"
    };

    /// <summary>
    /// Undefined values are stored as "draft". The five named statuses round-trip through
    /// ParseReleaseDocumentStatus unchanged.
    /// </summary>
    private static string ToDb(ReleaseDocumentStatus value) => value switch
    {
        ReleaseDocumentStatus.Draft => "draft",
        ReleaseDocumentStatus.Active => "active",
        ReleaseDocumentStatus.Superseded => "superseded",
        ReleaseDocumentStatus.Revoked => "revoked",
        ReleaseDocumentStatus.Archived => "archived",
        _ => "draft"
    };

    /// <summary>
    /// Undefined values become "none". ParseReleasePreviewState has no "none" case but reaches None
    /// through its default arm, so the round trip still holds.
    /// </summary>
    private static string ToDb(ReleasePreviewState value) => value switch
    {
        ReleasePreviewState.None => "none",
        ReleasePreviewState.Pending => "pending",
        ReleasePreviewState.Ready => "ready",
        ReleasePreviewState.Failed => "failed",
        _ => "none"
    };

    /// <summary>
    /// Here the fallback is "imported_only". ParseReleaseSourceState likewise returns ImportedOnly
    /// only through its default arm.
    /// </summary>
    private static string ToDb(ReleaseSourceState value) => value switch
    {
        ReleaseSourceState.Available => "available",
        ReleaseSourceState.Missing => "missing",
        ReleaseSourceState.Unreachable => "unreachable",
        ReleaseSourceState.ImportedOnly => "imported_only",
        _ => "imported_only"
    };

    /// <summary>
    /// Text from the database is trimmed and lowercased first, so " Group_Model " still gives
    /// GroupModel. Null skips Trim through ?. and, like any unrecognised text, yields Model.
    /// </summary>
    private static ReleaseDocumentKind ParseReleaseDocumentKind(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "model" => ReleaseDocumentKind.Model,
        "property" => ReleaseDocumentKind.Property,
        "group_model" => ReleaseDocumentKind.GroupModel,
        "generic_consent" => ReleaseDocumentKind.GenericConsent,
        _ => ReleaseDocumentKind.Model
    };

    /// <summary>
    /// This uses the same normalisation as the kind parser, and null or unknown text reads as
    /// Draft. For example, "ACTIVE" gives Active, but "enabled" gives Draft.
    /// </summary>
    private static ReleaseDocumentStatus ParseReleaseDocumentStatus(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "draft" => ReleaseDocumentStatus.Draft,
        "active" => ReleaseDocumentStatus.Active,
        "superseded" => ReleaseDocumentStatus.Superseded,
        "revoked" => ReleaseDocumentStatus.Revoked,
        "archived" => ReleaseDocumentStatus.Archived,
        _ => ReleaseDocumentStatus.Draft
    };

    /// <summary>
    /// Anything other than the three listed states, including "none", null and unknown text, reads
    /// as None.
    /// </summary>
    private static ReleasePreviewState ParseReleasePreviewState(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "pending" => ReleasePreviewState.Pending,
        "ready" => ReleasePreviewState.Ready,
        "failed" => ReleasePreviewState.Failed,
        _ => ReleasePreviewState.None
    };

    /// <summary>
    /// Anything other than the three listed states, including "imported_only", null and unknown
    /// text, reads as ImportedOnly.
    /// </summary>
    private static ReleaseSourceState ParseReleaseSourceState(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "available" => ReleaseSourceState.Available,
        "missing" => ReleaseSourceState.Missing,
        "unreachable" => ReleaseSourceState.Unreachable,
        _ => ReleaseSourceState.ImportedOnly
    };

    /// <summary>
    /// This is the flat shape Dapper fills from the SELECT aliases, so property names must match
    /// the AS aliases for the columns to be filled. Ids, enum strings and times stay as the stored
    /// text, and Map does all conversion.
    /// </summary>
    private sealed class ReleaseDocumentRow
    {
        public string ReleaseDocumentId { get; set; } = string.Empty;
        public string ReleaseKind { get; set; } = string.Empty;
        public string DocumentStatus { get; set; } = string.Empty;
        public int VersionNo { get; set; }
        public string? ReplacedByDocumentId { get; set; }
        public string SourceType { get; set; } = string.Empty;
        public string OriginalFileName { get; set; } = string.Empty;
        public string MimeType { get; set; } = string.Empty;
        public string FileExtension { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public int PageCount { get; set; }
        public int PrimaryPreviewPage { get; set; }
        public string PreviewState { get; set; } = string.Empty;
        public string? SourcePath { get; set; }
        public string SourceState { get; set; } = string.Empty;
        public string ManagedRelativePath { get; set; } = string.Empty;
        public string? PrimaryPreviewRelativePath { get; set; }
        /// <summary>
        /// Timestamps are kept as the stored "O" text. Map always parses the non-nullable ones, and
        /// parses the nullable ones only when they hold non-whitespace text.
        /// </summary>
        public string ImportedUtc { get; set; } = string.Empty;
        public string? SignedUtc { get; set; }
        public string? EffectiveFromUtc { get; set; }
        public string? EffectiveToUtc { get; set; }
        public string? IssuerNotes { get; set; }
        public string ParserState { get; set; } = string.Empty;
        public string CreatedUtc { get; set; } = string.Empty;
        public string UpdatedUtc { get; set; } = string.Empty;
        public string? CreatedBy { get; set; }
        public string? UpdatedBy { get; set; }
        /// <summary>
        /// This holds the stored 1 or 0, and Map treats any non-zero value as deleted.
        /// </summary>
        public int IsDeleted { get; set; }
        public string? DeletedUtc { get; set; }
    }
}

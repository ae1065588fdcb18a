/*
 * Records for model and property releases. They cover imported release documents, people, property
 * subjects, groups and their members, assignments of documents to coverage scopes, and
 * per-document consent metadata. They also cover counters from maintenance and validation passes,
 * submission summaries, and validation profiles with their rules. Records refer to each other by
 * Guid ids such as ReleaseDocumentId, GroupId and PersonId, and most carry audit timestamps and
 * IsDeleted/DeletedUtc soft-delete fields. Document kind, status, preview state and source state
 * use enums, while most other states are strings with defaults such as "unknown", "confirmed" or
 * "active".
 */
using SytaRio.Core.Enums;

namespace SytaRio.Core.Models;

/// <summary>
/// All three members are required. The two flags say separately whether an existing document record
/// and an existing stored artifact were reused.
/// </summary>
public sealed class ReleaseImportResult
{
    public required ReleaseDocumentRecord Document { get; init; }
    public required bool ReusedExistingDocument { get; init; }
    public required bool ReusedExistingArtifact { get; init; }
}

public sealed class ReleaseDocumentRecord
{
    public Guid ReleaseDocumentId { get; set; }
    public ReleaseDocumentKind ReleaseKind { get; set; }
    /// <summary>
    /// A new record defaults to the "hybrid_import" source type, the generic binary MIME type and
    /// version 1.
    /// </summary>
    public string SourceType { get; set; } = "hybrid_import";
    public string OriginalFileName { get; set; } = string.Empty;
    public string MimeType { get; set; } = "application/octet-stream";
    public string FileExtension { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public int VersionNo { get; set; } = 1;
    public ReleaseDocumentStatus DocumentStatus { get; set; }
    /// <summary>
    /// Holds the id of the document that supersedes this one, or null when none does.
    /// </summary>
    public Guid? ReplacedByDocumentId { get; set; }
    public int PageCount { get; set; }
    /// <summary>
    /// The preview page number starts at 1 by default, while PageCount starts at 0.
    /// </summary>
    public int PrimaryPreviewPage { get; set; } = 1;
    public string ManagedRelativePath { get; set; } = string.Empty;
    public ReleasePreviewState PreviewState { get; set; }
    public string ParserState { get; set; } = "manual";
    public string? SourcePath { get; set; }
    public ReleaseSourceState SourceState { get; set; }
    public string? PrimaryPreviewRelativePath { get; set; }
    /// <summary>
    /// The full-path properties sit beside the relative paths; nothing in this type derives one
    /// from the other.
    /// </summary>
    public string? ManagedFullPath { get; set; }
    public string? PrimaryPreviewPath { get; set; }
    public DateTime ImportedUtc { get; set; }
    public DateTime? SignedUtc { get; set; }
    public DateTime? EffectiveFromUtc { get; set; }
    public DateTime? EffectiveToUtc { get; set; }
    public string? IssuerNotes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }

    /// <summary>
    /// Falls back to the hash followed by the extension when the file name is blank. For example,
    /// Sha256 "ab12" and FileExtension ".pdf" give "ab12.pdf", and if both are empty the result is
    /// an empty string.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(OriginalFileName)
            ? OriginalFileName
            : Sha256 + FileExtension;
}

public sealed class ReleasePersonRecord
{
    public Guid PersonId { get; set; }
    public string CanonicalName { get; set; } = string.Empty;
    public string? LegalName { get; set; }
    public string AgeCategory { get; set; } = "unknown";
    public string IdentityStatus { get; set; } = "confirmed";
    public string? Notes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }

    /// <summary>
    /// Only CanonicalName is consulted; LegalName plays no part, and a blank name shows as
    /// "(Unnamed person)".
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(CanonicalName)
            ? CanonicalName
            : "(Unnamed person)";
}

public sealed class PropertySubjectRecord
{
    public Guid PropertySubjectId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string SubjectKind { get; set; } = "private_property";
    public string? OwnerDisplayName { get; set; }
    public string? LocationHint { get; set; }
    public string IdentityStatus { get; set; } = "confirmed";
    /// <summary>
    /// A new property subject defaults to kind "private_property" and to a release requirement of
    /// "required".
    /// </summary>
    public string DefaultReleaseRequirement { get; set; } = "required";
    public string? Notes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }
}

public sealed class ReleaseGroupRecord
{
    public Guid GroupId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string GroupKind { get; set; } = "custom";
    public string? Notes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }
}

/// <summary>
/// Links one person to one group by id. Unlike the group record, it has no soft-delete fields.
/// </summary>
public sealed class ReleaseGroupMemberRecord
{
    public Guid GroupMemberId { get; set; }
    public Guid GroupId { get; set; }
    public Guid PersonId { get; set; }
    public DateTime CreatedUtc { get; set; }
}

public sealed class ReleaseAssignmentRecord
{
    public Guid AssignmentId { get; set; }
    public Guid ReleaseDocumentId { get; set; }
    /// <summary>
    /// Coverage defaults to the "image" scope type with "active" status, and ScopeKey and ScopeJson
    /// are optional details of that scope.
    /// </summary>
    public string CoverageScopeType { get; set; } = "image";
    public string CoverageStatus { get; set; } = "active";
    public string? ScopeKey { get; set; }
    public string? ScopeJson { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }
}

/// <summary>
/// Belongs to one document through ReleaseDocumentId. Scope, territory and completeness start as
/// "unknown", and every presence flag starts false.
/// </summary>
public sealed class ReleaseConsentMetadata
{
    public Guid ConsentMetadataId { get; set; }
    public Guid ReleaseDocumentId { get; set; }
    public string ConsentScope { get; set; } = "unknown";
    public string TerritoryScope { get; set; } = "unknown";
    public string? UsageRestrictionsJson { get; set; }
    public string CompletenessState { get; set; } = "unknown";
    public bool SignaturePresent { get; set; }
    public bool DatePresent { get; set; }
    public bool WitnessPresent { get; set; }
    public bool GuardianSignaturePresent { get; set; }
    public bool TranslatorPresent { get; set; }
    public string? DocumentLanguage { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>
/// Counters from one maintenance pass: documents scanned and updated, then tallies per source state
/// and per preview state.
/// </summary>
public sealed class ReleaseDocumentMaintenanceResult
{
    public int DocumentsScanned { get; set; }
    public int DocumentsUpdated { get; set; }
    public int SourceAvailableCount { get; set; }
    public int SourceMissingCount { get; set; }
    public int SourceUnreachableCount { get; set; }
    public int SourceImportedOnlyCount { get; set; }
    public int PreviewReadyCount { get; set; }
    public int PreviewMissingCount { get; set; }
    public int PreviewFailedCount { get; set; }
}

public sealed class ReleaseSubmissionSummary
{
    /// <summary>
    /// The default profile code and name match the defaults of ReleaseValidationProfileRecord.
    /// </summary>
    public string ValidationProfileCode { get; set; } = "generic_commercial";
    public string ValidationProfileName { get; set; } = "Generic Commercial Stock";
    public int TotalImages { get; set; }
    public int CommercialReadyCount { get; set; }
    public int EditorialOnlyCount { get; set; }
    public int BlockedCount { get; set; }
    public int BlockerCount { get; set; }
    public int WarningCount { get; set; }
    public IReadOnlyList<ReleaseSubmissionIssueSummary> TopIssues { get; set; } = [];
}

public sealed class ReleaseSubmissionIssueSummary
{
    public string Severity { get; set; } = "info";
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int Count { get; set; }

    /// <summary>
    /// Upper-cases only the first character using invariant culture, so "warning" becomes "Warning"
    /// and "x" becomes "X". A blank or whitespace-only severity shows as "Info", while " warning"
    /// with a leading space stays unchanged.
    /// </summary>
    public string SeverityDisplay =>
        !string.IsNullOrWhiteSpace(Severity)
            ? char.ToUpperInvariant(Severity[0]) + Severity[1..]
            : "Info";
}

public sealed class ReleaseValidationMaintenanceResult
{
    public int CatalogsScanned { get; set; }
    public int CatalogsSucceeded { get; set; }
    public int CatalogsFailed { get; set; }
    public int FilesProcessed { get; set; }
    /// <summary>
    /// Lists the catalogs behind CatalogsFailed; it starts empty.
    /// </summary>
    public IReadOnlyList<string> FailedCatalogs { get; set; } = [];
}

public sealed class ReleaseValidationProfileRecord
{
    public Guid ValidationProfileId { get; set; }
    public string ProfileCode { get; set; } = "generic_commercial";
    public string DisplayName { get; set; } = "Generic Commercial Stock";
    public string ProfileKind { get; set; } = "generic_commercial";
    public bool IsSystem { get; set; } = true;
    public bool IsDefault { get; set; }
    /// <summary>
    /// A new profile starts as a system profile at version 1, with an empty JSON object as its
    /// rules.
    /// </summary>
    public string RulesJson { get; set; } = "{}";
    public int Version { get; set; } = 1;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }
}

public sealed class ReleaseValidationProfileRules
{
    /// <summary>
    /// By default, missing coverage maps to "required_missing", and unresolved links and a missing
    /// guardian map to "review_needed".
    /// </summary>
    public string MissingCoverageStatus { get; set; } = "required_missing";
    public string UnresolvedLinksStatus { get; set; } = "review_needed";
    public string GuardianMissingStatus { get; set; } = "review_needed";
    /// <summary>
    /// Both flags are off by default, and an assignment without subject bindings maps to
    /// "attached".
    /// </summary>
    public bool RequireExplicitSubjectBindings { get; set; }
    public bool AllowEditorialFallback { get; set; }
    public string AssignedWithoutSubjectBindingsStatus { get; set; } = "attached";
}

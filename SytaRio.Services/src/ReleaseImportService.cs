/*
 * Imports a release document file: storage first makes a managed copy and reports its SHA-256,
 * then the repository is checked for a document with that hash. A match is returned as is, with
 * its full storage paths resolved from the stored relative paths. Otherwise a new draft document
 * and an empty consent record are built from the artifact's details and inserted together. The
 * result says whether the document and the stored artifact were new or reused.
 */
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class ReleaseImportService : IReleaseImportService
{
    private readonly ReleaseDocumentRepository _releaseDocumentRepository;
    private readonly IReleaseStorageService _releaseStorageService;
    private readonly ILogger<ReleaseImportService> _logger;

    public ReleaseImportService(
        ReleaseDocumentRepository releaseDocumentRepository,
        IReleaseStorageService releaseStorageService,
        ILogger<ReleaseImportService> logger)
    {
        _releaseDocumentRepository = releaseDocumentRepository;
        _releaseStorageService = releaseStorageService;
        _logger = logger;
    }

    public async Task<ReleaseImportResult> ImportDocumentAsync(
        string sourcePath,
        ReleaseDocumentKind releaseKind,
        CancellationToken ct = default)
    {
        // The managed copy is made before the duplicate check, so storage runs even when the
        // document already exists; ReusedExistingArtifact reports what storage did.
        var artifact = await _releaseStorageService.ImportManagedCopyAsync(sourcePath, ct);
        var existing = await _releaseDocumentRepository.GetBySha256Async(artifact.Sha256, ct);
        // On reuse the existing record keeps its own kind and fields; releaseKind is not applied
        // to it.
        if (existing is not null)
        {
            // Full paths are not taken from the lookup; they are resolved from the relative paths
            // each time.
            existing.ManagedFullPath = _releaseStorageService.ResolveManagedFullPath(existing.ManagedRelativePath);
            existing.PrimaryPreviewPath = _releaseStorageService.ResolvePreviewFullPath(existing.PrimaryPreviewRelativePath);
            _logger.LogInformation("[RELEASE-IMPORT] Reused existing document id={releaseDocumentId} sha256={sha256}", existing.ReleaseDocumentId, artifact.Sha256);
            return new ReleaseImportResult
            {
                Document = existing,
                ReusedExistingDocument = true,
                ReusedExistingArtifact = artifact.ReusedExistingArtifact
            };
        }

        // One timestamp is shared so ImportedUtc, CreatedUtc and UpdatedUtc are equal on a new
        // record.
        var now = DateTime.UtcNow;
        var document = new ReleaseDocumentRecord
        {
            ReleaseDocumentId = Guid.NewGuid(),
            ReleaseKind = releaseKind,
            DocumentStatus = ReleaseDocumentStatus.Draft,
            VersionNo = 1,
            SourceType = "hybrid_import",
            OriginalFileName = artifact.OriginalFileName,
            MimeType = artifact.MimeType,
            FileExtension = artifact.FileExtension,
            Sha256 = artifact.Sha256,
            FileSizeBytes = artifact.FileSizeBytes,
            PageCount = artifact.PageCount,
            PrimaryPreviewPage = artifact.PrimaryPreviewPage,
            PreviewState = artifact.PreviewState,
            SourcePath = Path.GetFullPath(sourcePath),
            SourceState = artifact.SourceState,
            ManagedRelativePath = artifact.ManagedRelativePath,
            PrimaryPreviewRelativePath = artifact.PrimaryPreviewRelativePath,
            ManagedFullPath = artifact.ManagedFullPath,
            PrimaryPreviewPath = artifact.PrimaryPreviewFullPath,
            ImportedUtc = now,
            ParserState = "manual",
            CreatedUtc = now,
            UpdatedUtc = now
        };

        // Consent details start as "unknown" and are linked to the new document by its id.
        var consentMetadata = new ReleaseConsentMetadata
        {
            ConsentMetadataId = Guid.NewGuid(),
            ReleaseDocumentId = document.ReleaseDocumentId,
            ConsentScope = "unknown",
            TerritoryScope = "unknown",
            CompletenessState = "unknown",
            CreatedUtc = now,
            UpdatedUtc = now
        };

        // The document and its consent metadata go to the repository in one call.
        await _releaseDocumentRepository.InsertAsync(document, consentMetadata, ct);
        _logger.LogInformation("[RELEASE-IMPORT] Imported new document id={releaseDocumentId} sha256={sha256} kind={releaseKind}", document.ReleaseDocumentId, document.Sha256, releaseKind);

        return new ReleaseImportResult
        {
            Document = document,
            ReusedExistingDocument = false,
            ReusedExistingArtifact = artifact.ReusedExistingArtifact
        };
    }
}

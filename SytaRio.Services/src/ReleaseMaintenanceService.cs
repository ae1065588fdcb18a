/*
 * Rechecks stored release documents against the file system and reruns validation for each library
 * catalog. RecheckReleaseDocumentsAsync loads every document record and rebuilds its managed and
 * preview full paths through the storage service. It then derives fresh source and preview states,
 * tallies them into the result, and writes back only the records whose states changed.
 * RecomputeValidationSnapshotsAsync walks the catalogs and hands each one to the image release
 * service. A failure in one catalog is logged and recorded without stopping the run.
 */
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class ReleaseMaintenanceService : IReleaseMaintenanceService
{
    private readonly ILibraryService _libraryService;
    private readonly ReleaseDocumentRepository _releaseDocumentRepository;
    private readonly IReleaseStorageService _releaseStorageService;
    private readonly IImageReleaseService _imageReleaseService;
    private readonly ILogger<ReleaseMaintenanceService> _logger;

    public ReleaseMaintenanceService(
        ILibraryService libraryService,
        ReleaseDocumentRepository releaseDocumentRepository,
        IReleaseStorageService releaseStorageService,
        IImageReleaseService imageReleaseService,
        ILogger<ReleaseMaintenanceService> logger)
    {
        _libraryService = libraryService;
        _releaseDocumentRepository = releaseDocumentRepository;
        _releaseStorageService = releaseStorageService;
        _imageReleaseService = imageReleaseService;
        _logger = logger;
    }

    public async Task<ReleaseDocumentMaintenanceResult> RecheckReleaseDocumentsAsync(CancellationToken ct = default)
    {
        // All records are loaded before the loop, so DocumentsScanned is fixed up front. A
        // cancellation partway through throws instead of returning partial counts.
        var documents = await _releaseDocumentRepository.GetAllAsync(ct);
        var result = new ReleaseDocumentMaintenanceResult
        {
            DocumentsScanned = documents.Count,
        };

        foreach (var document in documents)
        {
            // Cancellation is checked once per document. Records already written by UpdateAsync in
            // earlier iterations stay written.
            ct.ThrowIfCancellationRequested();

            // Full paths are rebuilt from the stored relative paths on every run, so they follow
            // the current store root. Changing only these paths never triggers the update below.
            document.ManagedFullPath = _releaseStorageService.ResolveManagedFullPath(document.ManagedRelativePath);
            document.PrimaryPreviewPath = _releaseStorageService.ResolvePreviewFullPath(document.PrimaryPreviewRelativePath);

            // The old states are captured before they are overwritten so the change test after the
            // tallies can compare them.
            var previousSourceState = document.SourceState;
            var previousPreviewState = document.PreviewState;
            // Only image documents use this flag, as a fallback preview in ResolvePreviewState.
            var managedExists = !string.IsNullOrWhiteSpace(document.ManagedFullPath) && File.Exists(document.ManagedFullPath);
            document.SourceState = ResolveSourceState(document.SourcePath);
            document.PreviewState = ResolvePreviewState(document, managedExists);

            switch (document.SourceState)
            {
                case ReleaseSourceState.Available:
                    result.SourceAvailableCount++;
                    break;
                case ReleaseSourceState.Missing:
                    result.SourceMissingCount++;
                    break;
                case ReleaseSourceState.Unreachable:
                    result.SourceUnreachableCount++;
                    break;
                // Any other state lands here, including ImportedOnly, which ResolveSourceState
                // returns for an empty source path.
                default:
                    result.SourceImportedOnlyCount++;
                    break;
            }

            switch (document.PreviewState)
            {
                case ReleasePreviewState.Ready:
                    result.PreviewReadyCount++;
                    break;
                case ReleasePreviewState.Failed:
                    result.PreviewFailedCount++;
                    break;
                // MissingAssets and any other preview value are counted as missing.
                default:
                    result.PreviewMissingCount++;
                    break;
            }

            // A write and a new UpdatedUtc happen only when a state changed. Rerunning over
            // unchanged files therefore writes nothing.
            if (document.SourceState != previousSourceState || document.PreviewState != previousPreviewState)
            {
                document.UpdatedUtc = DateTime.UtcNow;
                await _releaseDocumentRepository.UpdateAsync(document, ct);
                result.DocumentsUpdated++;
            }
        }

        _logger.LogInformation(
            "[RELEASE-MAINT] Rechecked documents scanned={Scanned} updated={Updated} available={Available} missing={Missing} unreachable={Unreachable} importedOnly={ImportedOnly}",
            result.DocumentsScanned,
            result.DocumentsUpdated,
            result.SourceAvailableCount,
            result.SourceMissingCount,
            result.SourceUnreachableCount,
            result.SourceImportedOnlyCount);

        return result;
    }

    public async Task<ReleaseValidationMaintenanceResult> RecomputeValidationSnapshotsAsync(CancellationToken ct = default)
    {
        var catalogs = await _libraryService.GetCatalogsAsync(ct);
        var failedCatalogs = new List<string>();

        var result = new ReleaseValidationMaintenanceResult
        {
            CatalogsScanned = catalogs.Count,
        };

        foreach (var catalog in catalogs)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // A missing database file is turned into an exception. The catalog then goes
                // through the same failure path, and the service is not called for it.
                if (!File.Exists(catalog.DbPath))
                {
                    throw new FileNotFoundException("Catalog database was not found.", catalog.DbPath);
                }

                // The service's processed count is added to FilesProcessed only when the call
                // returns.
                var processed = await _imageReleaseService.RecomputeValidationForCatalogAsync(catalog.FolderPath, catalog.DbPath, ct);
                result.CatalogsSucceeded++;
                result.FilesProcessed += processed;
            }
            catch (Exception ex)
            {
                // Any exception is caught here, including a cancellation raised inside the service
                // call. Such a catalog is counted as failed, and its folder path is collected for
                // the result.
                result.CatalogsFailed++;
                failedCatalogs.Add(catalog.FolderPath);
                _logger.LogWarning(ex, "[RELEASE-MAINT] Validation recompute failed for {CatalogPath}", catalog.FolderPath);
            }
        }

        result.FailedCatalogs = failedCatalogs;

        _logger.LogInformation(
            "[RELEASE-MAINT] Recomputed validation catalogs={Catalogs} succeeded={Succeeded} failed={Failed} files={Files}",
            result.CatalogsScanned,
            result.CatalogsSucceeded,
            result.CatalogsFailed,
            result.FilesProcessed);

        return result;
    }

    /// <summary>
    /// The source is ImportedOnly when no path is stored, Available when the file exists, and
    /// otherwise Unreachable for UNC paths or Missing for local ones. For example, an absent
    /// "\\host\share\a.pdf" gives Unreachable, and an absent "C:\docs\a.pdf" gives Missing.
    /// </summary>
    private static ReleaseSourceState ResolveSourceState(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return ReleaseSourceState.ImportedOnly;
        }

        var normalizedSourcePath = Path.GetFullPath(sourcePath);
        if (File.Exists(normalizedSourcePath))
        {
            return ReleaseSourceState.Available;
        }

        var isUncPath = normalizedSourcePath.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase);
        return isUncPath
            ? ReleaseSourceState.Unreachable
            : ReleaseSourceState.Missing;
    }

    /// <summary>
    /// Rules are tried in order. An existing preview file means Ready. For an image MIME type, the
    /// managed copy serves as the preview, so the result is Ready if that copy exists and Failed if
    /// not. A non-image with a recorded preview path whose file is absent is Failed. With no
    /// preview path, the result is MissingAssets.
    /// </summary>
    private static ReleasePreviewState ResolvePreviewState(ReleaseDocumentRecord document, bool managedExists)
    {
        if (!string.IsNullOrWhiteSpace(document.PrimaryPreviewPath) && File.Exists(document.PrimaryPreviewPath))
        {
            return ReleasePreviewState.Ready;
        }

        if (document.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return managedExists
                ? ReleasePreviewState.Ready
                : ReleasePreviewState.Failed;
        }

        if (!string.IsNullOrWhiteSpace(document.PrimaryPreviewRelativePath))
        {
            return ReleasePreviewState.Failed;
        }

        return ReleasePreviewState.MissingAssets;
    }
}

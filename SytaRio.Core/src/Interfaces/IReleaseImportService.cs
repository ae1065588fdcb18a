/*
 * Imports one release document from a source path as the given ReleaseDocumentKind, returning a
 * ReleaseImportResult.
 */
using SytaRio.Core.Enums;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IReleaseImportService
{
    Task<ReleaseImportResult> ImportDocumentAsync(
        string sourcePath,
        ReleaseDocumentKind releaseKind,
        CancellationToken ct = default);
}

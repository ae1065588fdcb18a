/*
 * Exposes the release store root, resolves managed and preview relative paths to full paths, and
 * imports a managed copy of a source file.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IReleaseStorageService
{
    string GetReleaseStoreRoot();

    string ResolveManagedFullPath(string managedRelativePath);

    string ResolvePreviewFullPath(string previewRelativePath);

    Task<ManagedReleaseArtifact> ImportManagedCopyAsync(
        string sourcePath,
        CancellationToken ct = default);
}

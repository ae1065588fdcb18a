/*
 * Keeps a content-addressed store under "ReleaseStore" in the shared data folder. An imported file
 * is hashed with SHA-256 and copied to objects/<first two hex>/<next two hex>/<hash><extension>.
 * An existing object with the same name is reused instead of copied again. The Resolve methods
 * turn stored relative paths back into full paths under the same root. Image files act as their
 * own preview, while other types get no preview path.
 */
using System.Security.Cryptography;
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class ReleaseStorageService : IReleaseStorageService
{
    private readonly string _releaseStoreRoot;
    private readonly ILogger<ReleaseStorageService> _logger;

    public ReleaseStorageService(
        string sharedDataPath,
        ILogger<ReleaseStorageService> logger)
    {
        // Every relative path produced or resolved here is relative to this root.
        _releaseStoreRoot = Path.Combine(sharedDataPath, "ReleaseStore");
        _logger = logger;

        // Both subfolders are created at construction, and CreateDirectory does nothing if they
        // already exist.
        Directory.CreateDirectory(Path.Combine(_releaseStoreRoot, "objects"));
        Directory.CreateDirectory(Path.Combine(_releaseStoreRoot, "previews"));
    }

    public string GetReleaseStoreRoot() => _releaseStoreRoot;

    public string ResolveManagedFullPath(string managedRelativePath)
    {
        // No existence check is made here; callers such as the maintenance recheck test the file
        // themselves.
        return Path.Combine(_releaseStoreRoot, managedRelativePath);
    }

    public string? ResolvePreviewFullPath(string? previewRelativePath)
    {
        // Records without a preview resolve to null rather than to the store root itself.
        return string.IsNullOrWhiteSpace(previewRelativePath)
            ? null
            : Path.Combine(_releaseStoreRoot, previewRelativePath);
    }

    public async Task<ManagedReleaseArtifact> ImportManagedCopyAsync(string sourcePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException("Source path is required.", nameof(sourcePath));
        }

        // The path is made absolute first, so hashing, the log and the returned artifact all use
        // the same absolute path.
        var normalizedSourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(normalizedSourcePath))
        {
            throw new FileNotFoundException("Release document source file was not found.", normalizedSourcePath);
        }

        var fileInfo = new FileInfo(normalizedSourcePath);
        // The file is read once to hash it and again below to copy it.
        var sha256 = await ComputeSha256Async(normalizedSourcePath, ct);
        var extension = NormalizeExtension(fileInfo.Extension);
        var mimeType = ResolveMimeType(extension);
        // Because the hash is 64 lowercase hex characters, the slices always exist. For example, a
        // hash beginning "ab12" with ".png" lands in objects/ab/12/<hash>.png.
        var managedRelativePath = Path.Combine(
            "objects",
            sha256[..2],
            sha256.Substring(2, 2),
            sha256 + extension);
        var managedFullPath = ResolveManagedFullPath(managedRelativePath);

        Directory.CreateDirectory(Path.GetDirectoryName(managedFullPath)!);

        // A matching object name implies the same content and extension, so the copy is skipped
        // and reused is reported as true.
        var reusedExistingArtifact = File.Exists(managedFullPath);
        if (!reusedExistingArtifact)
        {
            await using var sourceStream = File.Open(normalizedSourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // CreateNew throws instead of overwriting if the object appears after the existence
            // check.
            var targetStream = File.Open(managedFullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            try
            {
                await using (targetStream)
                {
                    await sourceStream.CopyToAsync(targetStream, ct);
                }
            }
            catch
            {
                // An interrupted copy must not remain under the hash name.
                File.Delete(managedFullPath);
                throw;
            }
        }

        // For images the preview points at the managed object itself, so no separate preview file
        // is written.
        var isImage = IsPreviewableImageExtension(extension);
        var previewRelativePath = isImage ? managedRelativePath : null;
        var previewFullPath = isImage ? managedFullPath : null;

        _logger.LogInformation(
            "[RELEASE-STORE] Imported source={sourcePath} sha256={sha256} reused={reusedExistingArtifact}",
            normalizedSourcePath,
            sha256,
            reusedExistingArtifact);

        // PageCount is 1 for every non-PDF and 0 for PDFs. SourceState checks the source file
        // again after the copy.
        return new ManagedReleaseArtifact
        {
            OriginalFileName = fileInfo.Name,
            MimeType = mimeType,
            FileExtension = extension,
            Sha256 = sha256,
            FileSizeBytes = fileInfo.Length,
            ManagedRelativePath = managedRelativePath,
            ManagedFullPath = managedFullPath,
            PrimaryPreviewRelativePath = previewRelativePath,
            PrimaryPreviewFullPath = previewFullPath,
            PageCount = !string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
            PrimaryPreviewPage = 1,
            PreviewState = isImage ? ReleasePreviewState.Ready : ReleasePreviewState.MissingAssets,
            SourceState = File.Exists(normalizedSourcePath) ? ReleaseSourceState.Available : ReleaseSourceState.ImportedOnly,
            ReusedExistingArtifact = reusedExistingArtifact,
        };
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha256 = SHA256.Create();
        var hashBytes = await sha256.ComputeHashAsync(stream, ct);
        // Lowercasing the hex keeps object names and folder shards consistent, since the extension
        // is lowercased too.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static string NormalizeExtension(string? extension)
    {
        // A file without an extension is stored as ".bin". Trimming and lowercasing let ".PNG" and
        // ".png" share one object name and one MIME type.
        return string.IsNullOrWhiteSpace(extension)
            ? ".bin"
            : extension.Trim().ToLowerInvariant();
    }

    private static bool IsPreviewableImageExtension(string extension)
    {
        // The comparison is case-sensitive, so it depends on NormalizeExtension having lowercased
        // the value.
        return extension is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp" or ".tif" or ".tiff";
    }

    private static string ResolveMimeType(string extension)
    {
        // Each previewable image extension maps to an "image/" type, which ResolvePreviewState
        // relies on. Everything else, ".bin" included, becomes application/octet-stream.
        return extension switch
        {
            ".pdf" => "application/pdf",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".tif" => "image/tiff",
            ".tiff" => "image/tiff",
            _ => "application/octet-stream",
        };
    }
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Provides thumbnail management and retrieval functionality.
/// </summary>
public interface IThumbnailService
{
    /// <summary>
    /// Sets the catalog root used by storage-oriented convenience APIs.
    /// </summary>
    /// <param name="catalogRoot">The catalog root folder path.</param>
    void SetCatalogRoot(string catalogRoot);

    /// <summary>
    /// Gets the thumbnail resource identifier for a file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="catalogRoot">The catalog root folder path.</param>
    /// <returns>The thumbnail resource identifier, or null if not available.</returns>
    string? GetThumbnailPath(string filePath, string catalogRoot);

    /// <summary>
    /// Gets a thumbnail resource identifier by its unique identifier.
    /// </summary>
    /// <param name="thumbnailGuid">The thumbnail unique identifier.</param>
    /// <param name="catalogRoot">The catalog root folder path.</param>
    /// <returns>The thumbnail resource identifier, or null if not found.</returns>
    string? GetThumbnailPathByGuid(string thumbnailGuid, string catalogRoot);

    /// <summary>
    /// Gets the preferred thumbnail resource identifier by unique identifier, including native WebP support.
    /// </summary>
    /// <param name="thumbnailGuid">The thumbnail unique identifier.</param>
    /// <param name="catalogRoot">The catalog root folder path.</param>
    /// <returns>The thumbnail resource identifier, or null if not found.</returns>
    string? GetPreferredThumbnailPathByGuid(string thumbnailGuid, string catalogRoot);

    /// <summary>
    /// Gets an existing thumbnail resource identifier by unique identifier without generating a replacement.
    /// </summary>
    /// <param name="thumbnailGuid">The thumbnail unique identifier.</param>
    /// <param name="catalogRoot">The catalog root folder path.</param>
    /// <returns>The existing thumbnail resource identifier, or null if none exists.</returns>
    string? TryGetExistingThumbnailPathByGuid(string thumbnailGuid, string catalogRoot);

    /// <summary>
    /// Gets or creates a thumbnail unique identifier for a file path.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="catalogRoot">The catalog root folder path.</param>
    /// <returns>The thumbnail unique identifier.</returns>
    string GetOrCreateThumbnailGuid(string filePath, string catalogRoot);

    /// <summary>
    /// Checks if a thumbnail exists for a file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>True if thumbnail exists, false otherwise.</returns>
    bool ThumbnailExists(string filePath);

    /// <summary>
    /// Generates a thumbnail for a file if it doesn't already exist.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The thumbnail resource identifier.</returns>
    Task<string> GenerateThumbnailIfNeeded(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Ensures a thumbnail exists for the specified file using deterministic source reads.
    /// Raw files attempt Magick normalization and fall back to the embedded RAW preview chain.
    /// </summary>
    /// <param name="filePath">The source file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The generation result.</returns>
    Task<ThumbnailGenerationResult> EnsureThumbnailAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Ensures a thumbnail exists for the specified file using preloaded file bytes when possible.
    /// </summary>
    /// <param name="filePath">The source file path.</param>
    /// <param name="fileBytes">The preloaded source file bytes.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The generation result.</returns>
    Task<ThumbnailGenerationResult> EnsureThumbnailAsync(string filePath, byte[] fileBytes, CancellationToken ct = default);

    /// <summary>
    /// Attempts extraction-only embedded RAW thumbnail generation without falling back to Magick normalization.
    /// </summary>
    /// <param name="filePath">The source RAW file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The extraction result.</returns>
    Task<ThumbnailGenerationResult> TryEnsureEmbeddedRawThumbnailAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Attempts extraction-only embedded RAW thumbnail generation using preloaded file bytes.
    /// </summary>
    /// <param name="filePath">The source RAW file path.</param>
    /// <param name="fileBytes">The preloaded source file bytes.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The extraction result.</returns>
    Task<ThumbnailGenerationResult> TryEnsureEmbeddedRawThumbnailAsync(string filePath, byte[] fileBytes, CancellationToken ct = default);

    /// <summary>
    /// Forces regeneration of the thumbnail for a file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The generation result.</returns>
    Task<ThumbnailGenerationResult> RefreshThumbnailAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Tries to get a cached thumbnail resource identifier for a file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>The thumbnail resource identifier if cached, null otherwise.</returns>
    string? TryGetCached(string filePath);

    /// <summary>
    /// Gets a thumbnail for a file, generating it if necessary.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The thumbnail resource identifier.</returns>
    Task<string> GetThumbnailAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Waits for any pending thumbnail write operations to complete.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    Task WaitForPendingWritesAsync(CancellationToken ct = default);

    /// <summary>
    /// Refreshes the thumbnail for a workflow file while preserving the workflow identity descriptor.
    /// </summary>
    Task<ThumbnailGenerationResult?> RefreshThumbnailAsync(DuplicateImageFile file, CancellationToken ct = default) => Task.FromResult<ThumbnailGenerationResult?>(null);
}

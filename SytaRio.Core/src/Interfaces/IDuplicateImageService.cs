using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// CreatePreviewAsync returns null unless overridden, so a viewer must handle files with no
/// preview.
/// </summary>
public interface IDuplicateImageService
{
    /// <summary>
    /// Passing null for progress means no progress is reported.
    /// </summary>
    Task<DuplicateImageSearchResult> SearchAsync(
        DuplicateImageSearchRequest request,
        IProgress<DuplicateImageSearchProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Loads a preview for <paramref name="file"/>. Null means "no preview".
    /// The default implementation loads nothing.
    /// </summary>
    Task<byte[]?> CreatePreviewAsync(DuplicateImageFile file, CancellationToken ct = default)
        => Task.FromResult<byte[]?>(null);
}

/// <summary>
/// By default ReadDetailsAsync returns its input and SaveSignaturesAsync returns false. A false
/// result means signatures were not stored and may need computing again.
/// </summary>
public interface IDuplicateImageCatalogReader
{
    Task<DuplicateImageCatalogSnapshot> ReadAsync(
        DuplicateImageSearchRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Resolves the details of a single file. The default implementation returns the file unchanged.
    /// </summary>
    Task<DuplicateImageFile> ReadDetailsAsync(
        DuplicateImageFile file,
        CancellationToken ct = default) => Task.FromResult(file);

    /// <summary>
    /// Writes computed signatures back to the catalog. The default implementation saves nothing
    /// and returns false.
    /// </summary>
    Task<bool> SaveSignaturesAsync(
        DuplicateImageFile file,
        DuplicateImageSignatures signatures,
        CancellationToken ct = default) => Task.FromResult(false);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// User-selected deletion of exact-duplicate image files. This service
/// persists nothing: observers learn of actual removals only through the
/// <c>IFileManagerDataPushService</c> change events it triggers.
/// </summary>
public interface IDuplicateImageDeletionService
{
    /// <summary>
    /// True only on Windows with the Recycle Bin capability registered;
    /// permanent deletion stays available regardless.
    /// </summary>
    bool CanRecycle(IReadOnlyList<DuplicateImageFile> files);

    /// <summary>
    /// Removes the selected files. Never deletes an entire duplicate group:
    /// requests covering all N resolved members, or not covering at least
    /// one resolved member, are rejected wholesale with one batch-level
    /// result.
    /// </summary>
    Task<DuplicateImageDeletionResult> DeleteAsync(
        DuplicateImageDeletionRequest request,
        CancellationToken ct = default);
}

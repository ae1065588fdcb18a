using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Deletes files selected in the file manager. The Recycle Bin variant is available
/// only on Windows; on other platforms callers fall back to permanent deletion.
/// </summary>
public interface IFileDeletionService
{
    /// <summary>
    /// With permanent false, items go to the Recycle Bin, which only Windows offers.
    /// </summary>
    Task<FileDeletionResult> DeleteFilesAsync(
        IReadOnlyList<string> filePaths,
        bool permanent,
        CancellationToken ct = default);

    /// <summary>
    /// Check before choosing recycling; otherwise delete permanently.
    /// </summary>
    bool CanRecycle(IReadOnlyList<string> filePaths);
}

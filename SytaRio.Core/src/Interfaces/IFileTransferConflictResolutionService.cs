using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// One front-door webview round trip: surfaces the modal and resolves with the
/// user's choice, optionally carrying an <see cref="SytaRio.Core.Models.ImageDiffPayload"/>
/// so the hosting view can open it in its existing Image Diff surface.
/// </summary>
public interface IFileTransferConflictResolutionService
{
    /// <summary>
    /// Resolves when the user picks; the result may carry an image diff payload for the host.
    /// </summary>
    Task<FileTransferConflictResolution> ResolveConflictAsync(
        FileTransferConflictRequest request,
        CancellationToken ct = default);
}

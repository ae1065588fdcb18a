using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// One front-door webview round trip: asks the user whether the file manager
/// should start at its last-exited location, and remembers a published consent.
/// </summary>
public interface IFileTransferHistoryDecisionService
{
    /// <summary>
    /// Resolves with the user's choice to start at the last exited location and remembers published
    /// consent.
    /// </summary>
    Task<FileTransferHistoryAction> DecideAsync(
        FileTransferHistoryRequest request,
        CancellationToken ct = default);
}

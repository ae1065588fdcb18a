namespace SytaRio.Core.Models;

/// <summary>
/// The device root plus the one folder whose safe-write resolution fell through, for the
/// "Enable producing XMP files?" prompt.
/// </summary>
public sealed record SafeWritePromptRequest
{
    /// <summary>
    /// DeviceRoot and DeviceKind describe the removable drive. FolderPath is the one folder being
    /// asked about.
    /// </summary>
    public required string DeviceRoot { get; init; }
    public required RemovableMediaKind DeviceKind { get; init; }
    public required string FolderPath { get; init; }
}

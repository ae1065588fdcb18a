/*
 * Scans, lists and edits astro sessions inside a catalog folder, and every method takes that
 * folder path first. Rescan, forget-and-rescan, merge and separate all return the same scan result
 * type and can report the same progress type. Reads return the sessions or one session's frames,
 * and inclusion is set for each frame.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IAstroSessionService
{
    Task<AstroSessionScanResult> ForgetAndRescanAsync(
        string catalogFolderPath,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Takes several session keys to merge.
    /// </summary>
    Task<AstroSessionScanResult> MergeSessionsAsync(
        string catalogFolderPath,
        IReadOnlyList<string> sessionKeys,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// SeparateSessionAsync takes one merged key.
    /// </summary>
    Task<AstroSessionScanResult> SeparateSessionAsync(
        string catalogFolderPath,
        string mergedKey,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default);

    Task<AstroSessionScanResult> RescanAsync(
        string catalogFolderPath,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<AstroSessionRecord>> GetSessionsAsync(
        string catalogFolderPath,
        CancellationToken ct = default);

    Task<IReadOnlyList<AstroSessionFrame>> GetFramesAsync(
        string catalogFolderPath,
        Guid sessionId,
        CancellationToken ct = default);

    /// <summary>
    /// A frame is found by session id plus its relative path, not by a frame id.
    /// </summary>
    Task SetInclusionAsync(
        string catalogFolderPath,
        Guid sessionId,
        string relativePath,
        AstroSessionInclusion inclusion,
        CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Resolves short-lived playback tokens to either live source files or bounded archive slices.</summary>
public interface IMediaFileResolver
{
    /// <summary>Registers a bounded playback token for a source file that lives outside the reusable media scope.</summary>
    ResolvedMediaFile RegisterTemporaryVideoFile(string filePath, TimeSpan? lifetime = null);

    /// <summary>
    /// Registers an exact archive member as a playback token without copying it
    /// to disk. The containing archive fingerprint must be passed by the media
    /// importer; raw archive paths are never returned through public URLs.
    /// </summary>
    ResolvedMediaFile RegisterArchiveVideo(
        string archivePath,
        string entryPath,
        long offset,
        long length,
        long archiveLength,
        long modifiedUtcTicks);

    /// <summary>
    /// Returns false for an unknown, revoked or expired token.
    /// </summary>
    bool TryResolve(string playbackToken, out ResolvedMediaFile? resolvedMediaFile);

    /// <summary>
    /// Invalidates the token so later resolves fail.
    /// </summary>
    void Revoke(string playbackToken);
}

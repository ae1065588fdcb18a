/*
 * Creates a MediaPlaybackSession for a file path, asynchronously and cancellably.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IVideoPlaybackService
{
    ValueTask<MediaPlaybackSession> CreatePlaybackSessionAsync(string filePath, CancellationToken ct = default);
}

/*
 * Builds a playback session for a local video path. The file is first registered with the
 * resolver, which returns a playback token and file metadata. That token is then turned into a
 * stream URI, and a compatibility warning based on the extension is attached.
 */
using SytaRio.Core;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;

namespace SytaRio.Services;

public sealed class VideoPlaybackService(
    IMediaFileResolver mediaFileResolver,
    IMediaStreamService mediaStreamService
) : IVideoPlaybackService
{
    private readonly IMediaFileResolver _mediaFileResolver = mediaFileResolver;
    private readonly IMediaStreamService _mediaStreamService = mediaStreamService;

    public async ValueTask<MediaPlaybackSession> CreatePlaybackSessionAsync(string filePath, CancellationToken ct = default)
    {
        var resolved = _mediaFileResolver.RegisterTemporaryVideoFile(filePath);
        // This must run after registration because the stream URI is looked up by the token the
        // resolver returns. Cancellation applies only to this step.
        var streamUri = await _mediaStreamService.GetStreamUriAsync(resolved.PlaybackToken, ct).ConfigureAwait(false);

        return new MediaPlaybackSession(
            PlaybackToken: resolved.PlaybackToken,
            FileName: resolved.FileName,
            Extension: resolved.Extension,
            MimeType: resolved.MimeType,
            StreamUri: streamUri,
            CompatibilityWarning: VideoPlaybackSupport.GetCompatibilityWarning(resolved.Extension));
    }
}

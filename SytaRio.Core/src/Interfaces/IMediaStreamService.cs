/*
 * Turns a playback token into a stream URI, and the result may be null.
 */
namespace SytaRio.Core.Interfaces;

public interface IMediaStreamService
{
    ValueTask<Uri?> GetStreamUriAsync(
        string playbackToken,
        CancellationToken ct = default);
}

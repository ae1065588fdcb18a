using SytaRio.Core.Video;

namespace SytaRio.Core.Interfaces;

public interface IVideoSeekMapService
{
    /// <summary>The video's keyframe map, or null when it cannot be read.</summary>
    ValueTask<VideoSeekMap?> GetSeekMapAsync(string filePath, CancellationToken ct = default);
}

using SytaRio.Core.Video;

namespace SytaRio.Core.Interfaces;

public interface IVideoMetadataProbeService
{
    /// <summary>The video's container and stream metadata, or null when it cannot be probed.</summary>
    ValueTask<VideoMetadataSnapshot?> ProbeAsync(string filePath, CancellationToken ct = default);
}

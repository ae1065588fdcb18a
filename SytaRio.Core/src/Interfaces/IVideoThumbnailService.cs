namespace SytaRio.Core.Interfaces;

public interface IVideoThumbnailService
{
    /// <summary>An encoded frame from the middle of the video, or null when none could be taken.</summary>
    Task<byte[]?> TryExtractMiddleFrameAsync(string filePath, CancellationToken ct = default);
}

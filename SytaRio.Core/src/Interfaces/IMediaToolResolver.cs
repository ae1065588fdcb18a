namespace SytaRio.Core.Interfaces;

/// <summary>Resolves controlled FFmpeg media-tool paths.</summary>
public interface IMediaToolResolver
{
    /// <summary>
    /// Null when no controlled tool path resolves.
    /// </summary>
    string? ResolveFfmpegPath();
    /// <summary>
    /// Same rule as ResolveFfmpegPath, for ffprobe.
    /// </summary>
    string? ResolveFfprobePath();
}

namespace SytaRio.Core.Models;

/// <summary>Where the frame type read from a file's metadata came from.</summary>
public enum AstroFrameTypeSource
{
    Unknown,
    Keyword,
}

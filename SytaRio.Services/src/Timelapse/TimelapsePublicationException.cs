using System.Collections.Concurrent;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Raised when a finished timelapse could not be committed to its destination; the render is
/// kept at <see cref="KeptAt"/>.
/// </summary>
public sealed class TimelapsePublicationException : IOException
{
    /// <summary>
    /// The message names keptAt so the user can find the rendered file.
    /// </summary>
    public TimelapsePublicationException(string keptAt, Exception innerException)
        : base("The finished video could not be committed to its destination, so it was left at " + keptAt + " rather than via silent fallback.", innerException) =>
        KeptAt = keptAt;

    public string KeptAt { get; }
}

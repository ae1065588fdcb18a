/*
 * Signals that an archive cannot be browsed, keeping the reason in the message and property
 * alongside any inner exception.
 */
namespace SytaRio.Services.Archives;

public sealed class ArchiveNotSupportedException : NotSupportedException
{
    public ArchiveNotSupportedException(ArchiveUnsupportedReason reason, Exception? innerException)
        : base($"The archive cannot be browsed: {reason}.", innerException)
    {
        Reason = reason;
    }

    public ArchiveUnsupportedReason Reason { get; }

    /// <summary>
    /// True only for the SharpCompress-rejected and no-media-found reasons; every other reason
    /// yields false.
    /// </summary>
    public bool IsInvalidArchive =>
        Reason is ArchiveUnsupportedReason.SharpCompressRejected or
            ArchiveUnsupportedReason.NoMediaFound;
}

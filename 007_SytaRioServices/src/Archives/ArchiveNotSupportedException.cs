namespace SytaRio.Services.Archives;

public sealed class ArchiveNotSupportedException : NotSupportedException
{
    public ArchiveUnsupportedReason Reason { get; }

    /// <summary>
    /// Only SharpCompress rejection or finding no media marks the archive invalid; other reasons do
    /// not.
    /// </summary>
    public bool IsInvalidArchive =>
        Reason is ArchiveUnsupportedReason.SharpCompressRejected or
            ArchiveUnsupportedReason.NoMediaFound;
}

namespace SytaRio.Services.Archives;

/// <summary>
/// Why an archive cannot be browsed. Only <see cref="SharpCompressRejected"/> and
/// <see cref="NoMediaFound"/> mark the archive itself invalid.
/// </summary>
public enum ArchiveUnsupportedReason
{
    NotArchive,
    Password,
    MultiVolume,
    Damaged,
    SharpCompressRejected,
    NoMediaFound,
}

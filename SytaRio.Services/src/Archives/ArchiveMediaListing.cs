/*
 * Immutable snapshot of an archive's path, size, timestamp and media entries.
 */
namespace SytaRio.Services.Archives;

public sealed record ArchiveMediaListing(
    string ArchivePath,
    long ArchiveLength,
    long ModifiedUtcTicks,
    bool IsSequential,
    IReadOnlyList<ArchiveMediaEntry> Entries);

/*
 * One listed archive entry; record equality also compares DataOffset.
 */
namespace SytaRio.Services.Archives;

public sealed record ArchiveMediaEntry(
    int Ordinal,
    string Path,
    long? Size,
    DateTime? Modified)
{
    public long? DataOffset { get; init; }
}

/*
 * Immutable record that pairs an extracted metadata payload with its format and the number of
 * blocks it holds.
 */
namespace SytaRio.Core.Models;

public sealed record MetadataBlockExtraction
{
    public required MetadataBlockFormat Format
    {
        get;
        init;
    }

    public required ReadOnlyMemory<byte> Payload
    {
        get;
        init;
    }

    public required int BlockCount
    {
        get;
        init;
    }
}

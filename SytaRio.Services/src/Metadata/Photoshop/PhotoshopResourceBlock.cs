using System.Buffers.Binary;
using System.Text;

namespace SytaRio.Services.Metadata.Photoshop;

/// <summary>
/// A Photoshop image resource block: a run of 8BIM resources, each with an id, a name and its data.
/// </summary>
public static class PhotoshopResourceBlock
{
    public const ushort IptcResourceId = 1028;
    public const ushort IptcDigestResourceId = 1061;

    private static ReadOnlySpan<byte> Signature => "8BIM"u8;

    public static IReadOnlyList<PhotoshopResource> Parse(ReadOnlySpan<byte> block)
        => Parse(block, out _);

    /// <summary>
    /// The resources in a block, and whether the walk ran to its end; a walk that stops short has
    /// come across something that is not a resource.
    /// </summary>
    public static IReadOnlyList<PhotoshopResource> Parse(ReadOnlySpan<byte> block, out bool complete)
    {
        var resources = new List<PhotoshopResource>();
        var offset = 0;
        complete = false;
        while (true)
        {
            // A single trailing byte counts as padding only when it is zero; any other leftover
            // byte stops the walk as incomplete.
            if (offset == block.Length || (offset + 1 == block.Length && block[offset] == 0))
            {
                // Some writers pad a block out with trailing zeroes.
                complete = true;
                break;
            }
            // Twelve bytes is the smallest resource: signature, id, an empty name padded to two
            // bytes, and the four-byte length.
            if (offset + 12 > block.Length || !block.Slice(offset, 4).SequenceEqual(Signature))
            {
                break;
            }
            var id = BinaryPrimitives.ReadUInt16BigEndian(block.Slice(offset + 4, 2));
            var nameLength = block[offset + 6];
            var nameStart = offset + 7;
            if (nameStart + nameLength > block.Length)
            {
                break;
            }
            var name = Encoding.Latin1.GetString(block.Slice(nameStart, nameLength));
            // The name's length byte and its characters, padded to an even count.
            var nameSize = 1 + nameLength + ((1 + nameLength) & 1);
            // Points at the data length: the signature and id take six bytes before the name.
            var lengthOffset = offset + 6 + nameSize;
            if (lengthOffset + 4 > block.Length)
            {
                break;
            }
            var dataLength = BinaryPrimitives.ReadUInt32BigEndian(block.Slice(lengthOffset, 4));
            var dataStart = lengthOffset + 4;
            // A length that runs past the block's end, or that does not fit an int, ends the walk.
            if (dataLength > int.MaxValue || dataStart + (long)dataLength > block.Length)
            {
                break;
            }
            resources.Add(new PhotoshopResource(id, name, block.Slice(dataStart, (int)dataLength).ToArray()));
            var next = dataStart + (int)dataLength;
            // Data is padded to an even length.
            offset = dataLength % 2 == 1 && next < block.Length ? next + 1 : next;
        }
        return resources;
    }

    /// <summary>
    /// The payload of the first resource 1028, the IPTC record, or <c>null</c> when there is none.
    /// </summary>
    public static byte[]? FindIptc(ReadOnlySpan<byte> block)
        => Parse(block).FirstOrDefault(r => r.Id == IptcResourceId)?.Data;

    /// <summary>
    /// The payload of the first resource 1061, the digest of the IPTC record, or <c>null</c> when
    /// there is none.
    /// </summary>
    public static byte[]? FindIptcDigest(ReadOnlySpan<byte> block)
        => Parse(block).FirstOrDefault(r => r.Id == IptcDigestResourceId)?.Data;
}

using System.Buffers.Binary;
using System.Text;

using SytaRio.Core.Models;

namespace SytaRio.Services.MetadataBlocks;

/// <summary>
/// The container a metadata baseline stores its metadata blocks in. The blocks are framed
/// explicitly, so each keeps its kind and its length.
///
/// Layout:
///   magic      "ICMB"  (4 bytes)
///   version    1 byte  (currently 2)
///   format     1 byte  (a MetadataBlockFormat value the blocks are stored under)
///   blockCount UInt16  (big-endian)
///   block x blockCount:
///     kindLength  1 byte
///     kind        kindLength bytes, UTF-8
///     dataLength  UInt32 big-endian
///     data        dataLength bytes
///
/// A truncated or malformed container is rejected.
/// </summary>
internal static class MetadataBlockContainer
{
    private static readonly byte[] Magic = "ICMB"u8.ToArray();

    /// <summary>Version 1: the baseline holds every metadata block of its format.</summary>
    public const byte EveryMetadataSegmentVersion = 1;

    /// <summary>Version 2: the same container, but the block sequence holds only what SytaRio writes itself.</summary>
    public const byte WrittenSegmentsVersion = 2;

    /// <summary>
    /// Write always emits this version. Version 1 is only accepted when reading.
    /// </summary>
    private const byte CurrentVersion = WrittenSegmentsVersion;

    private const int MaxBlocks = ushort.MaxValue;

    /// <summary>
    /// Serializes blocks for a format into a container payload. Block order is preserved.
    /// </summary>
    public static byte[] Write(MetadataBlockFormat format, IReadOnlyList<Block> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        // This is checked before the count is cast to UInt16 below, so the count cannot wrap.
        if (blocks.Count > MaxBlocks)
        {
            throw new InvalidOperationException($"A metadata baseline cannot hold more than {MaxBlocks} blocks.");
        }

        using var stream = new MemoryStream();
        stream.Write(Magic);
        stream.WriteByte(CurrentVersion);
        stream.WriteByte((byte)format);

        Span<byte> header = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)blocks.Count);
        stream.Write(header);

        foreach (Block block in blocks)
        {
            // The limit of 255 applies to the encoded UTF-8 bytes, not to characters.
            byte[] kind = Encoding.UTF8.GetBytes(block.Kind);
            if (kind.Length > byte.MaxValue)
            {
                throw new InvalidOperationException("A metadata block kind is too long to store.");
            }

            stream.WriteByte((byte)kind.Length);
            stream.Write(kind);

            Span<byte> dataLength = stackalloc byte[4];
            // A block of kind "E1" with 18 payload bytes takes 1 + 2 + 4 + 18 = 25 bytes.
            BinaryPrimitives.WriteUInt32BigEndian(dataLength, (uint)block.Payload.Length);
            stream.Write(dataLength);
            stream.Write(block.Payload);
        }

        return stream.ToArray();
    }

    public static bool TryRead(ReadOnlySpan<byte> data, out MetadataBlockFormat format, out List<Block> blocks) =>
        TryRead(data, out format, out blocks, out _);

    /// <summary>
    /// Also reports the container version: version <see cref="EveryMetadataSegmentVersion"/> holds
    /// every metadata block of its format, version <see cref="WrittenSegmentsVersion"/> holds only the
    /// blocks SytaRio writes itself.
    ///
    /// A version the current reader does not know is rejected.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out MetadataBlockFormat format, out List<Block> blocks, out byte version)
    {
        format = default;
        blocks = [];
        version = 0;

        // 8 bytes is the fixed header: 4 for the magic, one each for version and format, and 2 for
        // the count. The count can then be read without further checks.
        if (data.Length < Magic.Length + 4 || !data[..Magic.Length].SequenceEqual(Magic))
        {
            return false;
        }

        int pos = Magic.Length;
        version = data[pos++];
        // Both known versions share one layout; only the meaning of the block list differs.
        if (version is not (EveryMetadataSegmentVersion or WrittenSegmentsVersion))
        {
            return false;
        }

        byte formatValue = data[pos++];
        if (!Enum.IsDefined(typeof(MetadataBlockFormat), (int)formatValue))
        {
            return false;
        }

        format = (MetadataBlockFormat)formatValue;

        ushort blockCount = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(pos, 2));
        pos += 2;

        // A count of 0 yields an empty list.
        for (int index = 0; index < blockCount; index++)
        {
            // Each block needs at least its kind length byte.
            if (pos >= data.Length)
            {
                return false;
            }

            byte kindLength = data[pos++];
            // This covers the kind and the 4-byte data length together.
            if (pos + kindLength + 4 > data.Length)
            {
                return false;
            }

            string kind = Encoding.UTF8.GetString(data.Slice(pos, kindLength));
            pos += kindLength;

            uint dataLength = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(pos, 4));
            pos += 4;
            // pos + dataLength is evaluated as long since dataLength is uint, so a huge length
            // cannot wrap around.
            if (dataLength > int.MaxValue || pos + dataLength > data.Length)
            {
                return false;
            }

            // The payload is copied, so the returned blocks do not depend on the caller's span.
            blocks.Add(new Block(kind, data.Slice(pos, (int)dataLength).ToArray()));
            pos += (int)dataLength;
        }

        return true;
    }

    internal sealed record Block(string Kind, byte[] Payload);
}

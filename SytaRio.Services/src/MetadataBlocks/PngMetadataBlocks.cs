/*
 * Reads and rewrites the metadata chunks of a PNG file. ExtractAsync reads a stream chunk by chunk
 * and returns each tEXt, zTXt, iTXt, eXIf or tIME chunk as a Block holding its complete frame:
 * length, type, payload and CRC. It stops at IEND. Rebuild takes the whole file and a list of
 * blocks, then writes the signature, the IHDR chunk, the blocks exactly as given, and every other
 * non-metadata chunk in its original order. Walk supplies the chunk offsets for Rebuild. Block
 * payloads must be finished chunks, because no lengths or CRCs are computed here.
 */
using System.Buffers.Binary;
using System.Text;

namespace SytaRio.Services.MetadataBlocks;

internal static class PngMetadataBlocks
{
    private const string HeaderChunkType = "IHDR";
    private const string EndChunkType = "IEND";
    private const int CrcLength = 4;
    private const int ChunkHeaderLength = 8;
    /// <summary>
    /// A chunk's total size is its payload length plus 4 length bytes, 4 type bytes and 4 CRC
    /// bytes.
    /// </summary>
    private const int ChunkFrame = 12;

    private static readonly byte[] Signature =
    [
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
    ];

    /// <summary>
    /// Ordinal comparison, because the letter case of a chunk type is significant.
    /// </summary>
    private static readonly HashSet<string> MetadataChunkTypes = new(StringComparer.Ordinal)
    {
        "tEXt",
        "zTXt",
        "iTXt",
        "eXIf",
        "tIME"
    };

    public static async Task<List<MetadataBlockContainer.Block>> ExtractAsync(
        Stream stream,
        CancellationToken ct)
    {
        // The signature is followed by a stream of chunks:
        // 4-byte big-endian length, 4-byte type, payload, then a CRC32 of
        // the type plus payload. Only metadata chunk types are materialized;
        // all other chunks are skipped.
        var header = new byte[8];
        await ReadExactlyAsync(stream, header, ct).ConfigureAwait(false);
        if (!Signature.AsSpan().SequenceEqual(header))
        {
            throw new InvalidOperationException("The file does not start with a PNG signature.");
        }

        var blocks = new List<MetadataBlockContainer.Block>();
        while (true)
        {
            // The signature buffer is reused for each 8-byte chunk header.
            await ReadExactlyAsync(stream, header.AsMemory(0, 8), ct).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            // This bound keeps length plus 12 inside the int range for the casts below, so a
            // length of int.MaxValue - 11 is rejected.
            if (length > int.MaxValue - ChunkFrame)
            {
                throw new InvalidOperationException("A PNG chunk length is invalid.");
            }

            var type = Encoding.ASCII.GetString(header, 4, 4);
            if (!MetadataChunkTypes.Contains(type))
            {
                // Skips the payload and CRC. IEND is skipped too before returning, leaving the
                // stream just past it.
                await SkipAsync(stream, checked((int)length + CrcLength), ct).ConfigureAwait(false);
                if (type == EndChunkType)
                {
                    return blocks;
                }
                continue;
            }

            // The header is copied in first and the payload and CRC are read after it, so a tEXt
            // chunk with a 20-byte payload becomes a 32-byte block.
            var chunk = new byte[ChunkFrame + checked((int)length)];
            header.AsSpan(0, ChunkHeaderLength).CopyTo(chunk);
            await ReadExactlyAsync(
                    stream,
                    chunk.AsMemory(ChunkHeaderLength, checked((int)length + CrcLength)),
                    ct)
                .ConfigureAwait(false);
            blocks.Add(new MetadataBlockContainer.Block(type, chunk));
        }
    }

    public static byte[] Rebuild(
        byte[] currentBytes,
        IReadOnlyList<MetadataBlockContainer.Block> blocks)
    {
        // Walk checks the signature and chunk bounds and throws before any output is produced if
        // the input is malformed.
        var chunks = Walk(currentBytes);
        using var stream = new MemoryStream(currentBytes.Length);
        stream.Write(Signature);

        // Only the first IHDR found is used.
        var header = chunks.FirstOrDefault(chunk => chunk.Type == HeaderChunkType)
            ?? throw new InvalidOperationException("The PNG has no IHDR chunk.");
        stream.Write(currentBytes.AsSpan(header.Start, header.Length));

        foreach (var block in blocks)
        {
            // Metadata modules materialize complete approved chunks, including
            // their lengths and CRC bytes, so they can be emitted verbatim.
            stream.Write(block.Payload);
        }

        foreach (var chunk in chunks)
        {
            // All original metadata chunks are dropped, so the block list fully replaces them; an
            // empty list strips all metadata.
            if (ReferenceEquals(chunk, header) || MetadataChunkTypes.Contains(chunk.Type))
            {
                continue;
            }
            // Walk stops at IEND, so IEND is written last and any bytes after it are not copied.
            stream.Write(currentBytes.AsSpan(chunk.Start, chunk.Length));
        }
        return stream.ToArray();
    }

    private static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may return fewer bytes than requested, so reading loops until the buffer
            // is full. A zero-byte read means the stream ended early.
            var copied = await stream.ReadAsync(buffer[read..], ct).ConfigureAwait(false);
            if (copied == 0)
            {
                throw new InvalidOperationException("Unexpected end of PNG stream.");
            }
            read += copied;
        }
    }

    private static async Task SkipAsync(Stream stream, int count, CancellationToken ct)
    {
        // Seekable streams jump forward relative to the current position. Other streams are read
        // and discarded in pieces of up to 8 KB.
        if (stream.CanSeek)
        {
            stream.Seek(count, SeekOrigin.Current);
            return;
        }
        var buffer = new byte[Math.Min(count, 8192)];
        var remaining = count;
        while (remaining > 0)
        {
            var copied = await stream.ReadAsync(
                    buffer.AsMemory(0, Math.Min(remaining, buffer.Length)), ct)
                .ConfigureAwait(false);
            if (copied == 0)
            {
                throw new InvalidOperationException("Unexpected end of PNG stream.");
            }
            remaining -= copied;
        }
    }

    private static List<Chunk> Walk(byte[] pngBytes)
    {
        if (pngBytes.Length < Signature.Length
            || !Signature.AsSpan().SequenceEqual(pngBytes.AsSpan(0, Signature.Length)))
        {
            throw new InvalidOperationException("The file does not start with a PNG signature.");
        }

        var chunks = new List<Chunk>();
        var offset = Signature.Length;
        // The loop ends when fewer than 8 bytes remain, and the method then throws because IEND
        // was never reached.
        while (offset + ChunkHeaderLength <= pngBytes.Length)
        {
            // Chunk length is stored as a 32-bit value here, so only the int range is allowed.
            var length = BinaryPrimitives.ReadUInt32BigEndian(pngBytes.AsSpan(offset, 4));
            if (length > int.MaxValue)
            {
                throw new InvalidOperationException("A PNG chunk length is invalid.");
            }

            // For example, an IHDR chunk with length 13 at offset 8 gives a chunk length of 25,
            // and the next chunk starts at offset 33.
            var chunkLength = ChunkFrame + (int)length;
            if (offset + chunkLength > pngBytes.Length)
            {
                throw new InvalidOperationException("A PNG chunk runs past the end of the file.");
            }

            var type = Encoding.ASCII.GetString(pngBytes, offset + 4, 4);
            chunks.Add(new Chunk(type, offset, chunkLength));
            offset += chunkLength;

            if (type == EndChunkType)
            {
                return chunks;
            }
        }

        throw new InvalidOperationException("The PNG stream has no IEND chunk.");
    }

    /// <summary>One PNG chunk frame within the file buffer.</summary>
    internal sealed record Chunk(string Type, int Start, int Length);
}

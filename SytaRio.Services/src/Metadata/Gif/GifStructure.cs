namespace SytaRio.Services.Metadata.Gif;

using System.Buffers.Binary;
using System.Text;

/// <summary>A GIF read one level down: the logical screen, then the data blocks and extensions in order, each with its
/// offset and end — nothing more, the imagery is never decompressed.
/// Not thread-safe.</summary>
public sealed class GifStructure
{
    /// <summary>The introducer of an extension block — 0x21.</summary>
    public const byte ExtensionIntroducer = 0x21;

    /// <summary>The separator of an image — 0x2C.</summary>
    public const byte ImageSeparator = 0x2C;

    /// <summary>The trailer — 0x3B, the file's last byte.</summary>
    public const byte Trailer = 0x3B;

    /// <summary>The label of an application extension — 0xFF.</summary>
    public const byte ApplicationLabel = 0xFF;

    /// <summary>The label of a graphic control extension — 0xF9.</summary>
    public const byte GraphicControlLabel = 0xF9;

    /// <summary>The application identifier and authentication code that mark an XMP packet.</summary>
    public const string XmpApplicationId = "XMP DataXMP";

    /// <summary>The most blocks a file may be read as having.</summary>
    public const int MaxBlocks = 1_000_000;

    private GifStructure(long fileLength, string version, GifScreen screen, long firstBlock, IReadOnlyList<GifBlock> blocks)
    {
        FileLength = fileLength;
        Version = version;
        Screen = screen;
        FirstBlockOffset = firstBlock;
        Blocks = blocks;
    }

    /// <summary>The file's length in bytes.</summary>
    public long FileLength { get; }

    /// <summary>The version: <c>87a</c> or <c>89a</c>.</summary>
    public string Version { get; }

    /// <summary>The logical screen.</summary>
    public GifScreen Screen { get; }

    /// <summary>The file offset of the first byte after the header and the global colour table, if there is one.</summary>
    public long FirstBlockOffset { get; }

    /// <summary>Every block after the header and the global colour table, in order.</summary>
    public IReadOnlyList<GifBlock> Blocks { get; }

    /// <summary>The XMP packets, in order — at most one, since a read refuses a file with two.</summary>
    public IEnumerable<GifBlock> XmpBlocks => Blocks.Where(static block => block.ApplicationId == XmpApplicationId);

    /// <summary>Reads the logical screen of a GIF: its header but not the block stream after it, so the size and the bit
    /// depth are found without walking the whole file.</summary>
    /// <exception cref="InvalidDataException">The file is shorter than its header or does not start with a GIF signature.</exception>
    public static GifScreen ReadScreen(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        Span<byte> header = stackalloc byte[13];

        // The header is always read from offset 0, whatever the stream's position was. The stream
        // is left just after the thirteen header bytes.
        stream.Position = 0L;

        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
        {
            throw new InvalidDataException("GIF: the file is shorter than its header.");
        }

        if (!header[..3].SequenceEqual("GIF"u8) || (!header[3..6].SequenceEqual("87a"u8) && !header[3..6].SequenceEqual("89a"u8)))
        {
            throw new InvalidDataException("GIF: the file does not start with a GIF87a or GIF89a signature.");
        }

        return ScreenOf(header);
    }

    private static GifScreen ScreenOf(ReadOnlySpan<byte> header)
    {
        // The packed byte follows the two 16-bit little-endian fields for width and height, at
        // offsets 6 and 8.
        int packed = header[10];

        return new GifScreen(
            BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(6, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(8, 2)),

            // With a global colour table, the bit depth is its size in the packed byte's low three bits; without one,
            // it is the colour resolution in bits four to six. Either is one more than the value.

            (packed & 0x80) is not 0 ? (packed & 7) + 1 : ((packed >> 4) & 7) + 1);
    }

    /// <summary>Reads the header and then the block stream, stopping at the trailer. Not the whole of each sub-block —
    /// its length byte is enough, which is why a GIF's members are read without its LZW data ever being decompressed.
    /// <paramref name="tolerateTrailingBytes"/> lets a GIF with bytes after its trailer be read; otherwise they are
    /// refused.</summary>
    /// <exception cref="InvalidDataException">The stream is not a GIF, ends mid-block, or has bytes after its trailer.</exception>
    public static GifStructure Read(Stream stream, bool tolerateTrailingBytes = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        long length = stream.Length;

        Span<byte> header = stackalloc byte[13];

        stream.Position = 0L;

        // Checking the length first lets a short stream fail before any read. Length and Position
        // both need a seekable stream.
        if (length < header.Length || stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
        {
            throw new InvalidDataException("GIF: the file is shorter than its header.");
        }

        if (!header[..3].SequenceEqual("GIF"u8) || (!header[3..6].SequenceEqual("87a"u8) && !header[3..6].SequenceEqual("89a"u8)))
        {
            throw new InvalidDataException("GIF: the file does not start with a GIF87a or GIF89a signature.");
        }

        // By now the bytes can only be 87a or 89a, which the Version comparisons rely on.
        string version = Encoding.ASCII.GetString(header.Slice(3, 3));

        GifScreen screen = ScreenOf(header);

        int packed = header[10];

        long position = 13L;

        if ((packed & 0x80) is not 0)
        {
            // A global colour table holds 2^(n+1) entries of three bytes each, n being the packed
            // byte's low three bits; n = 7 gives 3 << 8 = 768 bytes, and n = 0 gives 6.
            position += 3L << ((packed & 7) + 1);
        }

        // Equality is let through here; the loop's first read then reports the missing trailer.
        if (position > length)
        {
            throw new InvalidDataException("GIF: the global colour table runs past the end of the file.");
        }

        long firstBlock = position;

        List<GifBlock> blocks = [];

        ByteReader reader = new(stream, length);

        while (true)
        {
            // The cap bounds the list's growth on a file of many tiny blocks.
            if (blocks.Count >= MaxBlocks)
            {
                throw new InvalidDataException($"GIF: more than {MaxBlocks} blocks.");
            }

            byte introducer = reader.ReadByte(position, "GIF: the file ends without its trailer.");

            if (introducer is Trailer)
            {
                // The trailer is counted, so position ends just past it.
                position++;

                break;
            }

            switch (introducer)
            {
                case ExtensionIntroducer:
                {
                    byte label = reader.ReadByte(position + 1L, "GIF: an extension cut short.");

                    // An application extension announces its identifier and authentication code — eleven bytes under a
                    // length byte of 11; every other extension is kept by its label only.

                    string? applicationId = null;

                    if (label is ApplicationLabel && (int)reader.ReadByte(position + 2L, "GIF: an application extension cut short.") is 11)
                    {
                        // Eight identifier bytes and three authentication-code bytes, read as one
                        // string so they compare against XmpApplicationId in a single test.
                        applicationId = Encoding.ASCII.GetString(reader.Read(position + 3L, 11, "GIF: an application extension cut short."));
                    }

                    // The walk starts at the length byte, so the eleven identifier bytes are
                    // skipped as the first sub-block, and any XMP data after them as the ones that
                    // follow.
                    long end = SkipSubBlocks(reader, position + 2L);

                    blocks.Add(new GifBlock(GifBlockKind.Extension, position, end, label, applicationId));

                    position = end;

                    break;
                }

                case ImageSeparator:
                {
                    // The image descriptor's nine bytes — left, top, width, height, packed — and, when the packed byte
                    // says so, the image's own colour table, then the LZW minimum code size and the sub-blocks. The image
                    // is not decompressed; the block's length from here is what the format check needs

                    byte[] descriptor = reader.Read(position + 1L, 9, "GIF: an image descriptor cut short.");

                    // One byte of separator plus the nine of the descriptor.
                    long dataStart = position + 10L;

                    if ((descriptor[8] & 0x80) is not 0)
                    {
                        // The packed byte is the descriptor's ninth byte. A local colour table is
                        // sized like the global one: low bits 1 give 3 << 2 = 12 bytes before the
                        // LZW minimum code size.
                        dataStart += 3L << ((descriptor[8] & 7) + 1);
                    }

                    byte lzwCodeSize = reader.ReadByte(dataStart, "GIF: an image's data runs past the end of the file.");

                    long end = SkipSubBlocks(reader, dataStart + 1L);

                    GifImage image = new(
                        BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(0, 2)),
                        BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(2, 2)),
                        BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(4, 2)),
                        BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(6, 2)),
                        lzwCodeSize);

                    // An image has no label; 0 stands in its place, and only the Image field
                    // carries its data.
                    blocks.Add(new GifBlock(GifBlockKind.Image, position, end, 0, null, image));

                    position = end;

                    break;
                }

                default:
                    throw new InvalidDataException(
                        $"GIF: a block at offset {position} starts with 0x{introducer:X2}, which is none of the format's.");
            }
        }

        // The trailer is the file's last byte, so anything after it is refused unless it is to be tolerated.

        if (position < length && !tolerateTrailingBytes)
        {
            throw new InvalidDataException($"GIF: {length - position} bytes follow the trailer.");
        }

        // Two XMP packets is two things the XMP could mean; the read refuses rather than picking one of them

        if (blocks.Count(static block => block.ApplicationId == XmpApplicationId) > 1)
        {
            throw new InvalidDataException("GIF: two XMP extensions; which one is meant cannot be said.");
        }

        // The length recorded is the offset just past the trailer, not the stream's length. When
        // trailing bytes are tolerated, they lie outside FileLength, and later reads are bounded
        // by it.
        return new GifStructure(position, version, screen, firstBlock, blocks);
    }

    /// <summary>The format's rules, as far as a read can follow them: a screen with no pixels or no image is not a GIF,
    /// an image has pixels, sits within the screen and has an LZW minimum code size between two and eight, a GIF87a
    /// carries no extension, and a graphic control extension has its fixed size.</summary>
    /// <exception cref="InvalidDataException">The file breaks one of those rules.</exception>
    public void ValidateStrictly(Stream stream)
    {
        if (Screen.Width is 0 || Screen.Height is 0)
        {
            throw new InvalidDataException("GIF: a logical screen with no pixels.");
        }

        if (!Blocks.Any(static block => block.Kind is GifBlockKind.Image))
        {
            throw new InvalidDataException("GIF: no image.");
        }

        foreach (GifImage image in Blocks.Where(static block => block.Kind is GifBlockKind.Image).Select(static block => block.Image!.Value))
        {
            if (image.Width is 0 || image.Height is 0)
            {
                throw new InvalidDataException("GIF: an image with no pixels.");
            }

            // Each value came from a ushort, so the sums reach at most 131 070 and cannot overflow
            // an int.
            if (image.Left + image.Width > Screen.Width || image.Top + image.Height > Screen.Height)
            {
                throw new InvalidDataException("GIF: an image outside the logical screen.");
            }

            if (image.LzwMinimumCodeSize is < 2 or > 8)
            {
                throw new InvalidDataException($"GIF: an image whose LZW minimum code size is {image.LzwMinimumCodeSize}.");
            }
        }

        // A GIF87a has no extension blocks

        if (Version is "87a" && Blocks.Any(static block => block.Kind is GifBlockKind.Extension))
        {
            throw new InvalidDataException("GIF: extensions in a GIF87a, which has none.");
        }

        // A graphic control extension's fixed shape: block size 4, and the whole extension eight bytes long

        ByteReader reader = new(stream, FileLength);

        // This part reads the stream at the recorded offsets, so it must be given the stream this
        // structure was read from.
        foreach (GifBlock graphicControlExtension in Blocks.Where(static block => block.Kind is GifBlockKind.Extension && block.Label is GraphicControlLabel))
        {
            // Introducer, label, size byte 4, four data bytes and a zero terminator make the eight
            // bytes. The size byte sits two past the offset.
            if ((int)reader.ReadByte(graphicControlExtension.Offset + 2L, "GIF: a graphic control extension cut short.") is not 4
                || graphicControlExtension.End != graphicControlExtension.Offset + 8L)
            {
                throw new InvalidDataException(
                    $"GIF: the graphic control extension at offset {graphicControlExtension.Offset} is not its fixed size.");
            }
        }
    }

    /// <summary>The offset just past the sub-blocks that begin at <paramref name="position"/>, which they terminate in
    /// one of length zero.</summary>
    private static long SkipSubBlocks(ByteReader reader, long position)
    {
        byte length;

        do
        {
            length = reader.ReadByte(position, "GIF: a data sub-block runs past the end of the file.");

            // A length byte of at most 255 moves the walk at most 256 bytes. The zero terminator
            // still costs its one byte: lengths 3 then 0 from p end at p + 5.
            position += 1 + length;
        }
        while (length is not 0);

        return position;
    }

    /// <summary>A buffered reader over one stream at given offsets, refilling its buffer whenever a read falls outside
    /// it.</summary>
    private sealed class ByteReader
    {
        /// <summary>
        /// At 64 KiB, one fill covers hundreds of sub-block steps before the walk needs another
        /// seek.
        /// </summary>
        private readonly byte[] _buffer = new byte[65_536];

        private Stream stream;
        private long length;
        private long _bufferStart = -1L;
        private int _bufferLength;

        public ByteReader(Stream stream, long length)
        {
            this.stream = stream;
            this.length = length;
        }

        public byte ReadByte(long position, string pastTheEnd)
        {
            if (position >= length)
            {
                throw new InvalidDataException(pastTheEnd);
            }

            // A _bufferStart of -1 marks a buffer not yet filled. Any position outside the filled
            // range seeks the stream and refills from that position.
            if (_bufferStart < 0L || position < _bufferStart || position >= _bufferStart + _bufferLength)
            {
                stream.Position = position;

                // The request is at least one byte, since position < length was checked above. If
                // the stream holds fewer bytes than the length it was given, ReadAtLeast throws
                // EndOfStreamException rather than InvalidDataException.
                _bufferLength = stream.ReadAtLeast(_buffer.AsSpan(0, (int)Math.Min(_buffer.Length, length - position)), 1);

                _bufferStart = position;
            }

            return _buffer[position - _bufferStart];
        }

        public byte[] Read(long position, int count, string pastTheEnd)
        {
            // The whole range is checked first, so a read that would be cut short fails without
            // reading any of its bytes.
            if (position + count > length)
            {
                throw new InvalidDataException(pastTheEnd);
            }

            var bytes = new byte[count];

            for (int index = 0; index < count; index++)
            {
                bytes[index] = ReadByte(position + index, pastTheEnd);
            }

            return bytes;
        }
    }
}

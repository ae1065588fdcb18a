using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace SytaRio.Services.Metadata.Png;

/// <summary>Reads the chunks of a PNG as written to disk.</summary>
/// <remarks>
///   <para>
///     Reading the structure records every chunk's type, offset and length. For the
///     three text chunks it also records the keyword, so a chunk can be found by it.
///   </para>
///   <para>
///     The CRCs and the ordering rules are checked only by <see cref="ValidateStrictly"/>.
///     A reader that only needs to find a chunk is therefore not made to reject a file
///     over a chunk it does not touch.
///   </para>
/// </remarks>
public sealed class PngStructure
{
    public const string Ihdr = "IHDR";
    public const string Plte = "PLTE";
    public const string Idat = "IDAT";
    public const string Iend = "IEND";
    public const string Exif = "eXIf";
    public const string Text = "tEXt";
    public const string CompressedText = "zTXt";
    public const string InternationalText = "iTXt";
    public const string AnimationControl = "acTL";
    public const string FrameControl = "fcTL";
    public const string FrameData = "fdAT";

    /// <summary>A chunk's length must fit in 31 bits, and so in what reads it.</summary>
    public const uint MaxChunkLength = int.MaxValue;

    /// <summary>Past this there is nothing to read and the bytes are refused.</summary>
    public const int MaxChunks = 1_000_000;

    /// <summary>The longest keyword a text chunk may carry, not counting its terminator.</summary>
    public const int MaxKeywordLength = 79;

    /// <summary>
    /// The eight bytes every PNG begins with. They are compared whole, so any difference refuses
    /// the file.
    /// </summary>
    private static ReadOnlySpan<byte> Signature =>
        [ 137, 80, 78, 71, 13, 10, 26, 10 ];

    private PngStructure(long fileLength, IReadOnlyList<PngChunk> chunks)
    {
        FileLength = fileLength;
        Chunks = chunks;
    }

    /// <summary>The file's length, which is the length of what was read.</summary>
    public long FileLength { get; }

    /// <summary>The chunks, in order, the last of which is <c>IEND</c>.</summary>
    public IReadOnlyList<PngChunk> Chunks { get; }

    /// <summary>Chunks whose type is one of the three text chunks, and whose keyword is <paramref name="keyword"/>.</summary>
    public IEnumerable<PngChunk> TextChunks(string keyword) =>
        Chunks.Where(chunk => IsTextChunk(chunk.Type) && chunk.Keyword == keyword);

    /// <summary><c>true</c> for <c>tEXt</c>, <c>zTXt</c> and <c>iTXt</c>.</summary>
    public static bool IsTextChunk(string type) =>
        type is Text or CompressedText or InternationalText;

    /// <summary>Reads the chunk structure and confirms each chunk's length and type, recording the keyword of each text chunk.</summary>
    /// <remarks>
    ///   <para>
    ///     The CRCs are not checked here. A reader that only needs to find a chunk
    ///     is not made to reject a file over a chunk it does not touch. What a
    ///     reader is allowed to require is <see cref="ValidateStrictly"/>.
    ///   </para>
    ///   <para>
    ///     A keyword is only kept when it is there. A chunk too short to hold one,
    ///     or whose keyword does not end within <see cref="MaxKeywordLength"/>
    ///     characters, keeps none rather than refusing the file.
    ///   </para>
    /// </remarks>
    public static PngStructure Read(Stream stream, bool tolerateTrailingBytes = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        long length = stream.Length;
        Span<byte> signature = stackalloc byte[8];

        // Reading always starts from the beginning, wherever the caller left the position.
        stream.Position = 0;

        // Ask for the bytes until there are none left, so a short first read is not
        // mistaken for a file that lacks its signature.
        if (length < 8 || stream.ReadAtLeast(signature, 8, throwOnEndOfStream: false) < 8
            || !signature.SequenceEqual(Signature))
        {
            throw new InvalidDataException("PNG: the file does not start with the PNG signature.");
        }

        var chunks = new List<PngChunk>();
        long offset = 8;

        int exifChunks = 0;
        // Holds a chunk's length and type, the first eight of the twelve bytes a chunk has besides
        // its payload.
        var headerRead = new byte[8];
        // One byte past the longest keyword, so a terminator in the very last place is still seen.
        Span<byte> keywordBuffer = stackalloc byte[MaxKeywordLength + 1];
        // Declared outside the loop so that, once the loop ends on IEND, it still holds IEND's
        // length for the check after the loop.
        uint declared;

        while (true)
        {
            // This bounds the list even for a file made of many empty chunks of twelve bytes each.
            if (chunks.Count >= MaxChunks)
            {
                throw new InvalidDataException($"PNG: more than {MaxChunks} chunks.");
            }

            // Length, type and CRC take twelve bytes, so less than that cannot be a chunk, not
            // even IEND.
            if (length - offset < 12)
            {
                throw new InvalidDataException(chunks.Count == 0
                    ? "PNG: the file ends before its first chunk."
                    : $"PNG: the file ends at offset {offset} without an IEND chunk.");
            }

            stream.Position = offset;
            stream.ReadExactly(headerRead);

            declared = BinaryPrimitives.ReadUInt32BigEndian(headerRead);
            // Keeps the offset sum below within a long, and keeps the length castable to int
            // wherever it is read.
            if (declared > MaxChunkLength)
            {
                throw new InvalidDataException($"PNG: the chunk at offset {offset} declares {declared} bytes, more than the format allows.");
            }

            // A chunk type is four ASCII letters.
            foreach (byte letter in headerRead.AsSpan(4, 4))
            {
                if (letter is not ((>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z')))
                {
                    throw new InvalidDataException($"PNG: the chunk at offset {offset} has a type that is not four letters.");
                }
            }

            string type = Encoding.ASCII.GetString(headerRead.AsSpan(4, 4));

            // Done in long arithmetic, and declared is at most int.MaxValue, so the sum cannot
            // overflow. For example, a chunk at offset 33 declaring 100 bytes needs a file of at
            // least 145 bytes.
            if (offset + 12 + declared > length)
            {
                throw new InvalidDataException($"PNG: the {type} chunk at offset {offset} declares {declared} bytes and runs past the end of the file.");
            }

            // Every later read of the header relies on this rule: Chunks[0] is always an IHDR of
            // exactly 13 bytes.
            if (chunks.Count == 0 && (type != Ihdr || declared != 13))
            {
                throw new InvalidDataException("PNG: the first chunk is not a thirteen-byte IHDR.");
            }

            if (chunks.Count > 0 && type == Ihdr)
            {
                throw new InvalidDataException("PNG: a second IHDR chunk.");
            }

            // Two eXIf chunks leave it open which one describes the file.
            if (type == Exif && ++exifChunks > 1)
            {
                throw new InvalidDataException("PNG: two eXIf chunks; which one is meant cannot be said.");
            }

            // Only as much of the payload as can hold a keyword and its terminator is read.
            string? keyword = null;

            if (IsTextChunk(type))
            {
                // After the header read the stream already stands at the payload. A payload
                // shorter than 80 bytes is read whole.
                int prefix = (int)Math.Min(declared, (uint)keywordBuffer.Length);
                Span<byte> payload = keywordBuffer[..prefix];
                stream.ReadExactly(payload);

                int terminator = payload.IndexOf((byte)0);
                // If the terminator comes first (an empty keyword), or there is none within the
                // first 80 bytes, the chunk keeps no keyword.
                if (terminator is >= 1 and <= MaxKeywordLength)
                {
                    keyword = Encoding.Latin1.GetString(payload[..terminator]);
                }
            }

            chunks.Add(new PngChunk(type, offset, declared, keyword));

            // For example, a 13-byte IHDR at offset 8 puts the next chunk at 33.
            offset += 12 + declared;

            if (type == Iend)
            {
                break;
            }
        }

        if (declared != 0)
        {
            throw new InvalidDataException("PNG: the IEND chunk carries data.");
        }

        if (offset < length && !tolerateTrailingBytes)
        {
            throw new InvalidDataException($"PNG: {length - offset} bytes follow the IEND chunk.");
        }

        // This is the end of IEND, not the stream's length, so any tolerated trailing bytes are
        // left out.
        return new PngStructure(offset, chunks);
    }

    /// <summary>Reads the thirteen bytes of the first chunk a picture is made of.</summary>
    public PngHeader ReadHeader(Stream stream)
    {
        // Read guarantees this is a thirteen-byte IHDR. Its CRC is not checked here.
        PngChunk first = Chunks[0];
        var buffer = new byte[13];

        stream.Position = first.DataOffset;
        stream.ReadExactly(buffer);

        uint width = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(0, 4));
        uint height = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4, 4));
        byte bitDepth = buffer[8];
        byte colorType = buffer[9];

        // Zero is refused, and the upper bound keeps the casts to int below exact.
        if (width is < 1 or > MaxChunkLength || height is < 1 or > MaxChunkLength)
        {
            throw new InvalidDataException($"PNG: IHDR declares a {width}x{height} picture.");
        }

        // Samples per pixel, which the return multiplies by bit depth. Colour type 6 at 16 bits
        // gives 4 × 16 = 64 bits per pixel, and colour type 3 at 4 bits gives 4.
        int samples = colorType switch
        {
            0 when bitDepth is 1 or 2 or 4 or 8 or 16 => 1,
            2 when bitDepth is 8 or 16 => 3,
            // An index is not a colour, so sixteen bits declare nothing that exists.
            3 when bitDepth is 1 or 2 or 4 or 8 => 1,
            4 when bitDepth is 8 or 16 => 2,
            6 when bitDepth is 8 or 16 => 4,
            _ => throw new InvalidDataException($"PNG: IHDR declares colour type {colorType} at bit depth {bitDepth}, which the format does not have."),
        };

        // Compression and filtering have one method each and interlacing two.
        if (buffer[10] != 0 || buffer[11] != 0 || buffer[12] > 1)
        {
            throw new InvalidDataException("PNG: IHDR declares a compression, filter or interlace method the format does not have.");
        }

        return new PngHeader(
            (int)width,
            (int)height,
            bitDepth,
            colorType,
            bitDepth * samples);
    }

    /// <summary>Checks the CRCs of the chunks whose contents matter here and the ordering rules the CRC test does not reach.</summary>
    /// <remarks>
    ///   <para>
    ///     The CRCs of <c>IHDR</c>, <c>IEND</c>, <c>PLTE</c> and the animation control
    ///     chunks are checked; the image data is not read.
    ///   </para>
    ///   <para>
    ///     The <c>IDAT</c> chunks must form one run, a palette must come before them,
    ///     and no critical chunk this reader does not know may appear.
    ///   </para>
    /// </remarks>
    public void ValidateStrictly(Stream stream)
    {
        // This also refuses bad IHDR fields before the checks below rely on the colour type and
        // bit depth.
        PngHeader header = ReadHeader(stream);
        RequireCrc(stream, Chunks[0]);
        // The last chunk is always IEND, so this checks its CRC over an empty payload.
        RequireCrc(stream, Chunks[^1]);

        int firstIdat = -1;
        int lastIdat = -1;
        int palettes = 0;

        for (int i = 0; i < Chunks.Count; i++)
        {
            PngChunk chunk = Chunks[i];
            // The reserved bit is bit 5 of the third type byte. In ASCII letters that bit is set
            // exactly for lower case.
            char reserved = chunk.Type[2];

            if (reserved is >= 'a' and <= 'z')
            {
                throw new InvalidDataException($"PNG: the {chunk.Type} chunk has its reserved bit set.");
            }

            switch (chunk.Type)
            {
                case Ihdr:
                    continue;

                case Iend:
                    continue;

                case Idat:
                    // lastIdat trails i by one for as long as the IDATs are consecutive, so any
                    // chunk between two of them breaks the run.
                    if (firstIdat < 0)
                    {
                        firstIdat = i;
                    }
                    else if (lastIdat != i - 1)
                    {
                        throw new InvalidDataException("PNG: the IDAT chunks are not one run.");
                    }

                    lastIdat = i;
                    continue;

                case Plte:
                    if (++palettes > 1)
                    {
                        throw new InvalidDataException("PNG: two PLTE chunks.");
                    }

                    if (firstIdat >= 0)
                    {
                        throw new InvalidDataException("PNG: PLTE after the image data.");
                    }

                    // A palette holds 1 to 256 whole three-byte entries, which is 3 to 768 bytes.
                    // This is checked before RequireCrc, so the buffer that reads a palette never
                    // exceeds 768 bytes.
                    if (chunk.Length is 0 or > 3 * 256 || chunk.Length % 3 != 0)
                    {
                        throw new InvalidDataException($"PNG: a PLTE of {chunk.Length} bytes, which is not one to 256 whole entries.");
                    }

                    // An n-bit index reaches 2^n entries, so at 4 bits a palette holds at most 16
                    // entries, or 48 bytes. Colour types 2 and 6 may carry a palette under the
                    // general limit alone.
                    if (header.ColorType == 3 && chunk.Length / 3 > 1 << header.BitDepth)
                    {
                        throw new InvalidDataException($"PNG: a PLTE of {chunk.Length / 3} entries in a picture whose {header.BitDepth}-bit indices reach {1 << header.BitDepth}.");
                    }

                    RequireCrc(stream, chunk);
                    continue;

                default:
                    if (chunk.IsCritical)
                    {
                        throw new InvalidDataException($"PNG: a critical {chunk.Type} chunk this reader does not know.");
                    }

                    continue;
            }
        }

        // ValidateAnimation relies on firstIdat being a real index.
        if (firstIdat < 0)
        {
            throw new InvalidDataException("PNG: no IDAT chunk.");
        }

        if (header.ColorType == 3 && palettes == 0)
        {
            throw new InvalidDataException("PNG: a palette picture without PLTE.");
        }

        if (header.ColorType is 0 or 4 && palettes > 0)
        {
            throw new InvalidDataException("PNG: a greyscale picture with PLTE.");
        }

        ValidateAnimation(stream, header, firstIdat);
    }

    /// <summary>
    ///   Checks the frame structure an animated PNG declares, beyond each chunk's CRC.
    /// </summary>
    /// <remarks>
    ///   With no <c>acTL</c> there may be no frame chunks either. With one, it must
    ///   come before the image data, every <c>fcTL</c> must be followed by image data
    ///   of its own, the sequence numbers of <c>fcTL</c> and <c>fdAT</c> must run on
    ///   without a gap, and the number of frames must be the one <c>acTL</c> declares.
    /// </remarks>
    private void ValidateAnimation(Stream stream, PngHeader header, int firstIdat)
    {
        int controls = Chunks.Count(chunk => chunk.Type == AnimationControl);

        if (controls == 0)
        {
            if (Chunks.Any(chunk => chunk.Type is FrameControl or FrameData))
            {
                throw new InvalidDataException("PNG: frame chunks in a file without acTL.");
            }

            return;
        }

        if (controls > 1)
        {
            throw new InvalidDataException("PNG: two acTL chunks.");
        }

        int controlIndex = IndexOf(AnimationControl);
        PngChunk control = Chunks[controlIndex];

        if (control.Length != 8)
        {
            throw new InvalidDataException("PNG: an acTL that is not eight bytes.");
        }

        if (controlIndex > firstIdat)
        {
            throw new InvalidDataException("PNG: acTL after the image data.");
        }

        // Sized for the 26-byte fcTL, and reused for acTL's 8 bytes and fdAT's 4-byte sequence
        // number.
        var data = new byte[26];
        stream.Position = control.DataOffset;
        stream.ReadExactly(data, 0, 8);
        RequireCrc(stream, control, data.AsSpan(0, 8));

        uint frames = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));

        if (frames == 0)
        {
            throw new InvalidDataException("PNG: an acTL declaring no frames.");
        }

        // fcTL and fdAT share one counter that starts at zero, so across both types the numbers
        // must read 0, 1, 2, … in file order.
        uint sequence = 0;
        uint frameImages = 0;
        bool frameOpen = false;
        bool overIdat = false;

        for (int i = 0; i < Chunks.Count; i++)
        {
            PngChunk chunk = Chunks[i];

            if (chunk.Type == FrameControl)
            {
                if (frameOpen)
                {
                    throw new InvalidDataException("PNG: an fcTL with no image data of its own.");
                }

                if (chunk.Length != 26)
                {
                    throw new InvalidDataException("PNG: an fcTL that is not 26 bytes.");
                }

                stream.Position = chunk.DataOffset;
                stream.ReadExactly(data);
                RequireCrc(stream, chunk, data);

                uint seq = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));
                uint width = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4, 4));
                uint height = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8, 4));
                uint atX = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12, 4));
                uint atY = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16, 4));

                if (seq != sequence++)
                {
                    throw new InvalidDataException("PNG: the animation's sequence numbers are out of order.");
                }

                // Widened to ulong so that an offset plus a size cannot wrap past uint.MaxValue
                // and slip under the canvas size.
                if (width is 0 || height is 0 || (ulong)atX + width > (ulong)header.Width || (ulong)atY + height > (ulong)header.Height)
                {
                    throw new InvalidDataException("PNG: an animation frame that is empty or outside the canvas.");
                }

                // Byte 24 is the dispose operation (0 to 2) and byte 25 the blend operation (0 or
                // 1).
                if (data[24] > 2 || data[25] > 1)
                {
                    throw new InvalidDataException("PNG: an animation frame with a dispose or blend operation the format does not have.");
                }

                // An fcTL ahead of the image data makes the image data the first frame,
                // so it must be the first frame and cover the whole canvas.
                if (i < firstIdat && (frameImages > 0 || atX != 0 || atY != 0 || width != (uint)header.Width || height != (uint)header.Height))
                {
                    throw new InvalidDataException("PNG: an fcTL ahead of the image data that is not the first frame covering the whole canvas.");
                }

                frameImages++;
                // An fcTL after the image data must be followed by an fdAT before the next fcTL.
                // One ahead of the image data is satisfied by the IDAT run.
                frameOpen = i > firstIdat;
                // Marks the current frame as the IDAT run, so an fdAT for it is refused until the
                // next fcTL.
                overIdat = i < firstIdat;
            }
            else if (chunk.Type == FrameData)
            {
                // frameImages counts fcTL chunks only, so image data with no fcTL ahead of it is
                // not a frame.
                if (i < firstIdat || frameImages == 0)
                {
                    throw new InvalidDataException("PNG: an fdAT ahead of the image data or before any fcTL.");
                }

                if (overIdat)
                {
                    throw new InvalidDataException("PNG: an fdAT for the frame the image data already is.");
                }

                if (chunk.Length < 4)
                {
                    throw new InvalidDataException("PNG: an fdAT without its sequence number.");
                }

                stream.Position = chunk.DataOffset;
                stream.ReadExactly(data, 0, 4);

                if (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4)) != sequence++)
                {
                    throw new InvalidDataException("PNG: the animation's sequence numbers are out of order.");
                }

                frameOpen = false;
            }
        }

        if (frameOpen)
        {
            throw new InvalidDataException("PNG: an fcTL with no image data of its own.");
        }

        // For example, an acTL declaring 3 frames needs exactly three fcTL chunks. When none
        // precedes the IDAT run, the IDAT is not one of them.
        if (frameImages != frames)
        {
            throw new InvalidDataException($"PNG: acTL declares {frames} frames and the file holds {frameImages}.");
        }
    }

    private int IndexOf(string type)
    {
        for (int i = 0; i < Chunks.Count; i++)
        {
            if (Chunks[i].Type == type)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    ///   Compares a chunk's <em>stored</em> CRC with the CRC of its type and the
    ///   payload given.
    /// </summary>
    /// <remarks>
    ///   Taking the payload keeps this to one read of the chunk when the caller
    ///   has read it already.
    /// </remarks>
    /// <exception cref="InvalidDataException"><paramref name="chunk"/> fails its CRC.</exception>
    public static void RequireCrc(Stream stream, PngChunk chunk, ReadOnlySpan<byte> data)
    {
        Span<byte> stored = stackalloc byte[4];

        // The stored CRC is the four bytes directly after the payload.
        stream.Position = chunk.DataOffset + chunk.Length;
        stream.ReadExactly(stored);

        Span<byte> type = stackalloc byte[4];
        Encoding.ASCII.GetBytes(chunk.Type.AsSpan(), type);

        // The CRC covers the type and the payload, but not the length field.
        if (BinaryPrimitives.ReadUInt32BigEndian(stored) != PngCrc.Compute(type, data))
        {
            throw new InvalidDataException($"PNG: the {chunk.Type} chunk at offset {chunk.Offset} fails its CRC.");
        }
    }

    private static void RequireCrc(Stream stream, PngChunk chunk)
    {
        // This allocates the whole payload. Only IHDR, IEND and a PLTE already bounded to 768
        // bytes are passed here.
        var data = new byte[(int)chunk.Length];
        stream.Position = chunk.DataOffset;
        stream.ReadExactly(data);

        RequireCrc(stream, chunk, data);
    }
}

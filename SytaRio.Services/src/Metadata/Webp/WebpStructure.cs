using System.Linq;
using System.Text;

namespace SytaRio.Services.Metadata.Webp;

/// <summary>
/// The layout of a WebP file, read straight from the RIFF container.
/// <para>
/// The reader lists the chunks the file holds and where they are. It reads the canvas and the
/// flags of the extended format.
/// </para>
/// <para>
/// <see cref="ValidateStrictly"/> then tests the file against the layout rules of the container
/// format.
/// </para>
/// </summary>
public sealed partial class WebpStructure
{
    /// <summary>The extended-format header every animated WebP starts with.</summary>
    public const string Vp8x = "VP8X";

    /// <summary>The lossy bitstream of a simple-format file - four characters, the fourth a space.</summary>
    public const string Vp8 = "VP8 ";

    /// <summary>The lossless bitstream.</summary>
    public const string Vp8l = "VP8L";

    /// <summary>The Exif metadata chunk.</summary>
    public const string Exif = "EXIF";

    /// <summary>The XMP metadata chunk - four characters, the fourth a space.</summary>
    public const string Xmp = "XMP ";

    /// <summary>The separate alpha chunk of a lossy image in the extended format.</summary>
    public const string Alph = "ALPH";

    /// <summary>The animation parameters of an extended-format animation.</summary>
    public const string Anim = "ANIM";

    /// <summary>One animation frame.</summary>
    public const string Anmf = "ANMF";

    /// <summary>The ICC profile of an extended-format image.</summary>
    public const string Iccp = "ICCP";

    /// <summary>VP8X flag bit 5 - the file holds an ICC profile.</summary>
    public const byte IccFlag = 0b_0010_0000;

    /// <summary>VP8X flag bit 4 - there is alpha, whether stored losslessly in a VP8L bitstream or in an ALPH chunk.</summary>
    public const byte AlphaFlag = 0b_0001_0000;

    /// <summary>VP8X flag bit 3 - the file holds Exif metadata.</summary>
    public const byte ExifFlag = 0b_0000_1000;

    /// <summary>VP8X flag bit 2 - the file holds XMP metadata.</summary>
    public const byte XmpFlag = 0b_0000_0100;

    /// <summary>VP8X flag bit 1 - the file is an animation; <see cref="Anim"/> and frames follow.</summary>
    public const byte AnimationFlag = 0b_0000_0010;

    /// <summary>The payload length of the VP8X chunk.</summary>
    public const int Vp8xPayloadSize = 10;

    /// <summary>The payload length of the ANIM chunk.</summary>
    public const int AnimPayloadSize = 6;

    /// <summary>The bytes of an ANMF payload ahead of its inner chunks.</summary>
    public const int AnmfHeaderSize = 16;

    /// <summary>The most chunks a file or a frame may hold.</summary>
    public const int MaxChunks = 1000000;

    private static readonly HashSet<string> ReconstructionChunks =
    [
        Vp8x, Iccp, Anim, Anmf, Alph, Vp8, Vp8l,
    ];

    private WebpStructure(long fileLength, IReadOnlyList<WebpChunk> chunks)
    {
        FileLength = fileLength;
        Chunks = chunks;
    }

    /// <summary>The length the RIFF header declares plus eight.</summary>
    public long FileLength { get; }

    /// <summary>The chunks, in file order.</summary>
    public IReadOnlyList<WebpChunk> Chunks { get; }

    /// <summary>Whether the file is in the extended format - its first chunk is VP8X.</summary>
    public bool IsExtended => Chunks[0].FourCC == Vp8x;

    /// <summary>The first chunk with this four-character code, or <c>null</c> when there is no such chunk.</summary>
    public WebpChunk? Find(string fourCC)
    {
        foreach (var chunk in Chunks)
        {
            if (chunk.FourCC == fourCC)
            {
                return chunk;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the container. The stream position on the way in does not matter and is left where
    /// the read stopped.
    /// </summary>
    /// <param name="tolerateTrailingBytes">
    /// Whether bytes past the declared end of the RIFF data are ignored rather than rejected.
    /// </param>
    public static WebpStructure Read(Stream stream, bool tolerateTrailingBytes = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var available = stream.Length;
        Span<byte> header = stackalloc byte[12];
        stream.Position = 0;

        // The stream length is checked first, so a short stream fails here without relying on a
        // partial read.
        if (available < header.Length || stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
        {
            throw new InvalidDataException("WebP: the file is shorter than its RIFF header.");
        }

        if (!header[..4].SequenceEqual("RIFF"u8) || !header.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            throw new InvalidDataException("WebP: the file does not start with a RIFF WEBP header.");
        }

        // The declared size counts everything after the first eight bytes, "RIFF" and the size
        // field itself. That is why 8 is added back to compare it with the stream length.
        var declared = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4, 4));

        // declared is a uint, so adding 8L widens the sum to long; a declared length near
        // uint.MaxValue cannot wrap round and pass the truncation test.
        if (declared + 8L > available)
        {
            throw new InvalidDataException($"WebP: the RIFF header declares {declared + 8L} bytes and the file holds {available}; it is truncated.");
        }

        if (declared + 8L < available)
        {
            if (!tolerateTrailingBytes)
            {
                throw new InvalidDataException($"WebP: the RIFF header declares {declared + 8L} bytes and the file holds {available}; something follows the container.");
            }

            // With trailing bytes tolerated, the chunk walk stops at the declared end, so bytes
            // past it are never parsed as chunks.
            available = declared + 8L;
        }

        var chunks = new List<WebpChunk>();
        var offset = 12L;
        Span<byte> chunkHeader = stackalloc byte[8];

        while (offset < available)
        {
            // The cap bounds the list a hostile header sequence can build. Each chunk takes at
            // least eight bytes, so only files of several megabytes reach it.
            if (chunks.Count >= MaxChunks)
            {
                throw new InvalidDataException($"WebP: more than {MaxChunks} chunks.");
            }

            if (available - offset < 8)
            {
                throw new InvalidDataException($"WebP: a chunk header at offset {offset} runs past the end of the file.");
            }

            stream.Position = offset;
            stream.ReadExactly(chunkHeader);

            var fourCC = Encoding.ASCII.GetString(chunkHeader[..4]);
            var payload = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader.Slice(4, 4));
            var chunk = new WebpChunk(fourCC, offset, payload);

            // chunk.End covers the payload plus any pad byte. For an odd payload whose pad byte is
            // missing at the very end of the file, the check rejects the chunk.
            if (chunk.End > available)
            {
                throw new InvalidDataException($"WebP: the {fourCC.TrimEnd()} chunk at offset {offset} declares {payload} bytes and runs past the end of the file.");
            }

            chunks.Add(chunk);

            // Chunks follow each other with no gap. Because End is past the header and payload,
            // the offset always grows, so the loop ends.
            offset = chunk.End;
        }

        if (chunks.Count == 0)
        {
            throw new InvalidDataException("WebP: the container holds no chunks.");
        }

        var first = chunks[0].FourCC;
        if (first is not (Vp8x or Vp8 or Vp8l))
        {
            throw new InvalidDataException("WebP: the first chunk is " + first.TrimEnd() + ", not VP8X, VP8 or VP8L.");
        }

        // Only the VP8X chunk is size-checked here. ReadFlags and ReadCanvas depend on this to
        // find the flags byte and the full ten-byte payload.
        if (first == Vp8x && chunks[0].PayloadSize != Vp8xPayloadSize)
        {
            throw new InvalidDataException($"WebP: the VP8X chunk holds {chunks[0].PayloadSize} bytes, not {Vp8xPayloadSize}.");
        }

        // One EXIF and one XMP: a second one would pass every other test while making the file's
        // metadata answer depend on which chunk a reader takes first.
        var exif = 0;
        var xmp = 0;
        for (var index = 0; index < chunks.Count; index++)
        {
            var fourCc = chunks[index].FourCC;

            if (fourCc == Vp8x && index > 0)
            {
                throw new InvalidDataException("WebP: a VP8X chunk appears after the first chunk.");
            }

            if (fourCc == Exif)
            {
                exif++;
            }

            if (fourCc == Xmp)
            {
                xmp++;
            }
        }

        // The counts are compared only after the walk, so the message can report how many of each
        // the file holds.
        if (exif > 1 || xmp > 1)
        {
            throw new InvalidDataException($"WebP: the file holds {exif} EXIF and {xmp} XMP chunks; which one is meant cannot be told.");
        }

        // This test comes after the VP8X position check, so a simple-format file with a stray VP8X
        // reports that VP8X first.
        if (first != Vp8x && chunks.Count > 1)
        {
            throw new InvalidDataException($"WebP: a file without VP8X holds {chunks.Count} chunks; the simple format holds one.");
        }

        return new WebpStructure(available, chunks);
    }

    /// <summary>
    /// The VP8X flag byte, or zero for the simple format - only the extended format can announce
    /// alpha, an animation, an ICC profile or metadata. The stream's position is left wherever
    /// the read stopped.
    /// </summary>
    public byte ReadFlags(Stream stream)
    {
        if (!IsExtended)
        {
            return 0;
        }

        // The flags are the first payload byte. Read has already made sure the VP8X payload is ten
        // bytes long.
        stream.Position = Chunks[0].PayloadOffset;
        var flags = stream.ReadByte();
        if (flags < 0)
        {
            throw new InvalidDataException("WebP: the VP8X chunk ends before its flags.");
        }

        return (byte)flags;
    }

    /// <summary>
    /// The canvas the container draws - the VP8X dimensions or, in the simple format, the bitstream
    /// chunk's own. The stream's position is left wherever the read stopped.
    /// </summary>
    public WebpCanvas ReadCanvas(Stream stream)
    {
        if (!IsExtended)
        {
            return ReadBitstreamCanvas(stream, Chunks[0]);
        }

        Span<byte> vp8x = stackalloc byte[Vp8xPayloadSize];
        stream.Position = Chunks[0].PayloadOffset;
        stream.ReadExactly(vp8x);

        var hasAlpha = (vp8x[0] & AlphaFlag) != 0;

        // An animation has no single pixel depth; a still picture has 32 bits with alpha or a
        // lossless bitstream, 24 without.
        int bitsPerPixel;
        // The animation flag is tested before alpha, so an animated file always reports zero bits
        // per pixel even when alpha is set.
        if ((vp8x[0] & AnimationFlag) != 0)
        {
            bitsPerPixel = 0;
        }
        else if (hasAlpha || Find(Vp8l).HasValue)
        {
            bitsPerPixel = 32;
        }
        else
        {
            bitsPerPixel = 24;
        }

        // The VP8X width and height are stored less one in 24 bits. A stored 0x000000 gives 1, and
        // 0xFFFFFF gives 16777216.
        return new WebpCanvas(
            ReadUInt24(vp8x.Slice(4, 3)) + 1,
            ReadUInt24(vp8x.Slice(7, 3)) + 1,
            hasAlpha,
            bitsPerPixel);
    }

    /// <summary>
    /// A bitstream chunk's canvas, read from the chunk itself. Rejects a chunk whose bitstream
    /// header is missing, unknown or states an empty picture.
    /// </summary>
    public static WebpCanvas ReadBitstreamCanvas(Stream stream, WebpChunk image)
    {
        // VP8L: the signature byte and four bytes of size and flags; VP8: the key frame header.
        var headerBytes = image.FourCC == Vp8l ? 5 : Vp8xPayloadSize;
        // The comparison is done in uint because PayloadSize is unsigned.
        if (image.PayloadSize < (uint)headerBytes)
        {
            throw new InvalidDataException("WebP: the " + image.FourCC.TrimEnd() + " chunk is too short to hold its bitstream header.");
        }

        // The buffer is sized for the longer VP8 header, and only the first five bytes are filled
        // for VP8L.
        Span<byte> header = stackalloc byte[Vp8xPayloadSize];
        stream.Position = image.PayloadOffset;
        stream.ReadExactly(header[..headerBytes]);

        if (image.FourCC == Vp8l)
        {
            if (header[0] != 0x2F)
            {
                throw new InvalidDataException("WebP: the VP8L chunk does not start with the lossless signature.");
            }

            var sizeAndFlags = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(1, 4));

            // The top three bits of the 32-bit field are the version, and only zero is accepted.
            if (sizeAndFlags >> 29 != 0)
            {
                throw new InvalidDataException("WebP: the VP8L chunk names a version this reader does not know.");
            }

            // Width and height are 14-bit fields stored less one, so each lies between 1 and
            // 16384. Bit 28 is the alpha hint; for example, 0x10000000 gives a 1x1 picture with
            // alpha.
            return new WebpCanvas(
                (int)(sizeAndFlags & 0x3FFF) + 1,
                (int)((sizeAndFlags >> 14) & 0x3FFF) + 1,
                (sizeAndFlags & (1 << 28)) == (1 << 28),
                32);
        }

        if (image.FourCC != Vp8)
        {
            throw new InvalidDataException("WebP: " + image.FourCC.TrimEnd() + " is not a bitstream chunk.");
        }

        // The key frame header: three bytes of frame tag whose type bit is zero for a key frame,
        // the start code, and the dimensions - 14 bits each, the top two the scale, which is
        // masked off.
        if ((header[0] & 1) != 0 || header[3] != 0x9D || header[4] != 0x01 || header[5] != 0x2A)
        {
            throw new InvalidDataException("WebP: the VP8 chunk does not start with a key frame header.");
        }

        // A bitstream that opens with the key frame mark but names no dimensions is not a
        // picture.
        var width = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(6, 2)) & 0x3FFF;
        // The 14-bit mask caps each side at 16383. Unlike VP8L there is no plus one, so zero means
        // an empty picture.
        var height = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(8, 2)) & 0x3FFF;
        if (width == 0 || height == 0)
        {
            throw new InvalidDataException("WebP: the VP8 key frame header states an empty picture.");
        }

        // A lossy bitstream carries no alpha at all - alpha of a lossy image is the ALPH chunk.
        return new WebpCanvas(width, height, false, 24);
    }

    /// <summary>
    /// Checks the file against the layout the container format fixes - what an animation must
    /// carry, where an ICC profile may stand, what headers say about the bitstreams, and that a
    /// frame stays inside the canvas. Decoding proves the pixels are readable; it proves none of
    /// this. The stream's position is left wherever the read stopped.
    /// </summary>
    public void ValidateStrictly(Stream stream)
    {
        // Every chunk carries its payload rounded up to an even length; the odd byte is zero by
        // the format.
        foreach (var chunk in Chunks)
        {
            // The padding is checked for every chunk before the simple-format early return, so
            // simple files are covered as well.
            RequireZeroPadding(stream, chunk);
        }

        if (!IsExtended)
        {
            // The simple format has exactly one bitstream; reading its canvas tests its header.
            _ = ReadBitstreamCanvas(stream, Chunks[0]);
            return;
        }

        // Metadata chunks carry an IFD and an XML packet: an empty one is not the same answer
        // as the chunk being absent.
        foreach (var fourCC in new[] { Exif, Xmp })
        {
            var chunk = Find(fourCC);
            // A chunk that is absent gives null and does not match this pattern.
            if (chunk is { PayloadSize: 0 })
            {
                throw new InvalidDataException("WebP: the " + fourCC.TrimEnd() + " chunk is empty; an absent chunk and an empty one are not the same answer.");
            }
        }

        var flags = ReadFlags(stream);
        RequireNoReserved(flags, IccFlag, Iccp);
        RequireNoReserved(flags, ExifFlag, Exif);
        RequireNoReserved(flags, XmpFlag, Xmp);

        // The VP8X dimensions are the canvas.
        var canvas = ReadCanvas(stream);
        // Each side can be as large as 16777216, so the product is taken in long. 16777216 x
        // 16777216 would overflow an int many times over.
        if ((long)canvas.Width * canvas.Height > uint.MaxValue)
        {
            throw new InvalidDataException($"WebP: a {canvas.Width}x{canvas.Height} canvas is larger than the format allows.");
        }

        var animated = (flags & AnimationFlag) == AnimationFlag;

        var reconstruction = new List<int>();
        // The search starts at index 1 because index 0 is always the VP8X chunk here.
        for (var index = 1; index < Chunks.Count; index++)
        {
            var fourCC = Chunks[index].FourCC;
            // An ANIM or ANMF chunk in a file whose animation flag is clear is left out of the
            // reconstruction list, so it is never checked for count, size or order and never makes
            // a still picture fail.
            if (ReconstructionChunks.Contains(fourCC) && !(!animated && fourCC is Anim or Anmf))
            {
                reconstruction.Add(index);
            }
        }

        List<int> IndicesOf(string fourCC)
        {
            return [.. reconstruction.Where(index => Chunks[index].FourCC == fourCC)];
        }

        var icc = IndicesOf(Iccp);
        var anim = IndicesOf(Anim);
        var frames = IndicesOf(Anmf);
        var alph = IndicesOf(Alph);
        var bitstreams = IndicesOf(Vp8).Concat(IndicesOf(Vp8l)).OrderBy(index => index).ToList();

        if (icc.Count > 1)
        {
            throw new InvalidDataException("WebP: more than one ICCP chunk.");
        }

        var hasAlpha = false;

        if (animated)
        {
            // One ANIM, holding the loop count and the background, ahead of the frames, and no
            // bitstream outside a frame.
            if (anim.Count != 1)
            {
                throw new InvalidDataException($"WebP: an animation with {anim.Count} ANIM chunks.");
            }

            // Only the size of ANIM is checked; its loop count and background colour are not read.
            if (Chunks[anim[0]].PayloadSize != AnimPayloadSize)
            {
                throw new InvalidDataException($"WebP: the ANIM chunk holds {Chunks[anim[0]].PayloadSize} bytes, not {AnimPayloadSize}.");
            }

            if (frames.Count == 0)
            {
                throw new InvalidDataException("WebP: an animation without frames.");
            }

            if (bitstreams.Count > 0 || alph.Count > 0)
            {
                throw new InvalidDataException("WebP: an animation with a top-level bitstream beside its frames.");
            }

            // Only the first frame is compared, and it is enough: frames is in ascending index
            // order, so every later frame also lies after ANIM.
            if (frames[0] < anim[0])
            {
                throw new InvalidDataException("WebP: an animation frame before the ANIM chunk.");
            }

            foreach (var frameIndex in frames)
            {
                // Every frame is checked even after one has reported alpha, so a bad later frame
                // still fails.
                hasAlpha |= ValidateFrame(stream, Chunks[frameIndex], canvas);
            }
        }
        else
        {
            // A still image: one bitstream, matching the canvas, and at most one alpha chunk
            // sitting directly in front of it - the reconstruction order, alpha only ahead of
            // the lossy bitstream it belongs to.
            if (bitstreams.Count != 1)
            {
                throw new InvalidDataException($"WebP: a still picture with {bitstreams.Count} bitstreams.");
            }

            var bitstream = Chunks[bitstreams[0]];
            var image = ReadBitstreamCanvas(stream, bitstream);
            if (image.Width != canvas.Width || image.Height != canvas.Height)
            {
                throw new InvalidDataException($"WebP: the bitstream is {image.Width}x{image.Height} and the canvas {canvas.Width}x{canvas.Height}.");
            }

            if (alph.Count > 1)
            {
                throw new InvalidDataException("WebP: more than one ALPH chunk.");
            }

            if (alph.Count == 1)
            {
                var position = reconstruction.IndexOf(alph[0]);

                // The ALPH chunk must be the very next reconstruction chunk before the bitstream.
                // Chunks outside the list, such as EXIF or unknown codes, may stand between them
                // without failing this test.
                if (bitstream.FourCC != Vp8 || position + 1 >= reconstruction.Count || reconstruction[position + 1] != bitstreams[0])
                {
                    throw new InvalidDataException("WebP: an ALPH chunk that is not ahead of the lossy bitstream it belongs to.");
                }

                ValidateAlph(stream, Chunks[alph[0]], canvas.Width, canvas.Height);
                hasAlpha = true;
            }
        }

        // A file that carries an ALPH chunk must set the alpha flag.
        if (hasAlpha && (flags & AlphaFlag) == 0)
        {
            throw new InvalidDataException("WebP: an ALPH chunk in a file whose VP8X does not set the alpha flag.");
        }

        // An ICC profile comes before the image data.
        var firstImage = reconstruction.FirstOrDefault(index => Chunks[index].FourCC != Iccp, int.MaxValue);
        if (icc.Count == 1 && icc[0] > firstImage)
        {
            throw new InvalidDataException("WebP: the ICCP chunk comes after the image.");
        }
    }

    private static bool ValidateFrame(Stream stream, WebpChunk frame, WebpCanvas canvas)
    {
        // The payload must hold the 16-byte frame header and at least one eight-byte inner chunk
        // header.
        if (frame.PayloadSize < AnmfHeaderSize + 8)
        {
            throw new InvalidDataException($"WebP: the ANMF chunk at offset {frame.HeaderOffset} is too short to hold a frame.");
        }

        Span<byte> header = stackalloc byte[AnmfHeaderSize];
        stream.Position = frame.PayloadOffset;
        stream.ReadExactly(header);

        // The offsets are stored divided by two, the width and height less one.
        var x = ReadUInt24(header[..3]) * 2L;
        var y = ReadUInt24(header[3..6]) * 2L;
        var width = ReadUInt24(header[6..9]) + 1;
        var height = ReadUInt24(header[9..12]) + 1;

        // The sum is done in long, so a 24-bit offset doubled plus a width up to 16777216 cannot
        // overflow before the comparison.
        if (x + width > canvas.Width || y + height > canvas.Height)
        {
            throw new InvalidDataException($"WebP: the frame at offset {frame.HeaderOffset} ({width}x{height} at {x},{y}) runs outside the {canvas.Width}x{canvas.Height} canvas.");
        }

        // After the 16 bytes of offsets and dimensions a frame holds chunks of its own. The
        // layout is what a single image's is - an optional ALPH chunk in front of exactly one
        // bitstream.
        var inner = new List<WebpChunk>();
        var innerOffset = frame.PayloadOffset + AnmfHeaderSize;
        // The frame payload is the bound for the inner walk. A pad byte belonging to the ANMF
        // itself lies past innerEnd, so it is not parsed as an inner chunk.
        var innerEnd = frame.PayloadOffset + (long)frame.PayloadSize;
        Span<byte> innerHeader = stackalloc byte[8];

        while (innerOffset < innerEnd)
        {
            if (inner.Count >= MaxChunks)
            {
                throw new InvalidDataException($"WebP: a frame with more than {MaxChunks} chunks.");
            }

            if (innerEnd - innerOffset < 8)
            {
                throw new InvalidDataException($"WebP: a chunk header inside the frame at offset {frame.HeaderOffset} runs past the frame.");
            }

            stream.Position = innerOffset;
            stream.ReadExactly(innerHeader);

            var chunk = new WebpChunk(
                Encoding.ASCII.GetString(innerHeader[..4]),
                innerOffset,
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(innerHeader.Slice(4, 4)));

            if (chunk.End > innerEnd)
            {
                throw new InvalidDataException($"WebP: the {chunk.FourCC.TrimEnd()} chunk inside the frame at offset {frame.HeaderOffset} runs past the frame.");
            }

            RequireZeroPadding(stream, chunk);

            inner.Add(chunk);
            innerOffset = chunk.End;
        }

        var images = inner.Where(chunk => chunk.FourCC is Alph or Vp8 or Vp8l).ToList();
        var bitstreams = images.Where(chunk => chunk.FourCC is Vp8 or Vp8l).ToList();

        if (bitstreams.Count != 1)
        {
            throw new InvalidDataException($"WebP: the frame at offset {frame.HeaderOffset} holds {bitstreams.Count} bitstreams.");
        }

        var image = ReadBitstreamCanvas(stream, bitstreams[0]);
        if (image.Width != width || image.Height != height)
        {
            throw new InvalidDataException($"WebP: the frame at offset {frame.HeaderOffset} is {width}x{height} and its bitstream {image.Width}x{image.Height}.");
        }

        var alpha = images.Where(chunk => chunk.FourCC == Alph).ToList();
        // The positions are taken within the ALPH/VP8/VP8L list alone, so unknown chunks between
        // the alpha and the bitstream inside a frame are not counted against the order.
        if (alpha.Count > 1 || (alpha.Count == 1 && (bitstreams[0].FourCC != Vp8 || images.IndexOf(alpha[0]) + 1 != images.IndexOf(bitstreams[0]))))
        {
            throw new InvalidDataException($"WebP: the frame at offset {frame.HeaderOffset} has an ALPH chunk that is not ahead of its lossy bitstream.");
        }

        if (alpha.Count == 1)
        {
            ValidateAlph(stream, alpha[0], width, height);
        }

        // The result is true only when the frame carries an ALPH chunk. A VP8L frame with alpha in
        // its own bitstream returns false.
        return alpha.Count == 1;
    }

    private static void ValidateAlph(Stream stream, WebpChunk alph, int width, int height)
    {
        if (alph.PayloadSize == 0)
        {
            throw new InvalidDataException($"WebP: the ALPH chunk at offset {alph.HeaderOffset} is empty.");
        }

        stream.Position = alph.PayloadOffset;
        var first = stream.ReadByte();
        if (first < 0)
        {
            throw new InvalidDataException($"WebP: the ALPH chunk at offset {alph.HeaderOffset} ends before its header.");
        }

        var compression = first & 0x03;
        var preprocessing = (first >> 4) & 0x03;
        // Both fields are two bits wide. Values 2 and 3 are left undefined by this check and are
        // rejected.
        const int none = 0, level = 1;

        if (compression > level)
        {
            throw new InvalidDataException($"WebP: the ALPH chunk at offset {alph.HeaderOffset} names compression method {compression}, which the format does not define.");
        }

        if (preprocessing > level)
        {
            throw new InvalidDataException($"WebP: the ALPH chunk at offset {alph.HeaderOffset} names pre-processing {preprocessing}, which the format does not define.");
        }

        // An uncompressed alpha plane is one byte per pixel after the header byte. For example, a
        // 4x3 picture needs a payload of exactly 13 bytes. The product is done in long to avoid
        // overflow.
        if (compression == none && alph.PayloadSize != 1 + (long)width * height)
        {
            throw new InvalidDataException($"WebP: the uncompressed ALPH chunk at offset {alph.HeaderOffset} holds {alph.PayloadSize - 1u} bytes for a {width}x{height} picture.");
        }

        // The lossless path has no length field of its own; at least one byte of data must
        // follow the header byte.
        if (compression == level && alph.PayloadSize < 2)
        {
            throw new InvalidDataException($"WebP: the lossless ALPH chunk at offset {alph.HeaderOffset} holds no data.");
        }
    }

    /// <summary>
    /// A VP8X flag and the chunk it announces must agree: a flag with no chunk, or a chunk its
    /// flag does not announce, is refused.
    /// </summary>
    private void RequireNoReserved(byte flags, byte flag, string fourCC)
    {
        var announced = (flags & flag) != 0;
        var present = Find(fourCC) is not null;
        if (announced != present)
        {
            throw new InvalidDataException(announced
                ? $"WebP: VP8X announces a {fourCC.TrimEnd()} chunk the file does not carry."
                : $"WebP: the file carries a {fourCC.TrimEnd()} chunk VP8X does not announce.");
        }
    }

    private static void RequireZeroPadding(Stream stream, WebpChunk chunk)
    {
        if ((chunk.PayloadSize & 1) == 1)
        {
            // The offset of the pad byte is PayloadOffset plus PayloadSize. Read has already
            // bounded the chunk's End within the file, so the byte exists.
            stream.Position = chunk.PayloadOffset + chunk.PayloadSize;
            if (stream.ReadByte() != 0)
            {
                throw new InvalidDataException($"WebP: the padding byte after the {chunk.FourCC.TrimEnd()} chunk at offset {chunk.HeaderOffset} is not zero.");
            }
        }
    }

    /// <summary>
    /// This reads 24 bits little-endian. For example, bytes 0x01 0x02 0x03 give 0x030201.
    /// </summary>
    private static int ReadUInt24(ReadOnlySpan<byte> bytes) => bytes[0] | bytes[1] << 8 | bytes[2] << 16;
}

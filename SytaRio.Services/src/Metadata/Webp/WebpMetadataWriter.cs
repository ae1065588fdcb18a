using System.Buffers.Binary;
using System.Text;

namespace SytaRio.Services.Metadata.Webp;

/// <summary>Atomically replaces WebP XMP and Exif chunks without touching image data chunks.</summary>
public static class WebpMetadataWriter
{
    /// <summary>Maximum source chunk starts moved while inserting a new metadata chunk near the structure end (512 MiB).</summary>
    public const long MaxShiftedBytes = 512L * 1024 * 1024;

    private readonly record struct Segment(string FourCC, int? Source, byte[] Payload)
    {
        public long Size(WebpStructure structure)
        {
            var n = Source is { } index ? (int)structure.Chunks[index].PayloadSize : Payload.Length;
            // RIFF chunks are padded to even length, so a 5-byte payload occupies 8 + 5 + 1 = 14
            // bytes.
            return 8L + n + (n & 1);
        }
    }

    /// <summary>
    /// Puts the EXIF and XMP chunks into the state asked for. Chunks before the first one that
    /// changes stay where they are; everything from there on is written again, EXIF and XMP after
    /// the image data, and the VP8X header (created when metadata needs one) announcing exactly
    /// the metadata that remains.
    /// </summary>
    /// <exception cref="InvalidOperationException">More than <see cref="MaxShiftedBytes"/> of source chunks would have to move.</exception>
    public static WebpWriteResult Apply(Stream stream, WebpStructure structure, WebpChunkChange exif, WebpChunkChange xmp)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(structure);
        var chunks = structure.Chunks;
        var segments = new List<Segment>(chunks.Count + 3);
        for (var index = 0; index < chunks.Count; index++)
        {
            var fourCC = chunks[index].FourCC;
            if (fourCC == WebpStructure.Exif && exif.Action != WebpChunkChange.Kind.Keep) continue;
            if (fourCC == WebpStructure.Xmp && xmp.Action != WebpChunkChange.Kind.Keep) continue;
            segments.Add(new Segment(fourCC, index, Array.Empty<byte>()));
        }

        var insertAt = AfterImageData(segments);
        if (exif.Action == WebpChunkChange.Kind.Set)
            segments.Insert(insertAt++, new Segment(WebpStructure.Exif, null, exif.Data!));
        if (xmp.Action == WebpChunkChange.Kind.Set)
            segments.Insert(insertAt, new Segment(WebpStructure.Xmp, null, xmp.Data!));

        var hasExif = segments.Any(segment => segment.FourCC == WebpStructure.Exif);
        var hasXmp = segments.Any(segment => segment.FourCC == WebpStructure.Xmp);
        var createdVp8x = false;
        if (structure.IsExtended)
        {
            segments[0] = new Segment(WebpStructure.Vp8x, null, Vp8xPayload(stream, structure, hasExif, hasXmp));
        }
        else if (hasExif || hasXmp)
        {
            segments.Insert(0, new Segment(WebpStructure.Vp8x, null, Vp8xPayload(stream, structure, hasExif, hasXmp)));
            createdVp8x = true;
        }

        var oldLength = structure.FileLength;
        var first = 0;
        while (first < segments.Count && first < chunks.Count && IsUnchanged(stream, structure, segments[first], first))
            first++;
        if (first == segments.Count && segments.Count == chunks.Count)
            return new WebpWriteResult(oldLength, oldLength, oldLength, false);

        var rewrittenFrom = first < chunks.Count ? chunks[first].HeaderOffset : oldLength;
        var shifted = segments.Skip(first).Where(segment => segment.Source is not null).Sum(segment => segment.Size(structure));
        if (shifted > MaxShiftedBytes)
            throw new InvalidOperationException(
                $"WebP: writing the metadata would move {shifted} bytes of image data, more than {MaxShiftedBytes} allowed.");

        // Every source chunk that moves is read before anything is written over it.
        var tail = segments.Skip(first)
            .Select(segment => (segment.FourCC, Payload: segment.Source is { } source ? ReadPayload(stream, chunks[source]) : segment.Payload))
            .ToList();
        stream.Position = rewrittenFrom;
        foreach (var (fourCC, payload) in tail)
            WriteChunk(stream, fourCC, payload);
        var newLength = stream.Position;
        stream.SetLength(newLength);

        // The RIFF size counts everything after its own eight bytes.
        Span<byte> riffSize = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(riffSize, checked((uint)(newLength - 8)));
        stream.Position = 4;
        stream.Write(riffSize);
        if (stream is FileStream file) file.Flush(flushToDisk: true); else stream.Flush();
        return new WebpWriteResult(rewrittenFrom, oldLength, newLength, createdVp8x);
    }

    private static byte[] ReadPayload(Stream stream, WebpChunk chunk)
    {
        var data = new byte[checked((int)chunk.PayloadSize)];
        stream.Position = chunk.PayloadOffset;
        stream.ReadExactly(data);
        return data;
    }

    private static int AfterImageData(List<Segment> segments)
    {
        // Metadata goes after the last image-data chunk. With none present, the insertion point is
        // the end of the list.
        var last = segments.FindLastIndex(segment => segment.FourCC is "VP8 " or "VP8L" or "ALPH" or "ANMF");
        return last < 0 ? segments.Count : last + 1;
    }

    private static bool IsUnchanged(Stream stream, WebpStructure structure, Segment segment, int index)
    {
        var chunk = structure.Chunks[index];
        // A copied segment counts as unchanged only if it still sits at its original chunk index.
        if (segment.Source is { } source) return source == index;
        if (segment.FourCC != chunk.FourCC || segment.Payload.Length != chunk.PayloadSize) return false;
        var data = new byte[(int)chunk.PayloadSize];
        stream.Position = chunk.PayloadOffset;
        stream.ReadExactly(data);
        return data.AsSpan().SequenceEqual(segment.Payload);
    }

    private static byte[] Vp8xPayload(Stream stream, WebpStructure structure, bool hasExif, bool hasXmp)
    {
        byte[] result;
        if (structure.IsExtended)
        {
            result = new byte[10];
            stream.Position = structure.Chunks[0].PayloadOffset;
            stream.ReadExactly(result);
        }
        else
        {
            var canvas = WebpStructure.ReadBitstreamCanvas(stream, structure.Chunks[0]);
            result = new byte[10];
            if (canvas.Alpha) result[0] |= 0b0001_0000;
            // VP8X stores canvas size minus one as 24-bit little-endian, so a 1920-pixel width is
            // written as 1919.
            WriteUInt24(result.AsSpan(4), canvas.Width - 1);
            WriteUInt24(result.AsSpan(7), canvas.Height - 1);
        }
        // Only the Exif (0x08) and XMP (0x04) flags are recomputed. The alpha bit and every other
        // bit carry over from the copied or rebuilt header.
        result[0] = (byte)((result[0] & ~0b0000_1100) | (hasExif ? 0b0000_1000 : 0) | (hasXmp ? 0b0000_0100 : 0));
        return result;
    }

    private static void WriteUInt24(Span<byte> target, int value)
    {
        target[0] = (byte)value;
        target[1] = (byte)(value >> 8);
        target[2] = (byte)(value >> 16);
    }

    private static void WriteChunk(Stream output, string fourCC, byte[] payload)
    {
        Span<byte> header = stackalloc byte[8];
        Encoding.ASCII.GetBytes(fourCC, header[..4]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)payload.Length);
        output.Write(header);
        output.Write(payload);
        // The pad byte is not counted in the header size.
        if ((payload.Length & 1) == 1) output.WriteByte(0);
    }
}

/// <summary>Where a metadata write started rewriting, the file's length before and after, and whether it added a VP8X header.</summary>
public readonly record struct WebpWriteResult(long RewrittenFrom, long OldLength, long NewLength, bool CreatedVp8x);

/// <summary>Decoded canvas and bitstream properties for a WebP file.</summary>
public readonly record struct WebpCanvas(int Width, int Height, bool Alpha, int BitsPerPixel);

/// <summary>A top-level RIFF/WEBP chunk and its payload location.</summary>
public readonly record struct WebpChunk(string FourCC, long HeaderOffset, uint PayloadSize)
{
    public long PayloadOffset { get => HeaderOffset + 8; }
    public long End { get => PayloadOffset + PayloadSize + (PayloadSize & 1U); }
}

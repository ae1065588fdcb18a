using System.Buffers.Binary;
using System.Text;

namespace SytaRio.Services.Metadata.Png;

/// <summary>
/// The result of a PNG metadata rewrite.
/// </summary>
/// <param name="Changed">Whether the file was rewritten.</param>
/// <param name="RewrittenFrom">The offset the rewrite started at.</param>
/// <param name="OldLength">The file length before the rewrite.</param>
/// <param name="NewLength">The file length after it.</param>
public sealed record PngWriteResult(bool Changed, long RewrittenFrom, long OldLength, long NewLength);

/// <summary>
/// Writes one metadata chunk per store, replacing an existing one or adding one.
/// </summary>
public static class PngMetadataWriter
{
    /// <summary>
    /// The most bytes the writer will hold in memory when it has to rewrite the chunks
    /// that follow a replaced one. The chunks themselves — IDAT included — are copied
    /// through the same buffer, so nothing is ever decoded.
    /// </summary>
    public const long MaxShiftedBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Applies one change per store, then rewrites the file once.
    /// </summary>
    /// <remarks>
    /// The image data never leaves its bytes, so this works on every PNG, including an
    /// animated one.
    /// </remarks>
    /// <exception cref="InvalidDataException">
    /// A metadata chunk would be longer than the format allows; nothing is written.
    /// </exception>
    public static PngWriteResult Apply(
        Stream stream,
        PngStructure structure,
        PngStoreChange exif,
        PngStoreChange xmp,
        PngStoreChange iptc)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(structure);

        foreach (var change in new[] { exif, xmp, iptc })
        {
            if (change.Action == PngStoreChange.Kind.Set && change.Data.Length > 0x7fffffff)
            {
                throw new InvalidDataException(
                    "PNG: a metadata chunk longer than the format allows; nothing was written.");
            }
        }

        var chunks = structure.Chunks;
        // Only the first matching chunk of each kind is changed; later duplicates are kept as they
        // are.
        var exifAt = IndexOf(chunks, chunk => chunk.Type == "eXIf");
        var xmpAt = IndexOf(chunks, chunk => chunk.Type == "iTXt" && chunk.Keyword == "XML:com.adobe.xmp");
        var rawAt = IndexOf(chunks, chunk =>
            PngStructure.IsTextChunk(chunk.Type) && chunk.Keyword == "Raw profile type iptc");

        // Build the list of what the file should look like.
        var segments = new List<Segment>(chunks.Count + 3);
        for (var index = 0; index < chunks.Count; index++)
        {
            PngStoreChange change;
            string? type;
            if (index == exifAt)
            {
                change = exif;
                type = "eXIf";
            }
            else if (index == xmpAt)
            {
                change = xmp;
                type = "iTXt";
            }
            else if (index == rawAt)
            {
                change = iptc;
                // A raw IPTC chunk found as any text type is always rewritten as zTXt.
                type = "zTXt";
            }
            else
            {
                change = PngStoreChange.Keep;
                type = chunks[index].Type;
            }

            switch (change.Action)
            {
                case PngStoreChange.Kind.Keep:
                    segments.Add(new Segment(chunks[index].Type, index, null));
                    break;
                case PngStoreChange.Kind.Set:
                    segments.Add(new Segment(type!, null, change.Data));
                    break;
                // Remove: dropped from the list.
            }
        }

        // A new chunk goes just before IDAT, so it is still in scope for the image.
        var added = new List<Segment>(3);
        if (iptc.Action == PngStoreChange.Kind.Set && rawAt < 0)
        {
            added.Add(new Segment("zTXt", null, iptc.Data));
        }
        if (xmp.Action == PngStoreChange.Kind.Set && xmpAt < 0)
        {
            added.Add(new Segment("iTXt", null, xmp.Data));
        }
        if (exif.Action == PngStoreChange.Kind.Set && exifAt < 0)
        {
            added.Add(new Segment("eXIf", null, exif.Data));
        }
        if (added.Count > 0)
        {
            // In an animated PNG, fcTL may precede the first IDAT, and the new chunks go before
            // either.
            var insertAt = segments.FindIndex(segment => segment.Type is "IDAT" or "fcTL");
            segments.InsertRange(insertAt >= 0 ? insertAt : segments.Count - 1, added);
        }

        // The chunks before the first change need not be touched. Comparing is cheap,
        // and not writing them at all is the difference between a header rewrite and a
        // gigabyte rewrite.
        var first = 0;
        while (first < segments.Count && first < chunks.Count &&
               IsUnchanged(stream, structure, segments[first], first))
        {
            first++;
        }
        // Same count and every position unchanged means the file is already as requested.
        if (first == segments.Count && first == chunks.Count)
        {
            return new PngWriteResult(false, structure.FileLength, structure.FileLength, structure.FileLength);
        }

        // The 8 is the signature; each chunk adds 12 bytes, so a chunk with 100 data bytes takes
        // 112.
        var length = 8L + segments.Sum(segment => segment.Size(structure));
        var offset = first < chunks.Count ? chunks[first].Offset : structure.FileLength;
        var shifted = structure.FileLength - offset;
        // Thrown before the stream is touched, so the file stays as it was.
        if (shifted > MaxShiftedBytes)
        {
            throw new InvalidDataException(
                $"PNG: rewriting the metadata would move {shifted} bytes, more than this writer holds; nothing was written.");
        }

        // The chunks that follow the change are the same bytes, just further along.
        var tail = new byte[shifted];
        stream.Position = offset;
        // The whole tail is read before anything is written, because the new bytes start at the
        // same offset and would overwrite chunks still to be copied.
        stream.ReadExactly(tail);

        using var output = new MemoryStream();
        for (var index = first; index < segments.Count; index++)
        {
            var segment = segments[index];
            if (segment.Source is { } from)
            {
                // Every source here is at or after the first change, so its offset lies inside the
                // tail.
                var chunk = chunks[from];
                checked
                {
                    // Both casts fit in int because the tail is capped at MaxShiftedBytes; checked
                    // still throws rather than wraps.
                    output.Write(tail, (int)(chunk.Offset - offset), (int)(chunk.End - chunk.Offset));
                }
                continue;
            }

            WriteChunk(output, segment.Type, segment.Data!);
        }

        stream.Position = offset;
        output.Position = 0;
        output.CopyTo(stream);
        // Truncates the file when the new chunks are shorter than the old ones.
        stream.SetLength(length);
        if (stream is FileStream file)
        {
            // Also forces the operating system's buffers to storage.
            file.Flush(flushToDisk: true);
        }
        else
        {
            stream.Flush();
        }

        return new PngWriteResult(true, offset, structure.FileLength, length);
    }

    private static int IndexOf(IReadOnlyList<PngChunk> chunks, Func<PngChunk, bool> predicate)
    {
        for (var index = 0; index < chunks.Count; index++)
        {
            if (predicate(chunks[index]))
            {
                return index;
            }
        }
        return -1;
    }

    private static bool IsUnchanged(Stream stream, PngStructure structure, Segment segment, int index)
    {
        var chunk = structure.Chunks[index];
        if (segment.Source is { } source)
        {
            // A copied chunk matches only when it sits at its old index; once a chunk is inserted
            // or dropped earlier, every later index differs and the comparison stops there.
            return source == index;
        }
        // A different length already proves a change, so the data is read only when lengths agree.
        if (segment.Type != chunk.Type || segment.Data!.Length != chunk.Length)
        {
            return false;
        }
        var current = new byte[chunk.Length];
        stream.Position = chunk.DataOffset;
        stream.ReadExactly(current);
        // A Set whose type and bytes equal the existing chunk counts as unchanged, because
        // WriteChunk would reproduce the same CRC, so reapplying identical metadata writes
        // nothing.
        return current.AsSpan().SequenceEqual(segment.Data);
    }

    /// <summary>
    /// Writes one chunk — length, type, data and the CRC over both.
    /// </summary>
    public static void WriteChunk(Stream output, string type, byte[] data)
    {
        var header = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0, 4), (uint)data.Length);
        Encoding.ASCII.GetBytes(type, header.AsSpan(4));
        output.Write(header);
        output.Write(data);

        Span<byte> crc = stackalloc byte[4];
        // The CRC covers type and data, not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(crc, PngCrc.Compute(header.AsSpan(4), data));
        output.Write(crc);
    }

    /// <summary>One chunk the new file holds: copied from the old one, or written anew.</summary>
    private readonly record struct Segment(string Type, int? Source, byte[]? Data)
    {
        /// <summary>How many bytes this chunk takes.</summary>
        public long Size(PngStructure structure)
        {
            return 12 + (Source is { } from ? (long)structure.Chunks[from].Length : Data!.Length);
        }
    }
}

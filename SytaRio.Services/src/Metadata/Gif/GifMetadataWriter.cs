using System.Buffers.Binary;

namespace SytaRio.Services.Metadata.Gif;

/// <summary>
/// Replaces the XMP packet a GIF carries, in place and without decoding a single pixel.
/// </summary>
/// <remarks>
/// <para>
/// A GIF's frames do not depend on the XMP extension in front of them, so the packet can be
/// added, replaced or removed by editing bytes and moving the rest of the file.
/// </para>
/// <para>
/// The blocks that stay the same at the start of the file are compared first, and only when
/// something differs is the file rewritten from the first changed block onwards and flushed.
/// </para>
/// </remarks>
public static class GifMetadataWriter
{
    /// <summary>
    /// The most bytes the writer will move when it rewrites the file.
    /// </summary>
    /// <remarks>
    /// Everything from the first changed block to the end of the file is read into memory and
    /// written back, so a rewrite that would move more than this is refused before anything
    /// is written.
    /// </remarks>
    public const long MaxShiftedBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Builds one XMP application extension that carries <paramref name="packet"/>.
    /// </summary>
    /// <exception cref="InvalidDataException">The packet contains a zero byte, which the extension cannot carry.</exception>
    public static byte[] BuildXmpExtension(byte[] packet)
    {
        // A zero byte inside the packet could read as a sub-block terminator to a decoder that
        // walks the extension's sub-blocks, ending the extension early.
        if (Array.IndexOf(packet, (byte)0x00) >= 0)
        {
            throw new InvalidDataException("GIF: an XMP packet with a NUL byte cannot be carried in the XMP extension.");
        }

        var block = new byte[GifMetadataReader.XmpHeaderLength + packet.Length + GifMetadataReader.MagicTrailerLength];
        block[0] = 0x21;
        block[1] = 0xFF;
        block[2] = GifMetadataReader.XmpHeaderLength - 3;
        System.Text.Encoding.ASCII.GetBytes("XMP DataXMP", block.AsSpan(3, GifMetadataReader.XmpHeaderLength - 3));

        packet.CopyTo(block, GifMetadataReader.XmpHeaderLength);
        GifMetadataReader.MagicTrailer.CopyTo(block, GifMetadataReader.XmpHeaderLength + packet.Length);
        return block;
    }

    /// <summary>
    /// Applies <paramref name="xmp"/> to <paramref name="stream"/> and leaves nothing else about
    /// the file different.
    /// </summary>
    /// <remarks>
    /// The new layout is built over <paramref name="structure"/>. When it matches the file the
    /// stream is not written; otherwise the file is rewritten from the first changed block,
    /// its length set, and its version raised to 89a when a packet is added to an 87a file.
    /// </remarks>
    public static GifWriteResult Apply(Stream stream, GifStructure structure, GifXmpChange xmp)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(structure);

        var blocks = structure.Blocks;

        // The block whose application identifier is the XMP one, if there is one.
        int xmpIndex = -1;
        for (int i = 0; i < blocks.Count; i++)
        {
            // When several blocks match, the last one is the one replaced or removed.
            if (blocks[i].ApplicationId == "XMP DataXMP")
            {
                xmpIndex = i;
            }
        }

        // ---- The layout --------------------------------------------------
        var layout = new List<Segment>(blocks.Count + 1);
        for (int i = 0; i < blocks.Count; i++)
        {
            // For Remove, the XMP block falls through both branches and is left out of the layout.
            if (i != xmpIndex || xmp.Action == GifXmpChange.Kind.Keep)
            {
                layout.Add(new Segment(i));
            }
            else if (xmp.Action == GifXmpChange.Kind.Set)
            {
                layout.Add(new Segment(null, BuildXmpExtension(xmp.Packet!)));
            }
        }

        if (xmp.Action == GifXmpChange.Kind.Set && xmpIndex < 0)
        {
            // A new extension goes before the first image or graphic control extension (label F9),
            // so a frame is never separated from its control block. With neither present, it goes
            // last, before the trailer.
            int before = layout.FindIndex(segment => segment.Source is { } source
                && (blocks[source].Kind == GifBlockKind.Image || blocks[source].Label == 0xF9));
            layout.Insert(before >= 0 ? before : layout.Count, new Segment(null, BuildXmpExtension(xmp.Packet!)));
        }

        // Extensions belong to 89a, so only a Set on an 87a file raises the version, and Remove
        // never does.
        bool upgrade = structure.Version == "87a" && xmp.Action == GifXmpChange.Kind.Set;

        // ---- No-op check ------------------------------------------------
        // The leading segments are compared before anything is written; a file that changes
        // nothing is left alone.
        int firstShifted = 0;
        while (firstShifted < layout.Count
            && firstShifted < blocks.Count
            && IsUnchanged(stream, structure, layout[firstShifted], firstShifted))
        {
            firstShifted++;
        }

        // Both counts must match. Removing the final block leaves every remaining segment
        // unchanged but makes the layout one shorter.
        if (firstShifted == layout.Count && firstShifted == blocks.Count && !upgrade)
        {
            return new GifWriteResult(false, structure.FileLength, structure.FileLength, structure.FileLength, false);
        }

        // The layout is the number of bytes the file will have on the other side of the rewrite.
        long layoutLength = structure.FirstBlockOffset + layout.Sum(segment => segment.Size(structure)) + 1;

        // ---- The bytes that have to move --------------------------------
        // Everything from the first changed block to the end of the file is rewritten.
        long keptOffset = firstShifted == blocks.Count ? structure.FileLength - 1 : blocks[firstShifted].Offset;
        // When every old block matched, the tail is only the final trailer byte.
        long tailStart = keptOffset;
        long tailLen = structure.FileLength - tailStart;

        // Refused before anything is written, so the file stays exactly as it was.
        if (tailLen > MaxShiftedBytes)
        {
            throw new InvalidDataException(
                $"GIF: rewriting the metadata would move {tailLen} bytes, more than this writer holds; nothing was written.");
        }

        var tail = new byte[tailLen];
        stream.Position = tailStart;
        stream.ReadExactly(tail);

        using var backup = new MemoryStream();
        for (int i = firstShifted; i < layout.Count; i++)
        {
            Segment segment = layout[i];
            if (segment.Source is { } source)
            {
                GifBlock block = blocks[source];
                checked
                {
                    // Layout sources from firstShifted onwards rise in order and all lie at or
                    // past tailStart, so each kept block can be sliced out of the tail copy.
                    backup.Write(tail, (int)(block.Offset - tailStart), (int)(block.End - block.Offset));
                }

                continue;
            }

            backup.Write(segment.Bytes!);
        }

        // The trailer is not one of the blocks, so it is written afresh after the last segment.
        backup.WriteByte(0x3B);

        // The rebuilt tail goes back where the old one began.
        stream.Position = tailStart;
        backup.Position = 0;
        // SetLength then trims leftover bytes when the file shrinks. Example: first block at 800
        // and segments of 1000 and 300 give 800 + 1300 + 1 = 2101 bytes.
        backup.CopyTo(stream);

        // The file ends where the layout ends.
        stream.SetLength(layoutLength);

        if (upgrade)
        {
            stream.Position = 3;
            stream.Write("89a"u8);
        }

        // Durable before anyone reads the path again.
        if (stream is FileStream filestream)
        {
            // Flush(true) also asks the OS to write the data through to disk, not only to its
            // cache.
            filestream.Flush(true);
        }
        else
        {
            stream.Flush();
        }

        // An upgrade edits byte 3, so RewrittenFrom reports 3 instead of the tail start.
        return new GifWriteResult(true, upgrade ? 3 : tailStart, structure.FileLength, layoutLength, upgrade);
    }

    /// <summary>
    /// Whether the segment already in <paramref name="stream"/> at <paramref name="index"/> is the
    /// one the layout wants there, byte for byte, so the layout may start further up the file.
    /// </summary>
    /// <remarks>
    /// The reader keeps only the structure of the blocks it named; the block a layout segment
    /// would replace is read here and matched against it.
    /// </remarks>
    private static bool IsUnchanged(Stream stream, GifStructure structure, Segment segment, int index)
    {
        GifBlock block = structure.Blocks[index];
        if (segment.Source is { } source)
        {
            // A kept block matches only at its own index. After a removal, every later block is
            // shifted and compares unequal.
            return source == index;
        }

        if (segment.Bytes!.Length != block.End - block.Offset)
        {
            return false;
        }

        // A built extension is compared with the bytes on disk, so setting the packet that is
        // already stored writes nothing.
        var existing = new byte[block.End - block.Offset];
        stream.Position = block.Offset;
        stream.ReadExactly(existing);
        return existing.AsSpan().SequenceEqual(segment.Bytes);
    }

    /// <summary>
    /// One thing the rewritten file will hold: a block of the old one, or bytes this writer built.
    /// </summary>
    private readonly record struct Segment(int? Source, byte[]? Bytes = null)
    {
        /// <summary>The length this segment will have in the rewritten file.</summary>
        public long Size(GifStructure structure)
            => Source is { } source
                ? structure.Blocks[source].End - structure.Blocks[source].Offset
                : Bytes!.Length;
    }
}

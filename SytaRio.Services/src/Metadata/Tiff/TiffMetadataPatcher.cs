/*
 * Edits TIFF metadata by appending rewritten directories after the existing data and then
 * re-pointing the header at them, so no existing byte is changed. Apply takes an already parsed
 * TiffStructure, or parses one, and validates its directory graph. It then rebuilds each Exif or
 * GPS sub-directory the plan touches, and finally rebuilds IFD0 with pointers to the new
 * sub-directories. All new bytes are first queued as position and byte pairs against a cursor that
 * starts at the old file length, so a layout error is thrown before the stream is written. Only
 * after the queued writes are flushed is the header's first-directory offset overwritten, and that
 * small write switches readers to the new directories.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.IO;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>
/// Writes <see cref="TiffPatchPlan"/>s as an appended IFD chain.
/// </summary>
public static class TiffMetadataPatcher
{
    /// <summary>
    /// Keys into the plan's Sets and Removes, and the names reported in the result's changed list.
    /// </summary>
    public const string Ifd0 = "IFD0";
    public const string ExifIfd = "ExifIFD";
    public const string GpsIfd = "GPSIFD";

    /// <summary>
    /// The sub-directories of IFD0 and the IFD0 tags that point at them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ushort> PointerTags =
        new Dictionary<string, ushort>(StringComparer.Ordinal)
        {
            [ExifIfd] = 34665,
            [GpsIfd] = 34853,
        };

    /// <summary>
    /// Applies the plan to the TIFF file at <paramref name="path"/> in place. An
    /// <see cref="TiffPatchPlan.IsEmpty"/> plan touches nothing.
    /// </summary>
    public static TiffPatchResult Apply(string path, TiffPatchPlan plan)
    {
        // Opened without sharing, so no other writer can alter the file between parsing and the
        // header rewrite; the stream is disposed whether the patch returns or throws.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024);
        return Apply(stream, plan);
    }

    /// <summary>
    /// Applies the plan to the TIFF read from the stream.
    /// </summary>
    public static TiffPatchResult Apply(Stream stream, TiffPatchPlan plan)
    {
        // The structure is read from the same stream that is later written, so the stream must be
        // readable, writable and seekable.
        return Apply(stream, plan, TiffStructure.Read(stream));
    }

    /// <summary>
    /// Applies the plan against a structure the caller has already parsed and reconciled, so
    /// the one image is not read twice to apply one edit.
    /// </summary>
    public static TiffPatchResult Apply(Stream stream, TiffPatchPlan plan, TiffStructure tiff)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tiff);
        // Reported as the first length in the result; an empty plan reports it twice and changes
        // nothing.
        var originalLength = tiff.Length;
        if (plan.IsEmpty)
        {
            return new TiffPatchResult(originalLength, originalLength, Array.Empty<string>());
        }

        // Validation runs before any layout, so a damaged directory graph stops the patch with
        // nothing written.
        Preflight(tiff);
        var ifd0 = tiff.Ifd0;
        var changed = new List<string>();
        // Next free file offset; it starts at the end of the existing data so nothing the old
        // directories may still reference is overwritten, and it ends as the new file length.
        var cursor = tiff.Length;
        // Writes are only queued here; nothing reaches the stream until every directory is laid
        // out and the size checks have passed.
        var pending = new List<(long Position, byte[] Bytes)>();

        // Collects IFD0's own sets and removes; they are copied so the loop below can add pointer
        // edits without changing the caller's plan.
        var exifPlan = new DirectoryPlan(
            new List<TiffTagWrite>(plan.Sets.GetValueOrDefault(Ifd0) ?? []),
            new HashSet<ushort>(plan.Removes.GetValueOrDefault(Ifd0) ?? []));
        foreach (var (directoryName, pointerTag) in PointerTags)
        {
            var sets = plan.Sets.GetValueOrDefault(directoryName) ?? [];
            var removes = plan.Removes.GetValueOrDefault(directoryName) ?? [];
            if (sets.Count == 0 && removes.Count == 0)
            {
                continue;
            }

            // The pointer may be absent; a missing pointer, or one with no values, means there is
            // no existing sub-directory.
            var pointer = ifd0.Find(pointerTag);
            var target = ReadSubDirectory(tiff, pointer);
            // Removals aimed at a directory that does not exist leave nothing to do.
            if (target is null && sets.Count == 0)
            {
                continue;
            }

            var entries = ComposeEntries(tiff, target, new DirectoryPlan(sets, removes));
            if (target is not null && entries.Count == 0)
            {
                // Every remaining entry was removed; the pointer itself must go so the
                // reader is not left chasing an undecodable, empty directory.
                exifPlan.Removes.Add(pointerTag);
                changed.Add(directoryName);
                continue;
            }

            // Keeps the old directory's next-IFD link so any chain after it survives; a brand new
            // directory ends the chain with 0.
            var offset = AppendDirectory(tiff, entries, target?.NextOffset ?? 0L, ref cursor, pending);
            changed.Add(directoryName);

            // The pointer keeps its own type; only its value field moves.
            var type = pointer?.Type ?? (tiff.IsBigTiff ? TiffDataType.Ifd8 : TiffDataType.Long);
            // A 4-byte pointer cannot hold an offset past 4 GB, so in BigTIFF it is widened; for
            // example, a Long pointer to offset 5,000,000,000 becomes Ifd8.
            if (tiff.IsBigTiff && offset > uint.MaxValue && type is TiffDataType.Long or TiffDataType.Ifd)
            {
                type = TiffDataType.Ifd8;
            }

            // Any caller-supplied value for the pointer tag is dropped, because only the offset
            // just computed names the new directory.
            exifPlan.Sets.RemoveAll(s => s.Tag == pointerTag);
            exifPlan.Sets.Add(PointerWrite(pointerTag, type, offset));
        }

        // IFD0 is composed last because its pointer entries need the sub-directory offsets; it is
        // rewritten whenever the plan is non-empty, even if only a sub-directory changed.
        var entries0 = ComposeEntries(tiff, ifd0, exifPlan);
        // Passing IFD0's old next offset keeps IFD1 and any later images reachable.
        var first = AppendDirectory(tiff, entries0, ifd0.NextOffset, ref cursor, pending);
        changed.Add(Ifd0);
        // Checked after layout but before any write, so a classic file that would end past 4 GB is
        // rejected while still unchanged.
        if (!tiff.IsBigTiff && cursor > uint.MaxValue)
        {
            throw new InvalidDataException("This TIFF is too close to the 4 GB a classic TIFF can address for its metadata to be appended; nothing was written.");
        }

        // Spilled values and directories go to their queued positions, all at or past the old end
        // of file.
        foreach (var (position, bytes) in pending)
        {
            stream.Position = position;
            stream.Write(bytes);
        }

        // The data is forced out before the file is re-pointed at it, so a crash between the
        // two writes cannot leave the root naming an all-zero directory.
        FlushDurably(stream);

        // The new root offset is written in the file's byte order: 4 bytes at offset 4 in classic
        // TIFF, 8 bytes at offset 8 in BigTIFF, as the two header layouts define.
        var replacement = new byte[tiff.OffsetSize];
        if (tiff.IsBigTiff)
        {
            WriteUInt64(replacement, checked((ulong)first), tiff.ByteOrder);
        }
        else
        {
            WriteUInt32(replacement, checked((uint)first), tiff.ByteOrder);
        }

        stream.Position = tiff.IsBigTiff ? 8 : 4;
        stream.Write(replacement);
        // This flush makes the root switch durable; until the header write lands, readers still
        // find the old directories.
        FlushDurably(stream);
        // The new length is the cursor, the end of the last appended block including alignment
        // padding.
        return new TiffPatchResult(originalLength, cursor, changed);
    }

    /// <summary>
    /// Refuses, before a single byte is written, any file whose directory graph does not
    /// validate.
    /// </summary>
    private static void Preflight(TiffStructure tiff)
    {
        try
        {
            tiff.ValidateGraph();
        }
        catch (InvalidDataException exception)
        {
            // The original exception is kept as the inner exception, and the extended message
            // tells callers the file is untouched.
            throw new InvalidDataException(exception.Message + " Nothing was written.", exception);
        }
    }

    private static TiffDirectory? ReadSubDirectory(TiffStructure tiff, TiffEntry? pointer)
    {
        if (pointer is null || pointer.Count == 0)
        {
            return null;
        }

        // Only the pointer's first value is used as the directory offset; the checked cast throws
        // on a value above long.MaxValue.
        var offset = checked((long)tiff.ReadUnsigned(pointer)[0]);
        // An offset of 0 means there is no directory.
        return offset == 0 ? null : tiff.ReadDirectory(offset);
    }

    /// <summary>
    /// Merges a directory's plan into its existing entries in tag order. Existing values keep
    /// their original bytes untouched in the file; only their placement can change.
    /// </summary>
    private static List<ComposedEntry> ComposeEntries(TiffStructure tiff, TiffDirectory? existing, DirectoryPlan plan)
    {
        var composed = new List<ComposedEntry>();
        // Set tags are gathered first so an existing entry with the same tag is replaced, not
        // duplicated.
        var setTags = plan.Sets.Select(s => s.Tag).ToHashSet();
        if (existing is not null)
        {
            foreach (var entry in existing.Entries)
            {
                // Removes filter only existing entries; a tag that is both set and removed ends up
                // set, since every write below is added unconditionally.
                if (plan.Removes.Contains(entry.Tag) || setTags.Contains(entry.Tag))
                {
                    continue;
                }

                // An inline value keeps its raw field; an out-of-line value is referenced by its
                // old offset, which stays valid because nothing is overwritten.
                var field = entry.Inline ?? OffsetBytes(tiff, (ulong)entry.ValueOffset);
                composed.Add(new ComposedEntry(entry.Tag, entry.Type, entry.Count, ExistingValueField: field, NewValueFileOrder: null));
            }
        }

        foreach (var write in plan.Sets)
        {
            if (!TiffStructure.IsKnownType(write.Type))
            {
                throw new ArgumentException($"Tag {write.Tag}: unknown type {write.Type}.");
            }

            if (!tiff.IsBigTiff && write.Type is TiffDataType.Long8 or TiffDataType.SLong8 or TiffDataType.Ifd8)
            {
                throw new ArgumentException($"Tag {write.Tag}: a BigTIFF type cannot be written into a classic TIFF.");
            }

            // Widened to long before multiplying; for example, a count of 3 for a 2-byte type must
            // come with exactly 6 bytes.
            if ((long)write.Count * TiffStructure.TypeSize(write.Type) != write.ValueLittleEndian.Length)
            {
                throw new ArgumentException($"Tag {write.Tag}: {write.Count} values do not match {write.ValueLittleEndian.Length} bytes.");
            }

            // Plan values arrive little-endian and are converted here to the file's byte order.
            var encoded = TiffValueConverter.ConvertTagAware(write.Tag, write.Type, write.ValueLittleEndian, TiffByteOrder.LittleEndian, tiff.ByteOrder);
            composed.Add(new ComposedEntry(write.Tag, write.Type, write.Count, ExistingValueField: null, NewValueFileOrder: encoded));
        }

        // TIFF requires directory entries in ascending tag order.
        composed.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        return composed;
    }

    /// <summary>
    /// Lays out one directory after everything already pending, spilling oversized values
    /// with word alignment. Returns the directory's offset.
    /// </summary>
    private static long AppendDirectory(
        TiffStructure tiff,
        List<ComposedEntry> entries,
        long nextOffset,
        ref long cursor,
        List<(long Position, byte[] Bytes)> pending)
    {
        // The limit is the 16-bit entry count of a classic directory, and it is enforced for
        // BigTIFF too.
        if (entries.Count > ushort.MaxValue)
        {
            throw new InvalidDataException("A directory cannot hold more than 65535 entries.");
        }

        var spilledAt = new Dictionary<int, long>();
        for (var i = 0; i < entries.Count; i++)
        {
            var value = entries[i].NewValueFileOrder;
            // Only new values longer than the value field (4 bytes classic, 8 BigTIFF) are
            // spilled; kept entries reuse their original field instead.
            if (value is not null && value.Length > tiff.OffsetSize)
            {
                // Each spilled value starts on a word boundary and is placed ahead of the
                // directory that points to it.
                cursor = Align(tiff, cursor);
                spilledAt[i] = cursor;
                pending.Add((cursor, value));
                cursor += value.Length;
            }
        }

        cursor = Align(tiff, cursor);
        var directoryOffset = cursor;
        var countSize = tiff.IsBigTiff ? 8 : 2;
        // Count, then entries, then the next-IFD offset; a classic directory with 3 entries takes
        // 2 + 3 * 12 + 4 = 42 bytes.
        var block = new byte[countSize + entries.Count * tiff.EntrySize + tiff.OffsetSize];
        if (tiff.IsBigTiff)
        {
            WriteUInt64(block.AsSpan(0, 8), (ulong)entries.Count, tiff.ByteOrder);
        }
        else
        {
            WriteUInt16(block.AsSpan(0, 2), (ushort)entries.Count, tiff.ByteOrder);
        }

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var offset = countSize + i * tiff.EntrySize;
            var e = block.AsSpan(offset, tiff.EntrySize);
            WriteUInt16(e[..2], entry.Tag, tiff.ByteOrder);
            WriteUInt16(e[2..4], (ushort)entry.Type, tiff.ByteOrder);
            if (tiff.IsBigTiff)
            {
                WriteUInt64(e[4..12], entry.Count, tiff.ByteOrder);
            }
            else
            {
                WriteUInt32(e[4..8], (uint)entry.Count, tiff.ByteOrder);
            }

            var valueField = tiff.IsBigTiff ? e[12..20] : e[8..12];
            if (entry.ExistingValueField is not null)
            {
                // Copies exactly the value-field width, whether the old field held the value
                // itself or an offset.
                entry.ExistingValueField.AsSpan(0, valueField.Length).CopyTo(valueField);
            }
            else if (spilledAt.TryGetValue(i, out var spillOffset))
            {
                OffsetBytes(tiff, (ulong)spillOffset).CopyTo(valueField);
            }
            else
            {
                // A short value is left-justified, and the rest of the field stays zero from the
                // fresh allocation.
                entry.NewValueFileOrder!.CopyTo(valueField);
            }
        }

        var nextField = block.AsSpan(countSize + entries.Count * tiff.EntrySize, tiff.OffsetSize);
        OffsetBytes(tiff, (ulong)nextOffset).CopyTo(nextField);

        pending.Add((directoryOffset, block));
        cursor += block.Length;
        return directoryOffset;
    }

    private static TiffTagWrite PointerWrite(ushort tag, TiffDataType type, long offset)
    {
        // Pointer values are built little-endian like any other plan write, since ComposeEntries
        // converts them to file order.
        if (type is TiffDataType.Long8 or TiffDataType.Ifd8)
        {
            var qword = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(qword, (ulong)offset);
            return new TiffTagWrite(tag, type, 1, qword);
        }

        var dword = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(dword, (uint)offset);
        // Any 4-byte pointer type other than Ifd is written as Long.
        return new TiffTagWrite(tag, type == TiffDataType.Ifd ? TiffDataType.Ifd : TiffDataType.Long, 1, dword);
    }

    private static byte[] OffsetBytes(TiffStructure tiff, ulong offset)
    {
        var bytes = new byte[tiff.OffsetSize];
        if (tiff.IsBigTiff)
        {
            WriteUInt64(bytes, offset, tiff.ByteOrder);
        }
        else
        {
            if (offset > uint.MaxValue)
            {
                throw new InvalidDataException("The file has grown past what a classic TIFF's 32-bit offsets can address.");
            }

            WriteUInt32(bytes, checked((uint)offset), tiff.ByteOrder);
        }

        return bytes;
    }

    private static long Align(TiffStructure tiff, long value)
    {
        var boundary = tiff.IsBigTiff ? 8L : 2L;
        // Rounds up to the next multiple; 1001 becomes 1002 in classic TIFF and 1008 in BigTIFF.
        return (value + boundary - 1) / boundary * boundary;
    }

    /// <summary>
    /// The byte order comes from the file's header, so every written field matches the rest of the
    /// file.
    /// </summary>
    private static void WriteUInt16(Span<byte> span, ushort value, TiffByteOrder order)
    {
        if (order == TiffByteOrder.LittleEndian) BinaryPrimitives.WriteUInt16LittleEndian(span, value);
        else BinaryPrimitives.WriteUInt16BigEndian(span, value);
    }

    private static void WriteUInt32(Span<byte> span, uint value, TiffByteOrder order)
    {
        if (order == TiffByteOrder.LittleEndian) BinaryPrimitives.WriteUInt32LittleEndian(span, value);
        else BinaryPrimitives.WriteUInt32BigEndian(span, value);
    }

    private static void WriteUInt64(Span<byte> span, ulong value, TiffByteOrder order)
    {
        if (order == TiffByteOrder.LittleEndian) BinaryPrimitives.WriteUInt64LittleEndian(span, value);
        else BinaryPrimitives.WriteUInt64BigEndian(span, value);
    }

    /// <summary>
    /// Forces a file's contents to stable storage.
    /// </summary>
    private static void FlushDurably(Stream stream)
    {
        if (stream is FileStream fileStream)
        {
            // Asks the OS to push its buffers to the device, not just the stream's own buffer.
            fileStream.Flush(flushToDisk: true);
            return;
        }

        // Other streams get only an ordinary flush.
        stream.Flush();
    }

    /// <summary>
    /// The collections are mutable so the pointer loop can add removes and replace sets for IFD0.
    /// </summary>
    private sealed record DirectoryPlan(
        List<TiffTagWrite> Sets,
        HashSet<ushort> Removes);

    /// <summary>
    /// ComposeEntries fills exactly one of the two value fields: the old raw field for kept
    /// entries, or the encoded bytes for new writes.
    /// </summary>
    private sealed record ComposedEntry(
        ushort Tag,
        TiffDataType Type,
        ulong Count,
        byte[]? ExistingValueField,
        byte[]? NewValueFileOrder);
}

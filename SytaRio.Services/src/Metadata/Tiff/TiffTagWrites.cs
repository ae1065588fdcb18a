using System.Buffers.Binary;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>One tag's new value: its type, its count, and that many items in
/// <paramref name="ValueLittleEndian"/> — the encoding an IFD entry uses in a little-endian
/// block.
/// </summary>
public sealed record TiffTagWrite(
    ushort Tag,
    TiffDataType Type,
    uint Count,
    byte[] ValueLittleEndian);

/// <summary>
/// Comparing an old and a new EXIF block and turning the differences in edited tags into
/// the sets and removals of a <see cref="TiffPatchPlan"/>.
/// </summary>
public static class TiffExifBlockDiff
{
    /// <summary>
    /// The IFD0 tags a diff may touch; IFD0's other tags stay as the old block has them.
    /// </summary>
    public static readonly IReadOnlySet<ushort> DescriptiveIfd0Tags = new HashSet<ushort>
    {
        0x010E, 0x010F, 0x0110, 0x0131, 0x0132, 0x013B,
        0x8298, // Copyright
        0x9C9B, 0x9C9C, 0x9C9D, 0x9C9E, 0x9C9F, // Windows XP*
    };

    /// <summary>
    /// Appends to <paramref name="plan"/> the TIFF writes that make <paramref name="oldBlock"/>
    /// say what <paramref name="newBlock"/> says, for each tag in <paramref name="editedTags"/>.
    ///
    /// <para>Only the edited set is consulted, never tags that merely exist in the new block:
    /// a tag that was not edited is not rewritten.</para>
    /// </summary>
    public static void AddTo(
        TiffPatchPlan plan, byte[] oldBlock, byte[] newBlock, IReadOnlySet<ushort> editedTags)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(editedTags);
        // An empty edited set needs no parsing at all, so neither block is read.
        if (editedTags.Count == 0)
        {
            return;
        }

        // A null or empty block reads as three empty directories. Against it every managed tag is
        // then a set, or a removal if the empty one is the new block.
        var (oldIfd0, oldExif, oldGps) = Read(oldBlock);
        var (newIfd0, newExif, newGps) = Read(newBlock);

        // IFD0 only takes part for its descriptive tags.
        Diff(plan, TiffIfdWriter.Ifd0, oldIfd0, newIfd0,
            tag => editedTags.Contains(tag) && DescriptiveIfd0Tags.Contains(tag));
        // In the Exif directory every edited tag takes part but the Interoperability pointer.
        Diff(plan, TiffIfdWriter.ExifIfd, oldExif, newExif,
            tag => editedTags.Contains(tag) && tag != 0xA005);
        // Every edited GPS tag takes part.
        Diff(plan, TiffIfdWriter.GpsIfd, oldGps, newGps, tag => editedTags.Contains(tag));
    }

    /// <summary>
    /// Managed tags that are new or changed become sets, and managed tags present only in the old
    /// block become removals. Tags outside the filter are never touched.
    /// </summary>
    private static void Diff(
        TiffPatchPlan plan,
        string directory,
        Dictionary<ushort, Value> old,
        Dictionary<ushort, Value> @new,
        Func<ushort, bool> managed)
    {
        foreach (var (tag, value) in @new)
        {
            // Both sides were converted to little-endian on reading, so a block's source byte
            // order alone never registers as a change.
            if (managed(tag) &&
                (!old.TryGetValue(tag, out var before) ||
                 before.Type != value.Type ||
                 before.Count != value.Count ||
                 !before.LittleEndian.AsSpan().SequenceEqual(value.LittleEndian)))
            {
                // A count above uint.MaxValue throws an OverflowException instead of wrapping.
                plan.Set(directory, new TiffTagWrite(tag, value.Type, checked((uint)value.Count), value.LittleEndian));
            }
        }

        // A managed tag the edit removed must leave the file too.
        foreach (var tag in old.Keys)
        {
            if (managed(tag) && !@new.ContainsKey(tag))
            {
                plan.Remove(directory, tag);
            }
        }
    }

    /// <summary>
    /// Count is kept as read, while LittleEndian holds the value bytes already converted to
    /// little-endian.
    /// </summary>
    private sealed record Value(TiffDataType Type, ulong Count, byte[] LittleEndian);

    /// <summary>Reads IFD0 plus the Exif and GPS directories a block points at. Entries whose
    /// type the model does not know are skipped — there is nothing sound to carry of them.</summary>
    private static (Dictionary<ushort, Value> Ifd0, Dictionary<ushort, Value> Exif, Dictionary<ushort, Value> Gps) Read(byte[]? block)
    {
        var ifd0 = new Dictionary<ushort, Value>();
        var exif = new Dictionary<ushort, Value>();
        var gps = new Dictionary<ushort, Value>();
        if (block is not { Length: > 0 })
        {
            return (ifd0, exif, gps);
        }

        using var stream = new MemoryStream(block, writable: false);
        var tiff = TiffStructure.Read(stream);
        Collect(tiff, tiff.Ifd0, ifd0);
        var exifPointer = tiff.Ifd0.Find(0x8769); // Exif IFD pointer
        if (exifPointer != null)
        {
            // The pointer's first value is the sub-directory's offset. The checked conversion
            // throws rather than wrap if it exceeds long.
            Collect(tiff, tiff.ReadDirectory(checked((long)tiff.ReadUnsigned(exifPointer)[0])), exif);
        }
        var gpsPointer = tiff.Ifd0.Find(0x8825); // GPS IFD pointer
        if (gpsPointer != null)
        {
            Collect(tiff, tiff.ReadDirectory(checked((long)tiff.ReadUnsigned(gpsPointer)[0])), gps);
        }
        return (ifd0, exif, gps);
    }

    private static void Collect(TiffStructure tiff, TiffDirectory directory, Dictionary<ushort, Value> into)
    {
        foreach (var entry in directory.Entries)
        {
            // Exif, GPS and Interoperability pointers.
            if (entry.Tag is 0x8769 or 0x8825 or 0xA005)
            {
                // Pointer values are offsets that differ from block to block and are rewritten at
                // layout, so they are never compared or carried.
                continue;
            }
            if (!TiffStructure.IsKnownType(entry.Type))
            {
                continue;
            }
            // 1 << 22 is 4,194,304 bytes, the size limit handed to the value read. A repeated tag
            // leaves the later entry's value in the dictionary.
            byte[] raw = tiff.ReadValueBytes(entry, 1 << 22);
            into[entry.Tag] = new Value(entry.Type, entry.Count,
                TiffValueConverter.ConvertTagAware(entry.Tag, entry.Type, raw, tiff.ByteOrder, TiffByteOrder.LittleEndian));
        }
    }
}

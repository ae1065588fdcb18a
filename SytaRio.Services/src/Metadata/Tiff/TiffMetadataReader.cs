using System.Collections.Generic;
using System.IO;
using System.Linq;
using SytaRio.Services.Metadata.Photoshop;
using SytaRio.Services.Metadata.Xmp;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>
/// Gets XMP, IPTC-NAA and the Photoshop resource block out of a TIFF file and keeps them
/// exactly as the file stores them (only the XMP packet is handed on normalized, as the other
/// containers' readers do), so JPEG's metadata code — the reader and the writer
/// alike — works on blocks of the same kind, whatever the source. Nothing here parses a
/// block's content: what can be understood is understood there, and every byte that can
/// not is kept.
///
/// The EXIF block is the exception: it is not the tag 34665 points at but a TIFF file of
/// its own, rebuilt from the IFD0 → Exif → GPS chain without the container's offsets, so
/// the blocks the capture path writes and the rotation path parses are the same file
/// with a different container. Tags the payload writer cannot keep are dropped from that
/// block rather than written wrong.
///
/// The metadata is searched in IFD0 only, the one place JPEG's transfers carry it from:
/// a directory with those tags in another place is the container's oddity, not the image's.
/// </summary>
public static class TiffMetadataReader
{
    /// <summary>The largest block read as one piece — XMP, IPTC-NAA and the Photoshop resource block alike.</summary>
    public const int MaxBlockBytes = 32 * 1024 * 1024;

    /// <summary>The largest EXIF entry copied by value; the block as a whole has its own, higher bound.</summary>
    public const int MaxExifValueBytes = 4 * 1024 * 1024;
    /// <summary>
    /// The sum of every kept EXIF value across IFD0, Exif and GPS, charged through one Budget.
    /// Going past it throws instead of omitting entries.
    /// </summary>
    public const int MaxExifBlockBytes = 8 * 1024 * 1024;

    /// <summary>Reads the metadata IFD0 names; the structure is left out and holds no decoded pixels.</summary>
    public static TiffEmbeddedMetadata Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        return Read(stream);
    }

    public static TiffEmbeddedMetadata Read(Stream stream) => Read(stream, out _);

    /// <summary>
    /// The metadata the structure holds, together with the structure itself, parsed once.
    /// A caller that decides to decode from the same stream hands the structure on, so a
    /// picture that has to be decoded and repaired is not walked twice.
    /// </summary>
    public static TiffEmbeddedMetadata Read(Stream stream, out TiffStructure structure)
    {
        var tiff = TiffStructure.Read(stream);
        tiff.ValidateGraph();
        structure = tiff;
        var ifd0 = tiff.Ifd0;

        var xmpEntry = ifd0.Find(TiffTag.Xmp);
        var iptcEntry = ifd0.Find(TiffTag.Iptc);
        var photoshopEntry = ifd0.Find(TiffTag.Photoshop);

        var xmp = ReadBlock(tiff, xmpEntry);
        var iptcTag = ReadBlock(tiff, iptcEntry);
        var photoshop = ReadBlock(tiff, photoshopEntry);
        var omitted = new HashSet<ushort>();
        var exif = BuildExifBlock(tiff, ifd0, omitted);

        // Taken before the 8BIM fallback below can fill iptcTag, so IptcInTag and IptcType
        // describe the tag alone; a record taken from resource 1028 has no TIFF type of its own.
        bool iptcInTag = iptcTag is not null;
        bool photoshopComplete = true;
        if (photoshop is not null)
        {
            // The Photoshop bytes are kept as read even when parsing stops early; the flag only
            // records whether it did.
            var resources = PhotoshopResourceBlock.Parse(photoshop, out photoshopComplete);
            // The record in 8BIM resource 1028 stands in only when the tag is missing;
            // when both exist, the tag wins.
            iptcTag ??= resources.FirstOrDefault(r => r.Id == 1028)?.Data;
        }

        // The XMP packet is handed on in its normalized form.
        if (xmp is not null) xmp = XmpPacketNormalizer.Normalize(xmp);

        var metadata = new TiffEmbeddedMetadata(tiff.ByteOrder, tiff.IsBigTiff, exif, iptcTag, xmp, photoshop)
        {
            XmpType = xmp is null ? null : xmpEntry.Type,
            IptcType = iptcInTag ? iptcEntry.Type : null,
            IptcInTag = iptcInTag,
            PhotoshopType = photoshop is null ? null : photoshopEntry.Type,
            PhotoshopIrbComplete = photoshopComplete,
            OmittedTags = omitted,
            StoresBeyondIfd0 = tiff.ReachedDirectories.Where(directory => directory.Offset != ifd0.Offset)
                .Any(directory => directory.Entries.Any(entry => entry.Tag is TiffTag.Xmp
                    or TiffTag.Iptc or TiffTag.Photoshop))
        };

        return metadata;
    }

    /// <summary>
    /// A zero-count entry is treated as absent, not as an empty block.
    /// </summary>
    private static byte[]? ReadBlock(TiffStructure tiff, TiffEntry? entry) =>
        entry is null || entry.Count == 0 ? null : tiff.ReadValueBytes(entry, MaxBlockBytes);

    /// <summary>
    /// IFD0's entries that stay out of the EXIF block: the layout of the pixel data, the
    /// directory pointers and the blocks that are carried on their own.
    /// </summary>
    private static readonly HashSet<ushort> StructuralIfd0Tags =
    [
        TiffTag.StripOffsets, TiffTag.StripByteCounts,
        288, 289, // FreeOffsets, FreeByteCounts
        324, 325, // TileOffsets, TileByteCounts
        TiffTag.SubIfds,
        347, // JPEGTables
        TiffTag.Xmp, TiffTag.Iptc, TiffTag.Photoshop, TiffTag.IccProfile,
        TiffTag.ExifIfd, TiffTag.GpsIfd, TiffTag.InteropIfd
    ];

    private sealed class Budget
    {
        private long _remaining;

        public Budget(long limit) => _remaining = limit;

        public void Take(ulong bytes)
        {
            // _remaining never goes below zero, so the cast is exact. For example, two 4 MiB
            // values use up the whole 8 MiB, and any further non-empty entry throws.
            if (bytes > (ulong)_remaining)
                throw new InvalidDataException("TIFF: the EXIF directories hold more data than any metadata does; the structure is not believed.");
            _remaining -= (long)bytes;
        }
    }

    /// <summary>
    /// The EXIF block, rebuilt: IFD0's metadata entries plus the Exif IFD and the GPS IFD as
    /// two directories of a file of their own. Null when the file offers nothing usable.
    /// </summary>
    private static byte[]? BuildExifBlock(TiffStructure tiff, TiffDirectory ifd0, HashSet<ushort> omitted)
    {
        var budget = new Budget(MaxExifBlockBytes);
        var ifd0Entries = ConvertEntries(tiff, WithoutDirectoryPointers(
            ifd0.Entries.Where(e => !StructuralIfd0Tags.Contains(e.Tag)), omitted), budget, omitted);

        var directories = new List<TiffIfdWriter.Directory>();
        var linkAliases = new Dictionary<ushort, string>();

        // Each directory may be holding a single visit: one graph may not lead into an
        // already-read directory from anywhere else, a sub-IFD included.
        var seen = new HashSet<long>(tiff.Directories.Select(d => d.Offset));

        var exif = ReadSubDirectory(tiff, ifd0.Find(TiffTag.ExifIfd), seen);
        if (exif is not null)
        {
            var entries = ConvertEntries(tiff, WithoutDirectoryPointers(exif.Entries, omitted), budget, omitted);
            // When every entry of a sub-directory was omitted, neither the directory nor its
            // pointer is written, so the block never holds an empty directory.
            if (entries.Count > 0)
            {
                directories.Add(new TiffIfdWriter.Directory("ExifIFD", entries, null));
                linkAliases[TiffTag.ExifIfd] = "ExifIFD";
                // The pointer carries no offset; the alias recorded for this tag names the
                // directory it stands for.
                ifd0Entries.Add(TiffIfdWriter.Pointer(TiffTag.ExifIfd));
            }
        }
        var gps = ReadSubDirectory(tiff, ifd0.Find(TiffTag.GpsIfd), seen);
        if (gps is not null)
        {
            var entries = ConvertEntries(tiff, WithoutDirectoryPointers(gps.Entries, omitted), budget, omitted);
            if (entries.Count > 0)
            {
                directories.Add(new TiffIfdWriter.Directory("GPSIFD", entries, null));
                linkAliases[TiffTag.GpsIfd] = "GPSIFD";
                ifd0Entries.Add(TiffIfdWriter.Pointer(TiffTag.GpsIfd));
            }
        }

        // Empty IFD0, no sub-directories: there is nothing in EXIF for this file, and a
        // block saying so would be believed the way JPEG believes one.
        if (ifd0Entries.Count == 0) return null;

        // IFD0 comes first in the block, followed by the Exif and GPS directories in the order
        // they were added.
        directories.Insert(0, new TiffIfdWriter.Directory("IFD0", ifd0Entries, linkAliases));
        return TiffIfdWriter.BuildBlock(directories);
    }

    /// <summary>
    /// Entries that point at a directory rather than holding a value: baking the offset
    /// into the block would keep a number that points into the COPY, into nothing. When a
    /// pointer of this kind is not one of the known sub-IFD tags, the tag is noted
    /// ALONGSIDE the payload's own failures, not silently lost with the structure.
    /// </summary>
    private static bool IsDirectoryPointer(TiffEntry entry) =>
        entry.Tag is TiffTag.SubIfds or TiffTag.ExifIfd or TiffTag.GpsIfd or TiffTag.InteropIfd
            || entry.Type is TiffDataType.Ifd or TiffDataType.Ifd8;

    private static IEnumerable<TiffEntry> WithoutDirectoryPointers(
        IEnumerable<TiffEntry> entries, HashSet<ushort> omitted)
    {
        foreach (var entry in entries)
        {
            // Lazy: the omitted set is filled only while ConvertEntries enumerates the result. The
            // four known pointer tags are dropped without being named; any other Ifd or Ifd8 entry
            // is named.
            if (!IsDirectoryPointer(entry)) { yield return entry; continue; }
            if (entry.Tag is TiffTag.SubIfds or TiffTag.ExifIfd or TiffTag.GpsIfd
                or TiffTag.InteropIfd) continue;
            omitted.Add(entry.Tag);
        }
    }

    /// <summary>
    /// The directory a sub-IFD pointer names, read once: a directory the graph already holds
    /// is not visited again, whatever points at it.
    /// </summary>
    private static TiffDirectory? ReadSubDirectory(TiffStructure tiff, TiffEntry? pointer, HashSet<long> seen)
    {
        if (pointer is null || pointer.Count == 0) return null;
        if (pointer.Type is not (TiffDataType.Short or TiffDataType.Long or TiffDataType.Ifd
            or TiffDataType.Long8 or TiffDataType.Ifd8))
            throw new InvalidDataException($"TIFF: the sub-IFD pointer in tag {pointer.Tag} has type {pointer.Type}.");
        if (pointer.Count != 1)
            throw new InvalidDataException($"TIFF: the sub-IFD pointer in tag {pointer.Tag} holds {pointer.Count} offsets where the format has one.");
        // The checked cast throws on an offset above long.MaxValue instead of wrapping it to a
        // negative value.
        var offset = checked((long)tiff.ReadUnsigned(pointer)[0]);
        // Offset 0 means the sub-IFD is absent rather than broken.
        if (offset == 0) return null;
        // The set starts with every directory in the main structure, so a pointer back into that
        // structure throws, and so does an Exif and GPS pair that share one offset.
        if (!seen.Add(offset))
            throw new InvalidDataException($"TIFF: the sub-IFD pointer in tag {pointer.Tag} leads to a directory already read, a cycle or an alias.");
        return tiff.ReadDirectory(offset);
    }

    /// <summary>
    /// Converts a directory's entries for the block, keeping every value it can keep
    /// identical: values are copied out with their byte order turned. An entry is
    /// omitted — and named — when its value refuses to convert or does not fit a careful
    /// EXIF block.
    /// </summary>
    private static List<TiffWriteEntry> ConvertEntries(
        TiffStructure tiff, IEnumerable<TiffEntry> entries, Budget budget, HashSet<ushort> omitted)
    {
        var result = new List<TiffWriteEntry>();
        foreach (var entry in entries)
        {
            // A type this TIFF engine has never heard of is kept out: carrying its
            // width across the byte order would be guessing bytes nobody defined.
            if (!TiffStructure.IsKnownType(entry.Type) || entry.Count == 0
                || entry.Count > uint.MaxValue || entry.ByteLength > MaxExifValueBytes)
            {
                omitted.Add(entry.Tag);
                continue;
            }
            // The budget is charged before the read and before conversion, so an entry that then
            // fails to convert still uses up its share.
            budget.Take(entry.ByteLength);
            byte[] raw = tiff.ReadValueBytes(entry, MaxExifValueBytes);
            byte[]? converted = ConvertValue(entry.Tag, entry.Type, raw, tiff.ByteOrder, out var writeType);
            if (converted is null)
            {
                omitted.Add(entry.Tag);
                continue;
            }
            result.Add(new TiffWriteEntry(entry.Tag, writeType, (uint)entry.Count, converted));
        }
        return result;
    }

    private static byte[]? ConvertValue(ushort tag, TiffDataType type, byte[] raw, TiffByteOrder order,
        out TiffDataType targetType)
    {
        // Keeps the source type unless narrowing replaces it.
        targetType = type;

        if (TiffValueConverter.IsTagAware(tag))
            return TiffValueConverter.ConvertTagAware(tag, type, raw, order, TiffByteOrder.LittleEndian);

        // 64-bit integers are part of the same family as 32-bit unit integers. They must
        // be converted and then narrowed against the block's own 32-bit layout.
        if ((ushort)type is >= 16 and <= 18)
            return TiffValueConverter.NarrowToClassic(
                type, TiffValueConverter.Convert(type, raw, order, TiffByteOrder.LittleEndian),
                TiffByteOrder.LittleEndian, out targetType);

        // Every value is written little-endian, whatever the byte order of the source file.
        return TiffValueConverter.Convert(type, raw, order, TiffByteOrder.LittleEndian);
    }
}

using System.Buffers.Binary;
using System.IO;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>A tag a new directory holds. <c>Value</c> is the value's bytes, already in the
/// little-endian encoding the written block's IFD entries use.</summary>
public sealed record TiffWriteEntry(ushort Tag, TiffDataType Type, uint Count, byte[] Value);

/// <summary>
/// Writing an EXIF block's directories back out as a little-endian classic TIFF block.
///
/// Built for editing <em>existing</em> EXIF — IFD0, its Exif and GPS sub-directories — not for
/// adding a whole block to an image that has none. It writes a new block rather than patching
/// the original bytes, so directories missing from the input simply do not exist in the
/// output: any sub-directory the caller does not supply is dropped.
///
/// <para>Output is deterministic and contiguous: the 8-byte TIFF
/// header, then each directory's count, entries and terminating next-IFD pointer, then the tag
/// values placed after all directories, each on an even offset.</para>
/// </summary>
public static class TiffIfdWriter
{
    /// <summary>Conventional directory names, used by callers building an EXIF block.</summary>
    public const string Ifd0 = "IFD0";
    /// <summary>The Exif sub-directory name.</summary>
    public const string ExifIfd = "ExifIFD";
    /// <summary>The GPS sub-directory name.</summary>
    public const string GpsIfd = "GPSIFD";

    /// <summary>
    /// The TIFF header is the byte-order mark, the magic number and IFD0's offset. An entry is a
    /// tag, a type and a count, plus 4 bytes that hold either the value or an offset to it.
    /// </summary>
    private const int HeaderLength = 8;
    private const int EntryLength = 12;

    /// <summary>
    /// Builds a little-endian classic TIFF block from directories, IFD0 first.
    ///
    /// Pointer tags take the place of their value: <see cref="TiffWriteEntry.Pointer"/> lines
    /// those up without the caller working out the layout ahead of itself. A pointer whose
    /// target directory is not in the block throws, since a dangling pointer is corruption.
    /// </summary>
    public static byte[] BuildBlock(IReadOnlyList<Directory> directories)
    {
        ArgumentNullException.ThrowIfNull(directories);
        if (directories.Count == 0)
        {
            throw new ArgumentException("At least IFD0 is needed.", nameof(directories));
        }

        // Lay the directories and their out-of-line values out once, right after the header...
        var layout = Layout(directories, baseOffset: HeaderLength);

        // ...then put the header in front of it: "II", magic 42, and IFD0 straight after.
        var block = new byte[HeaderLength + layout.Length];
        // "II" marks the block as little-endian, matching every write below and the encoding
        // callers give entry values in.
        block[0] = (byte)'I';
        block[1] = (byte)'I';
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(2, 2), TiffStructure.ClassicVersion);
        // IFD0 goes at offset 8, directly after the header, because the layout begins there.
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(4, 4), HeaderLength);
        layout.CopyTo(block.AsSpan(HeaderLength));
        return block;
    }

    /// <summary>
    /// Lays <paramref name="directories"/> out at <paramref name="baseOffset"/> and returns the
    /// bytes — directories, their entries, next-IFD pointers, and the values too long to live
    /// in an entry — with every offset pointing at the right place in the finished block.
    /// </summary>
    /// <remarks>
    /// Offsets written into the bytes already include <paramref name="baseOffset"/>. The first
    /// directory's next-IFD pointer is <paramref name="nextIfdOffset"/>; every other directory's
    /// is 0.
    /// </remarks>
    public static byte[] Layout(IReadOnlyList<Directory> directories, long baseOffset, long nextIfdOffset = 0)
    {
        // A full block fits a classic TIFF's 32-bit offsets; one landing past that cannot.
        if (baseOffset is < 0 or > uint.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(baseOffset), "Classic TIFF offsets are 32-bit.");
        }
        if (nextIfdOffset is < 0 or > uint.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(nextIfdOffset), "Classic TIFF offsets are 32-bit.");
        }

        // Counts are checked before any layout, so the (ushort) cast of the entry count further
        // down cannot truncate.
        foreach (var directory in directories)
        {
            // The entry count is a ushort on the wire.
            if (directory.Entries.Count > ushort.MaxValue)
            {
                throw new ArgumentException(
                    $"Directory '{directory.Name}' has {directory.Entries.Count} entries; a TIFF directory holds at most 65535.",
                    nameof(directories));
            }
        }

        // First pass: where everything lands. Directories are laid down end to end, followed
        // by the values their entries spill to; a value starts on an even offset, the
        // alignment the format wants.
        var ifdOffsets = new Dictionary<string, long>(StringComparer.Ordinal);
        long offset = baseOffset;
        foreach (var directory in directories)
        {
            // A repeated name would leave pointer targets ambiguous.
            if (!ifdOffsets.TryAdd(directory.Name, offset))
            {
                throw new ArgumentException($"Directory '{directory.Name}' is given twice.", nameof(directories));
            }
            // A directory's size is its 2-byte count, 12 bytes per entry and a 4-byte next-IFD
            // pointer. For example, 3 entries take 2 + 36 + 4 = 42 bytes.
            offset += 2 + (long)directory.Entries.Count * EntryLength + 4;
        }

        var valueOffsets = new Dictionary<(string Directory, int Index), long>();
        foreach (var directory in directories)
        {
            for (int i = 0; i < directory.Entries.Count; i++)
            {
                var entry = directory.Entries[i];
                // Entries are validated here, before any bytes are written, so a bad entry throws
                // with no partial output.
                ValidateEntry(entry);
                // Values of 4 bytes or fewer live in the entry itself and take no space after the
                // directories. Pointer entries fall here too, since they carry a 4-byte
                // placeholder.
                if (entry.Value.Length <= 4)
                {
                    continue;
                }
                // Odd offsets are bumped to the next even one, so a value that would start at 51
                // starts at 52. The skipped byte stays zero.
                if ((offset & 1) == 1)
                {
                    offset++;
                }
                valueOffsets[(directory.Name, i)] = offset;
                offset += entry.Value.Length;
            }
        }

        // Classic TIFF offsets are 32-bit; a block that ends past that cannot be written.
        if (offset > uint.MaxValue)
        {
            throw new InvalidDataException("The block does not fit a classic TIFF's 32-bit offsets.");
        }

        // Second pass: write it.
        var bytes = new byte[offset - baseOffset];
        foreach (var directory in directories)
        {
            int at = (int)(ifdOffsets[directory.Name] - baseOffset);
            // Entries are written in ascending tag order, which TIFF directories require. The
            // original index is kept because value offsets were recorded under it. OrderBy is
            // stable, so equal tags keep their input order.
            var sorted = directory.Entries
                .Select((entry, index) => (entry, index))
                .OrderBy(pair => pair.entry.Tag)
                .ToList();

            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(at, 2), (ushort)sorted.Count);
            at += 2;

            foreach (var (entry, index) in sorted)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(at, 2), entry.Tag);
                BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(at + 2, 2), (ushort)entry.Type);
                BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at + 4, 4), entry.Count);

                var slot = bytes.AsSpan(at + 8, 4);
                // A pointer mapping wins over the entry's own bytes. The slot gets the target
                // directory's offset.
                if (directory.Pointers != null && directory.Pointers.TryGetValue(entry.Tag, out var target))
                {
                    if (!ifdOffsets.TryGetValue(target, out var pointed))
                    {
                        throw new ArgumentException(
                            $"Directory '{directory.Name}' points at '{target}', which is not being written.",
                            nameof(directories));
                    }
                    BinaryPrimitives.WriteUInt32LittleEndian(slot, (uint)pointed);
                }
                else if (entry.Value.Length <= 4)
                {
                    // A short value is left-justified in the slot. The unused bytes are already
                    // zero from the array allocation.
                    entry.Value.CopyTo(slot);
                }
                else
                {
                    uint valueOffset = (uint)valueOffsets[(directory.Name, index)];
                    BinaryPrimitives.WriteUInt32LittleEndian(slot, valueOffset);
                    // The value's bytes go where the first pass reserved room, translated from
                    // block offset to array index.
                    entry.Value.CopyTo(bytes.AsSpan((int)(valueOffset - baseOffset), entry.Value.Length));
                }
                at += EntryLength;
            }

            // This is reference equality rather than record value equality. Duplicate names are
            // rejected above, so only the first directory gets nextIfdOffset.
            long next = ReferenceEquals(directory, directories[0]) ? nextIfdOffset : 0;
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at, 4), (uint)next);
        }

        return bytes;
    }

    /// <summary>
    /// A pointer entry for <paramref name="tag"/>: a single LONG whose value — the target
    /// directory's offset within the block — <see cref="Layout"/> fills in wherever it puts it.
    /// </summary>
    public static TiffWriteEntry Pointer(ushort tag) =>
        new(tag, TiffDataType.Long, 1, new byte[4]);

    private static void ValidateEntry(TiffWriteEntry entry)
    {
        // A size of 0 stands for a type TiffStructure has no size for.
        int itemSize = TiffStructure.TypeSize(entry.Type);
        if (itemSize == 0)
        {
            throw new ArgumentException($"Tag {entry.Tag} has an unknown type {entry.Type}.");
        }

        // BigTIFF types have no place in a classic block.
        if (entry.Type is TiffDataType.Long8 or TiffDataType.SLong8 or TiffDataType.Ifd8)
        {
            throw new ArgumentException($"Tag {entry.Tag} uses a BigTIFF type, which a classic block cannot hold.");
        }
        // The product is computed in long, so a large count cannot overflow before the comparison.
        // For example, 3 SHORTs must come with exactly 6 bytes.
        if ((long)entry.Count * itemSize != entry.Value.Length)
        {
            throw new ArgumentException(
                $"Tag {entry.Tag}: {entry.Count} values of {itemSize} bytes do not match {entry.Value.Length} value bytes.");
        }
    }

    /// <summary>
    /// A directory to write: a <paramref name="Name"/> (<see cref="Ifd0"/>, <see cref="ExifIfd"/>,
    /// <see cref="GpsIfd"/>) and its <paramref name="Entries"/>.
    ///
    /// <paramref name="Pointers"/> names, per tag, the directory its entry should point at
    /// instead of holding a value — the Exif pointer inside IFD0, the GPS one. The entry still
    /// goes through layout validation; what gets written is the pointed directory's offset.
    /// </summary>
    public sealed record Directory(
        string Name,
        IReadOnlyList<TiffWriteEntry> Entries,
        IReadOnlyDictionary<ushort, string>? Pointers = null);
}

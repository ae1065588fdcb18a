/*
 * Reads a TIFF's embedded EXIF, IPTC-IIM, XMP and Photoshop resource metadata into profiles, and
 * turns edited profiles back into a patch plan of IFD0 tag writes and removals. Reading goes
 * through TiffMetadataReader; strict mode then requires a complete Photoshop block and readable
 * IPTC records, folds EXIF tags the profile cannot carry into OmittedTags, and joins caveat notes
 * about disagreeing IPTC copies and unread editable fields. Writing compares each serialized block
 * byte for byte with the embedded one, so an unchanged block adds nothing to the plan. Lenient
 * readers catch structural errors, log a warning and return three nulls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Metadata.Iptc;
using SytaRio.Services.Metadata.Photoshop;
using SytaRio.Services.Metadata.Tiff;
using Serilog;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// The tag changes that bring a TIFF's embedded EXIF, XMP, IPTC and Photoshop resources to the
    /// edited profiles. Each block is only touched when its bytes actually change.
    /// </summary>
    private static TiffPatchPlan BuildTiffPatchPlan(TiffEmbeddedMetadata embedded, IReadOnlyList<FileMetadataFieldUpdate> updates,
        ExifProfile exif, IptcProfile iptc, XmpProfile xmp)
    {
        // The EXIF diff gets the embedded block, the re-serialized profile (null when there is no
        // profile) and the ids of the edited tags.
        TiffPatchPlan plan = new();
        TiffExifBlockDiff.AddTo(plan, embedded.ExifBlock, exif?.ToByteArray(), EditedExifTagIds(updates));

        // XMP (tag 700)
        byte[] xmpPacket = xmp == null ? null : SerializeXmpApp1Packet(xmp);
        // A missing or empty packet removes an existing tag 700; it never writes an empty one.
        if (xmpPacket != null && xmpPacket.Length > 0)
        {
            if (embedded.Xmp == null || !embedded.Xmp.AsSpan().SequenceEqual(xmpPacket))
            {
                // Keeps the tag's existing TIFF type, or Byte when the file had no XMP. The count
                // is the packet's byte length.
                plan.Set("IFD0", new TiffTagWrite(700, embedded.XmpType ?? TiffDataType.Byte, (uint)xmpPacket.Length, xmpPacket));
            }
        }
        else if (embedded.Xmp != null)
        {
            plan.Remove("IFD0", 700);
        }

        // IPTC-IIM (tag 33723)
        HashSet<byte> editedDatasets = EditedIimDatasets(updates);
        // The existing tag record and the edited dataset numbers are both passed, so serialization
        // works from what the file already holds.
        byte[] iim = SerializeIptcKeeping(iptc, embedded.IptcIim, editedDatasets, "TIFF");
        if (iim != null && iim.Length > 0)
        {
            if (embedded.IptcIim == null || !embedded.IptcIim.AsSpan().SequenceEqual(iim))
            {
                if (embedded.IptcIim != null)
                {
                    // Only checked when a record already exists; a record written for the first
                    // time replaces nothing.
                    IimRecord.RequireRewritable(embedded.IptcIim, iim, editedDatasets, "TIFF");
                }

                if (embedded.IptcType == TiffDataType.Long)
                {
                    // Stored as LONGs: padded to whole 32-bit values and laid out in the file's byte order.
                    byte[] padded = new byte[(iim.Length + 3) / 4 * 4];
                    // Pads to whole LONGs with zero bytes: a 13-byte record becomes (13 + 3) / 4 *
                    // 4 = 16 bytes.
                    iim.CopyTo(padded, 0);
                    // Big-endian files take the bytes as they are. Little-endian files get each
                    // 32-bit value swapped, so a reader that decodes LONGs in file order gets back
                    // the original byte sequence.
                    byte[] data = embedded.ByteOrder == TiffByteOrder.BigEndian
                        ? padded
                        : TiffValueConverter.Convert(TiffDataType.Long, padded, TiffByteOrder.BigEndian, TiffByteOrder.LittleEndian);
                    // The count is in LONGs, not bytes: 16 / 4 = 4 for the example above.
                    plan.Set("IFD0", new TiffTagWrite(33723, TiffDataType.Long, (uint)(padded.Length / 4), data));
                }
                else
                {
                    // Any other type keeps the file's type, or Undefined when there was none, and
                    // counts bytes.
                    plan.Set("IFD0", new TiffTagWrite(33723, embedded.IptcType ?? TiffDataType.Undefined, (uint)iim.Length, iim));
                }
            }
        }
        else if (embedded.IptcIim != null && embedded.IptcInTag)
        {
            // The tag is removed only when the IPTC sat in the tag itself. The check runs against
            // an empty record because every dataset disappears.
            IimRecord.RequireRewritable(embedded.IptcIim, ReadOnlySpan<byte>.Empty, editedDatasets, "TIFF");
            plan.Remove("IFD0", 33723);
        }

        // Photoshop resources (tag 34377) holding their own copy of the IPTC
        byte[] irb = embedded.PhotoshopIrb;
        // The Photoshop block is rebuilt only when it holds an IPTC resource; otherwise tag 34377
        // stays untouched.
        if (irb != null && irb.Length > 0 && PhotoshopResourceBlock.Parse(irb).Any(resource => resource.Id == PhotoshopIptcResourceId))
        {
            // A null result means the rebuilt resources would not match the block. Throwing stops
            // the whole edit here, so no stale IPTC copy is left behind.
            List<MetadataBlocks.PhotoshopResourceBlock> resources = ParseIrbForRewrite(embedded.PhotoshopIrb)
                ?? throw new InvalidDataException("TIFF: the Photoshop resource block holds a copy of the IPTC this writer cannot rewrite, so the edit was not made rather than leaving that copy behind.");
            List<byte[]> copies = IrbIptcCopies(embedded).ToList();
            // The first copy in the block is the base for serialization; every copy is then
            // checked against the result.
            byte[] irbIim = SerializeIptcKeeping(iptc, copies.FirstOrDefault(), editedDatasets, "TIFF");
            foreach (byte[] copy in copies)
            {
                // A null serialization is checked as an empty record, meaning all datasets go.
                IimRecord.RequireRewritable(copy, irbIim ?? Array.Empty<byte>(), editedDatasets, "TIFF");
            }

            List<MetadataBlocks.PhotoshopResourceBlock> rewritten = ReplaceIptcPhotoshopResource(resources, irbIim, false);
            using MemoryStream stream = new();
            foreach (MetadataBlocks.PhotoshopResourceBlock resource in rewritten)
            {
                WritePhotoshopResourceBlock(stream, resource);
            }

            byte[] rewrittenIrb = stream.ToArray();
            // Unchanged bytes add no write, which matters when the IPTC edit leaves this copy
            // identical.
            if (!rewrittenIrb.AsSpan().SequenceEqual(embedded.PhotoshopIrb))
            {
                // Keeps the existing type, or Byte when there is none.
                plan.Set("IFD0", new TiffTagWrite(34377, embedded.PhotoshopType ?? TiffDataType.Byte, (uint)rewrittenIrb.Length, rewrittenIrb));
            }
        }

        return plan;
    }

    /// <summary>
    /// The Photoshop resources of <paramref name="irb"/> in the form the writer rebuilds them from, or
    /// <see langword="null"/> when that form does not hold exactly what the block holds.
    /// </summary>
    private static List<MetadataBlocks.PhotoshopResourceBlock> ParseIrbForRewrite(byte[] irb)
    {
        // A truncated block can't be rebuilt faithfully, so it yields null at once.
        IReadOnlyList<PhotoshopResource> parsed = PhotoshopResourceBlock.Parse(irb, out bool complete);
        if (!complete)
        {
            return null;
        }

        // Tried whole, then without a trailing zero byte.
        foreach (int length in new[] { irb.Length, irb.Length - 1 })
        {
            // Skips the second try unless the block ends in a zero byte. It also skips -1 for an
            // empty block. A 101-byte block ending in 0 is tried at 101 bytes, then at 100.
            if (length < 0 || (length < irb.Length && irb[irb.Length - 1] != 0))
            {
                continue;
            }

            // Adds the APP13 header in front so the JPEG segment parser can read the resources.
            byte[] segment = new byte[PhotoshopApp13Header.Length + length];
            PhotoshopApp13Header.CopyTo(segment, 0);
            irb.AsSpan(0, length).CopyTo(segment.AsSpan(PhotoshopApp13Header.Length));
            if (!MetadataBlocks.JpegWrittenSegments.TryParseResources(segment, out List<MetadataBlocks.PhotoshopResourceBlock> blocks))
            {
                continue;
            }

            // Resources are compared pairwise on id and data with the complete parse. The first
            // length that parses decides: a mismatch returns null without trying the shorter
            // length.
            bool same = blocks.Count == parsed.Count
                && blocks.Zip(parsed).All(pair => pair.First.ResourceId == pair.Second.Id
                    && pair.First.DataBytes.AsSpan().SequenceEqual(pair.Second.Data));
            return same ? blocks : null;
        }

        // Reached when neither length parses.
        return null;
    }

    /// <summary>A note when the file keeps its IPTC more than once and the copies disagree, else <see langword="null"/>.</summary>
    private static string DisagreeingIptcCopies(TiffEmbeddedMetadata embedded)
    {
        // Without a Photoshop block there is at most one copy, the tag's, so there is nothing to
        // compare.
        if (embedded.PhotoshopIrb == null)
        {
            return null;
        }

        List<byte[]> copies = IrbIptcCopies(embedded).ToList();
        if (embedded.IptcInTag && embedded.IptcIim != null)
        {
            // Puts the tag copy first so it becomes the base the others are compared to.
            copies.Insert(0, embedded.IptcIim);
        }

        if (copies.Count < 2)
        {
            return null;
        }

        List<IptcProfile> profiles = copies.Select(copy => new IptcProfile(copy)).ToList();
        // Collects each definition where any later copy's value differs ordinally from the first
        // copy's. With three copies, a field differing only in the third copy is still listed.
        List<string> disagreeing = IptcDefinitions
            .Where(definition => profiles.Skip(1).Any(other =>
                !string.Equals(IptcValueOf(definition, profiles[0]), IptcValueOf(definition, other), StringComparison.Ordinal)))
            .Select(definition => definition.Key)
            .ToList();

        if (disagreeing.Count != 0)
        {
            // The count includes the tag copy when there is one.
            return $"its IPTC is kept {copies.Count} times and the copies disagree on {string.Join(", ", disagreeing)}, so another reader may see a different value";
        }

        return null;
    }

    /// <summary>The IPTC records held in the Photoshop resource block.</summary>
    private static IEnumerable<byte[]> IrbIptcCopies(TiffEmbeddedMetadata embedded)
    {
        if (embedded.PhotoshopIrb != null)
        {
            // Returns every IPTC resource in block order, so a block can contribute more than one
            // copy.
            return PhotoshopResourceBlock.Parse(embedded.PhotoshopIrb)
                .Where(resource => resource.Id == PhotoshopIptcResourceId)
                .Select(resource => resource.Data);
        }

        return Array.Empty<byte[]>();
    }

    /// <summary>
    /// Joins two optional notes with "; ": ("a", null) gives "a", ("a", "b") gives "a; b", and two
    /// nulls give null.
    /// </summary>
    private static string JoinNotes(string first, string second)
    {
        if (first == null)
        {
            return second;
        }

        return second != null ? first + "; " + second : first;
    }

    /// <summary>
    /// The parsed EXIF profile of <paramref name="reading"/>, with the tags the block holds but the profile
    /// does not (or holds in two directories) added to the reading's omitted tags.
    /// </summary>
    private static (ExifProfile, TiffEmbeddedMetadata) MaterialisedExif(TiffEmbeddedMetadata reading)
    {
        // With no parsable profile, the reading comes back unchanged.
        ExifProfile profile = ParsedExifProfile(reading.ExifBlock);
        if (profile == null)
        {
            return (null, reading);
        }

        // If the block holds 271, 272 and 306 and the profile holds 271 and 272, then 306 is
        // missing. Tags found in two directories are added too, since a single profile value can't
        // stand for both.
        HashSet<ushort> missing = TagsInBlock(reading.ExifBlock, out HashSet<ushort> inTwoDirectories);
        missing.ExceptWith(profile.Values.Select(value => (ushort)value.Tag));
        missing.UnionWith(inTwoDirectories);
        if (missing.Count == 0)
        {
            return (profile, reading);
        }

        // Copies OmittedTags and uses a with-expression, so the caller's reading is not changed.
        HashSet<ushort> omitted = new(reading.OmittedTags);
        omitted.UnionWith(missing);
        return (profile, reading with { OmittedTags = omitted });
    }

    /// <summary>The tags of the block's IFD0 and its Exif and GPS directories, and those found in more than one.</summary>
    private static HashSet<ushort> TagsInBlock(byte[] block, out HashSet<ushort> inTwoDirectories)
    {
        using MemoryStream stream = new(block, writable: false);
        // The EXIF block is read as a standalone TIFF structure with its own IFD0.
        TiffStructure structure = TiffStructure.Read(stream);
        HashSet<ushort> tags = new();
        HashSet<ushort> repeated = new();
        CollectDirectoryTags(structure.Ifd0, tags, repeated);
        // 34665 and 34853 are the standard Exif and GPS IFD pointer tags.
        foreach (ushort pointerTag in new ushort[] { 34665, 34853 })
        {
            TiffEntry pointer = structure.Ifd0.Find(pointerTag);
            if (pointer is null)
            {
                continue;
            }

            ulong[] offsets = structure.ReadUnsigned(pointer);
            // Only a single non-zero offset is followed; anything else leaves that directory out.
            if (offsets != null && offsets.Length == 1 && offsets[0] != 0)
            {
                // checked throws OverflowException for offsets beyond long range, which the
                // lenient readers catch.
                CollectDirectoryTags(structure.ReadDirectory(checked((long)offsets[0])), tags, repeated);
            }
        }

        inTwoDirectories = repeated;
        return tags;
    }

    /// <summary>A note naming the editable EXIF fields whose value was not read, else <see langword="null"/>.</summary>
    private static string OmittedEditableTags(TiffEmbeddedMetadata embedded)
    {
        // Lists only editable fields whose Tag is an ExifTag and whose id the reading marked as
        // omitted.
        List<string> omitted = ExifDefinitions.Concat(XpStorageDefinitions)
            .Where(definition => EditableExifTags.Contains(definition.Name)
                && definition.Tag is ExifTag tag
                && embedded.OmittedTags.Contains((ushort)tag))
            .Select(definition => definition.Name)
            .ToList();

        if (omitted.Count != 0)
        {
            return "its EXIF " + string.Join(" and ", omitted) + " holds a value this check does not read";
        }

        return null;
    }

    /// <summary>
    /// Drops DateTime from the state's EXIF values only when both dictionaries hold it and the XMP
    /// has no ModifyDate; otherwise the state is returned as is.
    /// </summary>
    private static EmbeddedXmpState PreferEmbeddedModifyDate(EmbeddedXmpState state, XmpProfile xmpProfile,
        IReadOnlyDictionary<string, IExifValue> exifValuesByTag)
    {
        if (!state.ExifValues.ContainsKey("DateTime") || !exifValuesByTag.ContainsKey("DateTime") || XmpDeclaresModifyDate(xmpProfile))
        {
            return state;
        }

        // A new ordinal dictionary, so the original state's values stay intact.
        Dictionary<string, string> exifValues = new(state.ExifValues, StringComparer.Ordinal);
        exifValues.Remove("DateTime");
        return state with { ExifValues = exifValues };
    }

    private static bool XmpDeclaresModifyDate(XmpProfile xmpProfile)
    {
        if (xmpProfile == null)
        {
            return false;
        }

        // Any failure while reading the XMP counts as no ModifyDate.
        try
        {
            XDocument document = XmpDocumentOf(xmpProfile);
            if (document == null)
            {
                return false;
            }

            XElement description = GetRawXmpDescription(document);
            // A whitespace-only value counts as absent.
            return description != null && !string.IsNullOrWhiteSpace(ReadXmpSimpleValue(description, XmpNamespace + "ModifyDate"));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static (ExifProfile, IptcProfile, XmpProfile) ReadTiffProfiles(Stream stream, bool strict = true)
    {
        // Strict by default; the caveat note is discarded.
        return ReadTiffProfiles(stream, strict, out _);
    }

    private static (ExifProfile, IptcProfile, XmpProfile) ReadTiffProfiles(Stream stream, bool strict, out string iptcCopiesCaveat)
    {
        TiffEmbeddedMetadata embedded = TiffMetadataReader.Read(stream);
        // Strict reads refuse a truncated Photoshop block rather than report on it partly.
        if (strict && !embedded.PhotoshopIrbComplete)
        {
            throw new InvalidDataException("TIFF: the Photoshop resource block is truncated, so what it holds cannot be spoken for.");
        }

        if (strict)
        {
            if (embedded.IptcIim != null)
            {
                IimRecord.RequireReadable(embedded.IptcIim, "TIFF");
            }

            foreach (byte[] copy in IrbIptcCopies(embedded))
            {
                IimRecord.RequireReadable(copy, "TIFF");
            }
        }

        (ExifProfile exif, TiffEmbeddedMetadata materialised) = MaterialisedExif(embedded);
        // Caveats exist only in strict mode. The omitted-field note needs the materialised
        // reading, because only that one carries the added tags.
        iptcCopiesCaveat = strict ? JoinNotes(DisagreeingIptcCopies(embedded), OmittedEditableTags(materialised)) : null;
        // The IPTC profile comes from the tag record alone, not from the Photoshop copies.
        return (exif,
            embedded.IptcIim == null ? null : new IptcProfile(embedded.IptcIim),
            embedded.Xmp == null ? null : new XmpProfile(embedded.Xmp));
    }

    private static (ExifProfile, IptcProfile, XmpProfile) ReadTiffProfiles(string filePath, bool strict = true)
    {
        return ReadTiffProfiles(filePath, strict, out _);
    }

    private static (ExifProfile, IptcProfile, XmpProfile) ReadTiffProfiles(string filePath, bool strict, out string iptcCopiesCaveat)
    {
        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // The file is opened read-only and shared for reading.
        return ReadTiffProfiles(stream, strict, out iptcCopiesCaveat);
    }

    private static (ExifProfile, IptcProfile, XmpProfile) ReadTiffProfilesLenient(string filePath)
    {
        try
        {
            // Non-strict, so truncated or unreadable IPTC doesn't throw here; only structural
            // failures reach the catch.
            return ReadTiffProfiles(filePath, false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or OverflowException)
        {
            // Only these three exception types are turned into empty metadata; others propagate.
            Log.Warning(ex, "[TIFF-META] The structure of '{FilePath}' could not be followed; its metadata is shown empty.", filePath);
            return (null, null, null);
        }
    }

    private static (ExifProfile, IptcProfile, XmpProfile) ReadTiffProfilesLenient(Stream stream, string filePath)
    {
        try
        {
            // Rewinds first, since the caller may already have read from the stream; the stream
            // must be seekable.
            stream.Position = 0;
            return ReadTiffProfiles(stream, false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or OverflowException)
        {
            Log.Warning(ex, "[TIFF-META] The structure of '{FilePath}' could not be followed; its metadata is shown empty.", filePath);
            return (null, null, null);
        }
    }
}

using System.IO.Compression;
using SytaRio.Services.Metadata.Iptc;
using SytaRio.Services.Metadata.Photoshop;
using SytaRio.Services.Metadata.Tiff;

namespace SytaRio.Services.Metadata.Png;

/// <summary>The EXIF, XMP and IPTC a PNG keeps, with where the EXIF came from.</summary>
/// <param name="ExifBlock">
/// The EXIF's TIFF, with any "Exif\0\0" header the file kept in front of it
/// removed (see <see cref="ExifHadApp1Header"/>).
/// </param>
/// <param name="Xmp">The XMP packet, normalized.</param>
/// <param name="IptcIim">The IPTC IIM records.</param>
public sealed record PngEmbeddedMetadata(byte[]? ExifBlock, byte[]? Xmp, byte[]? IptcIim)
{
    /// <summary>Whether the block the file kept began with the Exif\0\0 a JPEG's APP1 carries.</summary>
    public bool ExifHadApp1Header { get; init; }

    /// <summary>Where the EXIF was kept, when the file kept any.</summary>
    public PngExifSource ExifSource { get; init; }

    /// <summary>The file's header chunk, as read.</summary>
    public PngHeader Header { get; init; }

    /// <summary>
    /// What <see cref="ExifBlock"/> reads as, taken with
    /// <see cref="PngMetadataReader.RequireFollowableTiff"/>. <c>null</c> when
    /// there is no block, or when a lenient read could not follow it.
    /// </summary>
    public Tiff.TiffEmbeddedMetadata? ExifTiff { get; init; }

    /// <summary>The Photoshop block the IPTC was kept in, exactly as kept, when it was.</summary>
    /// <remarks>
    /// <see cref="IptcIim"/> holds the IPTC taken from it. The bytes are kept
    /// because the block may carry other resources too.
    /// </remarks>
    public byte[]? PhotoshopIrb { get; init; }
}

/// <summary>
/// Reads everything a PNG keeps about an image's embedded metadata: the EXIF
/// an <c>eXIf</c> chunk or the legacy raw profile holds, the XMP an
/// <c>iTXt</c> chunk holds, and the IPTC an IIM or Photoshop-wrapped raw
/// profile holds.
/// </summary>
public static class PngMetadataReader
{
    /// <summary>The most bytes a single metadata block may hold once decoded.</summary>
    public const int MaxBlockBytes = 32 * 1024 * 1024;

    /// <summary>The most bytes a text chunk may hold: three times <see cref="MaxBlockBytes"/>.</summary>
    public const int MaxRawProfileTextBytes = 3 * MaxBlockBytes;

    /// <summary>The most bytes an <c>iCCP</c> chunk may hold for its profile's name to be read.</summary>
    private const uint MaxIccChunkBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The Photoshop resource ID whose data is IPTC IIM records.
    /// </summary>
    private const ushort IptcResourceId = 0x0404;

    /// <summary>Opens <paramref name="path"/> and calls <see cref="Read(Stream, bool, out PngStructure)"/>.</summary>
    public static PngEmbeddedMetadata Read(string path, bool strict = true)
    {
        using FileStream source = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024);
        return Read(source, strict, out _);
    }

    /// <summary>
    /// Names the color profile <paramref name="structure"/> describes: the name
    /// inside the profile of a single <c>iCCP</c> chunk, <c>sRGB</c> for a
    /// single valid <c>sRGB</c> chunk, otherwise <c>null</c>. A file whose
    /// chunks cannot be read also gives <c>null</c>; the stream's position is
    /// restored.
    /// </summary>
    internal static string? ReadColorProfile(Stream stream, PngStructure structure)
    {
        // Restored in the finally below, on a return and on a caught or escaping exception alike.
        long position = stream.Position;
        try
        {
            // More than one iCCP chunk means the file is not a sound one.
            PngChunk[] icc = structure.Chunks.Where(chunk => chunk.Type == "iCCP")
                .Take(2).ToArray();
            if (icc.Length != 0)
            {
                // The size is checked against the chunk's declared length before any of it is read
                // into memory.
                if (icc.Length != 1 || icc[0].Length > MaxIccChunkBytes)
                    return null;
                byte[] bytes = ReadData(stream, icc[0], strict: true);
                // The profile's name of up to 79 characters, a NUL, the
                // compression method (0), then the compressed profile.
                int nameEnd = Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 80));
                // Refuses an empty name (NUL at 0), a chunk with no byte after the method, and any
                // method other than 0. For the name "ICC", the NUL is at 3, the method at 4 and
                // the profile starts at 5.
                if (nameEnd < 1 || nameEnd + 2 >= bytes.Length || bytes[nameEnd + 1] != 0)
                    return null;
                int start = nameEnd + 2;
                using MemoryStream compressed = new(bytes, start, bytes.Length - start, writable: false);
                using ZLibStream inflated = new(compressed, CompressionMode.Decompress);
                // Corrupt zlib data surfaces as InvalidDataException, which the catch below turns
                // into null.
                return EmbeddedColorProfile.ReadName(inflated, null);
            }
            // Reached only when there is no iCCP at all, so an iCCP chunk always wins over sRGB.
            PngChunk[] srgb = structure.Chunks.Where(chunk => chunk.Type == "sRGB")
                .Take(2).ToArray();
            // An sRGB chunk's one byte is the rendering intent, 0 to 3. Any other length or value
            // names nothing.
            return srgb.Length == 1 && srgb[0].Length == 1
                && ReadData(stream, srgb[0], strict: true)[0] <= 3
                    ? "sRGB" : null;
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            // Only these two exception types give null. Anything else reaches the caller.
            return null;
        }
        finally
        {
            stream.Position = position;
        }
    }

    /// <summary>
    /// Reads <paramref name="stream"/>'s PNG chunks and the metadata any of
    /// them holds. A file with no place for one reads as neither rather than
    /// failing: an absent <c>eXIf</c> is normal, not an error.
    ///
    /// Under <c>strict</c> the chunk structure is validated first, and
    /// metadata kept twice, kept where the format does not keep it, or that
    /// cannot be followed is refused. The lenient read passes over what it
    /// cannot read.
    /// </summary>
    public static PngEmbeddedMetadata Read(Stream stream, bool strict = true)
        => Read(stream, strict, out _);

    /// <summary>
    /// Like <see cref="Read(Stream, bool)"/>, and hands back the chunk
    /// structure it read.
    /// </summary>
    /// <remarks>
    /// The EXIF is taken from an <c>eXIf</c> chunk, or else from a legacy raw
    /// profile; under <c>strict</c> a file keeping more than one is refused,
    /// and so is an EXIF whose TIFF cannot be followed or that holds IPTC, XMP
    /// or a Photoshop block of its own. XMP is taken from a single <c>iTXt</c>
    /// chunk keyed <c>XML:com.adobe.xmp</c>. IPTC is taken from a single IPTC
    /// raw profile, as bare IIM records or inside a Photoshop resource block.
    /// </remarks>
    public static PngEmbeddedMetadata Read(Stream stream, bool strict,
        out PngStructure structure)
    {
        // A strict read also makes the chunk walk itself strict.
        structure = PngStructure.Read(stream, tolerateTrailingBytes: !strict);
        if (strict)
            structure.ValidateStrictly(stream);
        // IHDR's fields, read before any text chunk is decoded.
        PngHeader header = structure.ReadHeader(stream);

        // EXIF: an eXIf chunk holds raw TIFF.
        byte[]? exif = null;
        PngExifSource exifSource = PngExifSource.None;
        // PngChunk's default has a null Type, which marks "not found". Only the first eXIf is read
        // here.
        PngChunk exifChunk = structure.Chunks.FirstOrDefault(chunk => chunk.Type == "eXIf");
        if (exifChunk.Type is not null)
        {
            exif = ReadData(stream, exifChunk, strict);
            exifSource = PngExifSource.ExifChunk;
        }

        // The legacy raw profiles: under strict EXIF kept twice is refused,
        // otherwise the eXIf chunk comes first.
        var legacy = PngTextChunk.LegacyExifKeywords
            .SelectMany(structure.TextChunks).ToList();
        if (legacy.Count > 0)
        {
            if (strict && (exif is not null || legacy.Count > 1))
                throw new InvalidDataException(
                    "PNG: EXIF is kept more than once - eXIf and a raw profile, "
                    + "or two raw profiles; which one is meant cannot be said.");
            // A lenient read prefers eXIf and otherwise takes the first raw profile in
            // LegacyExifKeywords order.
            if (exif is null)
            {
                exif = ReadRawProfile(stream, legacy[0], strict);
                exifSource = PngExifSource.LegacyRawProfile;
            }
        }
        // The 6-byte header is cut off so the block starts at the TIFF byte-order mark. The flag
        // records that it was there.
        bool app1Header = exif is not null && exif.AsSpan().StartsWith(ExifApp1Header);
        if (app1Header)
            exif = exif![ExifApp1Header.Length..];
        // A lenient read keeps bytes that do not look like TIFF. They reach RequireFollowableTiff
        // below and fail there quietly.
        if (strict && exif is not null && !StartsLikeTiff(exif))
            throw new InvalidDataException(
                "PNG: the EXIF holds no TIFF structure.");

        // Under strict a TIFF that cannot be followed is refused; the lenient
        // read keeps the bytes with nothing decoded from them.
        TiffEmbeddedMetadata? exifTiff = null;
        if (exif is not null)
        {
            if (strict)
            {
                exifTiff = RequireFollowableTiff(exif);
                if (exifTiff is { IptcIim: not null } or { Xmp: not null }
                    or { PhotoshopIrb: not null } or { StoresBeyondIfd0: true })
                    throw new InvalidDataException(
                        "PNG: the EXIF holds IPTC, XMP or a Photoshop block of its "
                        + "own, a second copy of a store kept elsewhere in the file.");
            }
            else
            {
                try
                {
                    // Only InvalidDataException is caught, and RequireFollowableTiff maps every
                    // failure it expects onto that type.
                    exifTiff = RequireFollowableTiff(exif);
                }
                catch (InvalidDataException)
                {
                    // A batch pass gets the bytes and nothing decoded from them.
                }
            }
        }

        // XMP: one iTXt chunk, compressed or not; under strict any other
        // carriage is refused.
        var xmpTexts = structure.TextChunks("XML:com.adobe.xmp").ToList();
        // Refused in either mode: two iTXt packets cannot be chosen between even leniently.
        if (xmpTexts.Count(chunk => chunk.Type == "iTXt") > 1)
            throw new InvalidDataException(
                "PNG: two XMP chunks; which one is meant cannot be said.");
        // A lenient read passes over tEXt and zTXt XMP without an error. Only iTXt is read below.
        if (strict && xmpTexts.Any(chunk => chunk.Type != "iTXt"))
            throw new InvalidDataException(
                "PNG: an XMP packet in a " + xmpTexts.First(chunk => chunk.Type != "iTXt").Type
                + " chunk, where the format does not keep it.");
        if (strict && structure.TextChunks("Raw profile type xmp").Any())
            throw new InvalidDataException(
                "PNG: an XMP packet in a raw profile, where the format does not keep it.");
        byte[]? xmp = null;
        PngChunk xmpChunk = xmpTexts.FirstOrDefault(chunk => chunk.Type == "iTXt");
        if (xmpChunk.Type is not null)
            xmp = PngTextChunk.ReadText(xmpChunk.Type, ReadData(stream, xmpChunk, strict),
                MaxBlockBytes);
        // An empty packet is never normalized, and it becomes null in the result.
        if (xmp is { Length: > 0 })
            xmp = Xmp.XmpPacketNormalizer.Normalize(xmp);

        // IPTC: a raw profile holding either bare IIM records or a Photoshop
        // resource block with an IPTC resource in it.
        var iptcTexts = structure.TextChunks("Raw profile type iptc").ToList();
        // Refused in either mode, like two iTXt XMP chunks.
        if (iptcTexts.Count > 1)
            throw new InvalidDataException(
                "PNG: two IPTC raw profiles; which one is meant cannot be said.");
        byte[]? iptc = null;
        byte[]? iptcBlock = null;
        if (iptcTexts.Count == 1)
        {
            byte[] profile = ReadRawProfile(stream, iptcTexts[0], strict);
            // "8BIM" opens every Photoshop resource; 0x1C opens every IIM dataset.
            if (profile.AsSpan().StartsWith("8BIM"u8))
            {
                var resources = PhotoshopResourceBlock.Parse(profile, out bool complete);
                // A lenient read keeps whatever resources were parsed before the truncation.
                if (strict && !complete)
                    throw new InvalidDataException(
                        "PNG: the Photoshop resource block in the IPTC raw profile is truncated.");
                var iptcResources = resources.Where(
                    resource => resource.Id == IptcResourceId).ToList();
                if (strict && iptcResources.Count > 1)
                    throw new InvalidDataException(
                        "PNG: the IPTC raw profile holds the IPTC twice; which copy is meant cannot be said.");
                if (strict && resources.Any(
                    resource => StoreResources.Contains(resource.Id)))
                    throw new InvalidDataException(
                        "PNG: the IPTC raw profile's Photoshop block also holds XMP or EXIF, a second copy of a store this reader takes from its own chunk.");
                // The whole block is kept even when it has no IPTC resource, and then IptcIim
                // stays null.
                iptcBlock = profile;
                // A lenient read takes the first of several IPTC resources.
                iptc = iptcResources.FirstOrDefault()?.Data;
            }
            else if (profile.Length != 0 && profile[0] == 0x1C)
            {
                iptc = profile;
            }
            // Anything else is refused under strict and otherwise passed over.
            else if (strict)
            {
                throw new InvalidDataException(
                    "PNG: the IPTC raw profile holds neither a Photoshop resource block nor an IIM record.");
            }
        }
        // Refused under strict: the caller commits what this returns as-is.
        if (strict && iptc is { Length: > 0 })
            IimRecord.RequireReadable(iptc, "PNG");
        // These profiles are only checked under strict. A lenient read never opens them.
        if (strict)
            foreach (PngChunk chunk in structure.TextChunks("Raw profile type 8bim"))
            {
                byte[] profile = ReadRawProfile(stream, chunk, strict);
                // Only a complete Photoshop resource block holding none of
                // IPTC, XMP or EXIF is let through.
                bool complete = false;
                IReadOnlyList<PhotoshopResource>? resources = profile.AsSpan().StartsWith("8BIM"u8)
                    ? PhotoshopResourceBlock.Parse(profile, out complete) : null;
                if (resources is not null && complete && !resources.Any(resource =>
                    resource.Id == IptcResourceId || StoreResources.Contains(resource.Id)))
                    continue;
                // Also reached for a profile that is not a Photoshop block or is truncated.
                throw new InvalidDataException(
                    "PNG: a Photoshop raw profile that may hold IPTC, XMP or EXIF, where this reader does not take them.");
            }

        // Empty arrays turn into null, so no store comes back empty. An empty EXIF also resets its
        // source to None even though a chunk was found.
        return new PngEmbeddedMetadata(
            exif is { Length: > 0 } ? exif : null,
            xmp is { Length: > 0 } ? xmp : null,
            iptc is { Length: > 0 } ? iptc : null)
        {
            ExifHadApp1Header = app1Header,
            ExifSource = exif is { Length: > 0 } ? exifSource : PngExifSource.None,
            Header = header,
            ExifTiff = exifTiff,
            PhotoshopIrb = iptcBlock,
        };
    }

    /// <summary>
    /// Reads <paramref name="block"/>'s TIFF with
    /// <see cref="TiffMetadataReader"/>. Any failure to follow it - invalid
    /// data, a structure pointing past its end, an overflow or an out-of-range
    /// argument - is reported as an <see cref="InvalidDataException"/>.
    /// </summary>
    public static TiffEmbeddedMetadata RequireFollowableTiff(byte[] block)
    {
        try
        {
            // The MemoryStream reads the array in place, read-only.
            return TiffMetadataReader.Read(new MemoryStream(block, writable: false));
        }
        catch (Exception error) when (error
            is InvalidDataException or EndOfStreamException or OverflowException or ArgumentException)
        {
            throw new InvalidDataException(
                "PNG: the EXIF's TIFF structure cannot be followed.", error);
        }
    }

    /// <summary>
    /// 8 bytes: the byte-order mark, 42 in that order, then the 4-byte offset of the first IFD.
    /// </summary>
    private static bool StartsLikeTiff(byte[] block) =>
        block.Length >= 8 && (
            block[0] == 'I' && block[1] == 'I' && block[2] == 42 && block[3] == 0 ||
            block[0] == 'M' && block[1] == 'M' && block[2] == 0 && block[3] == 42);

    // The Photoshop resources for XMP, EXIF data 1 and EXIF data 3.
    private static readonly HashSet<ushort> StoreResources =
        [0x0424, 0x0422, 0x0423];

    private static ReadOnlySpan<byte> ExifApp1Header => "Exif\0\0"u8;

    // Reads a chunk's data, refusing one larger than a metadata chunk may be;
    // under strict its CRC is checked too.
    private static byte[] ReadData(Stream stream, PngChunk chunk, bool strict)
    {
        // A text chunk gets three times the room because it carries its profile as text, and may
        // be compressed. Its decoded size is capped at MaxBlockBytes later.
        int cap = PngStructure.IsTextChunk(chunk.Type) ? MaxRawProfileTextBytes : MaxBlockBytes;
        // Compared as uint, so a length over int.MaxValue is refused here and the checked cast
        // below cannot throw.
        if (chunk.Length > (uint)cap)
        {
            throw new InvalidDataException(
                $"PNG: the {chunk.Type} chunk at offset {chunk.Offset} holds {chunk.Length} bytes, more than metadata.");
        }
        var data = new byte[checked((int)chunk.Length)];
        // Positions the stream itself, so the stream must be seekable, and chunks can be read in
        // any order.
        stream.Position = chunk.DataOffset;
        stream.ReadExactly(data);
        // A lenient read takes the data even when the CRC does not match.
        if (strict)
            PngStructure.RequireCrc(stream, chunk, data);
        return data;
    }

    /// <summary>
    /// Two caps: the chunk's text at MaxRawProfileTextBytes, the decoded profile at MaxBlockBytes.
    /// </summary>
    private static byte[] ReadRawProfile(Stream stream, PngChunk chunk, bool strict) =>
        PngTextChunk.DecodeRawProfile(PngTextChunk.ReadText(
            chunk.Type, ReadData(stream, chunk, strict), MaxRawProfileTextBytes), MaxBlockBytes);
}

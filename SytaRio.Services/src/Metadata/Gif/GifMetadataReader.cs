namespace SytaRio.Services.Metadata.Gif;

/// <summary>
/// Reads the metadata a GIF embeds: its Adobe XMP packet and its logical screen.
/// </summary>
/// <remarks>
/// The XMP packet is carried in an application extension whose identifier and authentication
/// code read <c>XMP DataXMP</c>. The packet bytes are followed by a 258-byte magic trailer:
/// <c>01</c>, then <c>FF</c> counting down to <c>00</c>, then a closing <c>00</c>.
/// </remarks>
public static class GifMetadataReader
{
    /// <summary>
    /// Reads one GIF and returns what its structure and its metadata extensions say.
    /// </summary>
    /// <param name="path">The GIF file to read.</param>
    /// <param name="strict">Validate the structure strictly instead of reading it tolerantly.</param>
    public static GifEmbeddedMetadata Read(string path, bool strict = true)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        return Read(stream, strict, out _);
    }

    /// <summary>
    /// Reads one GIF from an open stream.
    /// </summary>
    /// <remarks>
    /// The stream is only read. The caller keeps ownership of it and decides when it closes.
    /// </remarks>
    /// <param name="strict">Validate the structure strictly instead of reading it tolerantly.</param>
    public static GifEmbeddedMetadata Read(Stream stream, bool strict = true)
        => Read(stream, strict, out _);

    /// <summary>
    /// Reads one GIF from an open stream and also reports the structure the read found.
    /// </summary>
    /// <remarks>
    /// The structure is what the writer consumes, so reading once keeps the metadata and the
    /// layout it came from in agreement.
    /// </remarks>
    public static GifEmbeddedMetadata Read(Stream stream, bool strict, out GifStructure structure)
    {
        // The second argument asks for a tolerant read, so it is the inverse of strict. Strict
        // mode then validates the structure in a separate pass over the same stream.
        structure = GifStructure.Read(stream, !strict);
        if (strict)
        {
            structure.ValidateStrictly(stream);
        }

        byte[]? xmp = null;
        var block = structure.XmpBlocks.FirstOrDefault();
        // With no XMP extension, FirstOrDefault yields the default block, whose ApplicationId is
        // null. Only the first XMP extension is read.
        if (block.ApplicationId is not null)
        {
            xmp = ReadPacket(stream, block);
        }

        // An empty packet counts as none and is not normalized. An empty result after normalizing
        // is also reported as null.
        if (xmp is { Length: > 0 })
        {
            xmp = SytaRio.Services.Metadata.Xmp.XmpPacketNormalizer.Normalize(xmp);
        }

        return new GifEmbeddedMetadata(xmp is { Length: > 0 } ? xmp : null) { Screen = structure.Screen };
    }

    /// <summary>The largest amount of packet data one XMP extension may carry before it is malformed.</summary>
    public const int MaxBlockBytes = 32 * 1024 * 1024;

    /// <summary>
    /// The length of the block that closes an XMP extension.
    /// </summary>
    public const int MagicTrailerLength = 258;

    /// <summary>Introducer, label, block size, and the 11-byte identifier and authentication code of an XMP extension.</summary>
    public const int XmpHeaderLength = 14;

    private static byte[] ReadPacket(Stream stream, GifBlock block)
    {
        // Example: a 1000-byte packet makes the block 14 + 1000 + 258 = 1272 bytes long, so
        // dataLen is 1258 and payloadLen is 1000.
        long dataLen = block.End - block.Offset - XmpHeaderLength;
        if (dataLen < MagicTrailerLength)
        {
            throw new InvalidDataException("GIF: the XMP extension is shorter than its magic trailer.");
        }

        long payloadLen = dataLen - MagicTrailerLength;
        // This is checked before the buffer is allocated, so a malformed extension never costs
        // more memory than this limit plus the trailer.
        if (payloadLen > MaxBlockBytes)
        {
            throw new InvalidDataException($"GIF: the XMP extension holds {payloadLen} bytes, more than metadata.");
        }

        // The packet and the magic trailer after it.
        var data = new byte[dataLen];
        stream.Position = block.Offset + XmpHeaderLength;
        stream.ReadExactly(data);

        if (!data.AsSpan((int)payloadLen).SequenceEqual(MagicTrailer))
        {
            throw new InvalidDataException("GIF: the XMP extension does not end in the magic trailer.");
        }

        return data[..(int)payloadLen];
    }

    /// <summary>
    /// The 258 bytes that close an XMP extension: <c>01 FF FE … 00 00</c>.
    /// </summary>
    private static byte[] BuildMagicTrailer()
    {
        var trailer = new byte[MagicTrailerLength];
        trailer[0] = 0x01;
        // Indices 1 to 256 get FF counting down to 00, and index 257 is the closing 00.
        for (int i = 0; i < 256; i++)
        {
            trailer[1 + i] = (byte)(255 - i);
        }

        trailer[^1] = 0x00;
        return trailer;
    }

    /// <summary>The magic trailer a writer appends after the packet of an XMP extension.</summary>
    public static byte[] MagicTrailer { get; } = BuildMagicTrailer();
}

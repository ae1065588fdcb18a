namespace SytaRio.Services.MetadataBlocks;

/// <summary>
/// The JPEG segments SytaRio writes itself: XMP and EXIF in APP1, Photoshop image resources in
/// APP13. They are recognised by their well-known application signatures.
/// </summary>
internal static class JpegWrittenSegments
{
    /// <summary>EXIF and XMP packets.</summary>
    public const byte App1 = 0xE1;

    /// <summary>Photoshop image resources, including IPTC-NAA.</summary>
    public const byte App13 = 0xED;

    /// <summary>
    /// The signatures include their terminating zero bytes, so the whole header, not a prefix of
    /// it, must open the payload.
    /// </summary>
    public static readonly byte[] XmpApp1Header = "http://ns.adobe.com/xap/1.0/\0"u8.ToArray();
    public static readonly byte[] ExifApp1Header = "Exif\0\0"u8.ToArray();
    public static readonly byte[] PhotoshopApp13Header = "Photoshop 3.0\0"u8.ToArray();
    private static readonly byte[] ResourceSignature = "8BIM"u8.ToArray();

    public static bool IsXmp(byte marker, ReadOnlySpan<byte> payload) =>
        marker == App1 && StartsWith(payload, XmpApp1Header);

    public static bool IsExif(byte marker, ReadOnlySpan<byte> payload) =>
        marker == App1 && StartsWith(payload, ExifApp1Header);

    /// <summary>
    /// The whole segment must parse as well-formed image resources, so an APP13 segment that
    /// SytaRio did not write is left untouched.
    /// </summary>
    public static bool IsPhotoshop(byte marker, ReadOnlySpan<byte> payload) =>
        marker == App13 && TryParseResources(payload.ToArray(), out _);

    /// <summary>
    /// Parses the Photoshop image resources of an APP13 payload. A resource with an odd data length
    /// may be followed by a zero pad byte; the pad is accepted at the very end of the payload or
    /// before the next resource, and the next "8BIM" signature may also follow directly without one.
    /// </summary>
    public static bool TryParseResources(byte[] payload, out List<PhotoshopResourceBlock> resources)
    {
        // The list is always assigned and may still hold the resources parsed before a failure.
        resources = new List<PhotoshopResourceBlock>();
        if (payload.Length < PhotoshopApp13Header.Length
            || !payload.AsSpan(0, PhotoshopApp13Header.Length).SequenceEqual(PhotoshopApp13Header))
        {
            return false;
        }

        int pos = PhotoshopApp13Header.Length;
        // A payload holding only the header parses as an empty resource list and still counts as
        // Photoshop.
        while (pos < payload.Length)
        {
            // 12 bytes is the smallest resource: 4 for the signature, 2 for the id, 2 for an empty
            // padded name and 4 for the data length.
            if (pos + 12 > payload.Length)
            {
                return false;
            }

            if (!payload.AsSpan(pos, 4).SequenceEqual(ResourceSignature))
            {
                return false;
            }

            ushort resourceId = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(pos + 4, 2));
            pos += 6;

            byte nameLength = payload[pos];
            // The name is a length byte followed by its characters, padded to an even total: a
            // length of 0 takes 2 bytes, 3 takes 4 and 4 takes 6.
            int nameDataLength = 1 + nameLength;
            if ((nameDataLength & 1) != 0)
            {
                nameDataLength++;
            }

            if (pos + nameDataLength > payload.Length)
            {
                return false;
            }

            byte[] nameBytes = payload.AsSpan(pos, nameDataLength).ToArray();
            pos += nameDataLength;

            if (pos + 4 > payload.Length)
            {
                return false;
            }

            uint dataLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(pos, 4));
            pos += 4;
            // pos + dataLength is evaluated as long because dataLength is uint, so a huge length
            // cannot wrap around.
            if (dataLength > int.MaxValue || pos + dataLength > payload.Length)
            {
                return false;
            }

            byte[] dataBytes = payload.AsSpan(pos, (int)dataLength).ToArray();
            pos += (int)dataLength;

            bool hasDataPadding = false;
            // An odd data length that ends exactly at the end of the payload needs no pad.
            if ((dataLength & 1) != 0 && pos < payload.Length)
            {
                bool trailingPad = pos + 1 == payload.Length && payload[pos] == 0;
                bool nextResourceFollows = pos + 6 <= payload.Length
                    && payload.AsSpan(pos, 4).SequenceEqual(ResourceSignature);
                // A longer tail that starts with a pad is itself a resource after the pad; it must
                // still carry the 8BIM signature to count.
                bool paddedNextResource = payload[pos] == 0 && pos + 7 <= payload.Length
                    && payload.AsSpan(pos + 1, 4).SequenceEqual(ResourceSignature);
                // A pad is consumed only when a trailing zero or a padded signature proves it. An
                // unpadded next signature is accepted as it is, and anything else fails the parse.
                if (trailingPad)
                {
                    hasDataPadding = true;
                    pos++;
                }
                else if (paddedNextResource)
                {
                    hasDataPadding = true;
                    pos++;
                }
                else if (!nextResourceFollows)
                {
                    return false;
                }
            }

            resources.Add(new PhotoshopResourceBlock(resourceId, nameBytes, dataBytes, hasDataPadding));
        }

        return true;
    }

    public static bool IsWritten(byte marker, ReadOnlySpan<byte> payload) =>
        IsXmp(marker, payload) || IsExif(marker, payload) || IsPhotoshop(marker, payload);

    private static bool StartsWith(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> header) =>
        payload.Length >= header.Length && payload.Slice(0, header.Length).SequenceEqual(header);
}

internal sealed record PhotoshopResourceBlock(
    ushort ResourceId,
    byte[] NameBytes,
    byte[] DataBytes,
    bool HasDataPadding = false);

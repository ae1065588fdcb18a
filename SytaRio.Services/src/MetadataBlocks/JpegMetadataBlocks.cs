using System.Buffers.Binary;

namespace SytaRio.Services.MetadataBlocks;

/// <summary>
/// Extracts and rebuilds the JPEG metadata segments that SytaRio writes. Extraction keeps the
/// written XMP, EXIF and Photoshop segments in file order. A rebuild puts the baseline blocks back
/// where the written segments stood and keeps every other segment as it is, or, when every metadata
/// segment is to go, keeps only the segments that are neither application nor comment segments.
/// </summary>
internal static class JpegMetadataBlocks
{
    private const byte MarkerPrefix = 0xFF;
    private const byte MarkerSoi = 0xD8;
    private const byte MarkerSos = 0xDA;
    private const byte MarkerEoi = 0xD9;
    private const byte MarkerComment = 0xFE;

    /// <summary>
    /// The ordinary, self-contained metadata segments: every application segment and every comment.
    /// These can be removed or restored without any consequence for the pixel data.
    /// </summary>
    private static bool IsEveryMetadataMarker(byte marker) => marker is >= 0xE0 and <= 0xEF or 0xFE;

    /// <summary>
    /// Streams the metadata segments out of a JPEG and stops at the start of scan or the end of
    /// image. The remainder of the file is pixel data and can be arbitrarily large, so it is never read.
    /// </summary>
    public static async Task<List<MetadataBlockContainer.Block>> ExtractAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        // Only the two SOI bytes are read here; the same buffer later holds each two-byte segment
        // length.
        await ReadExactlyAsync(stream, header.AsMemory(0, 2), ct).ConfigureAwait(false);
        if (header[0] != MarkerPrefix || header[1] != MarkerSoi)
        {
            throw new InvalidOperationException("The file does not start with a JPEG SOI marker.");
        }

        var blocks = new List<MetadataBlockContainer.Block>();
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new InvalidOperationException("Unexpected end of JPEG stream while reading a marker.");
            }

            // After SOI every segment must open with 0xFF, so any other byte means the stream is
            // not at a marker boundary.
            if (b != MarkerPrefix)
            {
                throw new InvalidOperationException("Invalid JPEG marker layout.");
            }

            // Skip fill bytes that may pad markers.
            do
            {
                b = stream.ReadByte();
                if (b < 0)
                {
                    throw new InvalidOperationException("Unexpected end of JPEG stream while reading a marker.");
                }
            }
            while (b == MarkerPrefix);

            // The first byte after the run of 0xFF is the marker, so FF FF FF E1 yields E1.
            byte marker = (byte)b;
            // Returning here leaves the scan unread, and a JPEG with no metadata segments yields
            // an empty list.
            if (marker is MarkerSos or MarkerEoi)
            {
                return blocks;
            }

            await ReadExactlyAsync(stream, header.AsMemory(0, 2), ct).ConfigureAwait(false);
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(0, 2));
            // A length below 2 cannot even cover the length field itself.
            if (length < 2)
            {
                throw new InvalidOperationException("A JPEG segment length is invalid.");
            }

            // The length counts its own two bytes but not the marker: 0x0010 means 14 payload
            // bytes.
            int payloadLength = length - 2;
            if (!IsEveryMetadataMarker(marker))
            {
                // Non-metadata segments (tables, frame headers) are skipped without being read.
                await SkipAsync(stream, payloadLength, ct).ConfigureAwait(false);
                continue;
            }

            // The segment is stored whole as FF, marker, length and payload, without any fill
            // bytes, because Rebuild writes a block's bytes straight into the file as a segment.
            // With 14 payload bytes this is 18 bytes.
            var segment = new byte[4 + payloadLength];
            segment[0] = MarkerPrefix;
            segment[1] = marker;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2, 2), length);
            await ReadExactlyAsync(stream, segment.AsMemory(4, payloadLength), ct).ConfigureAwait(false);

            // The signature check sees only the bytes after the length field. The block kind is
            // the marker in two hex digits, such as "E1".
            if (JpegWrittenSegments.IsWritten(marker, segment.AsSpan(4)))
            {
                blocks.Add(new MetadataBlockContainer.Block(marker.ToString("X2"), segment));
            }
        }
    }

    /// <summary>
    /// Builds a new JPEG from currentBytes and the given blocks, each a complete segment as
    /// ExtractAsync produces it. Everything from the scan start onward is copied unchanged.
    /// </summary>
    public static byte[] Rebuild(
        byte[] currentBytes,
        IReadOnlyList<MetadataBlockContainer.Block> blocks,
        bool everyMetadataSegment)
    {
        (List<Segment> segments, int scanStart) = Walk(currentBytes);
        if (everyMetadataSegment)
        {
            // The resulting file holds the baseline blocks and its non-metadata segments and nothing else.
            using var stripped = new MemoryStream(currentBytes.Length);
            // The SOI comes from the current file, and the blocks follow it directly, ahead of
            // every remaining segment.
            stripped.Write(currentBytes.AsSpan(0, 2));
            foreach (MetadataBlockContainer.Block block in blocks)
            {
                stripped.Write(block.Payload);
            }

            foreach (Segment segment in segments)
            {
                // Every APPn and comment segment of the current file is dropped here, whether or
                // not SytaRio wrote it.
                if (!IsEveryMetadataMarker(segment.Marker))
                {
                    stripped.Write(currentBytes.AsSpan(segment.Start, segment.Length));
                }
            }

            // The scan start still includes any fill bytes before SOS, so the compressed data is
            // copied byte for byte.
            stripped.Write(currentBytes.AsSpan(scanStart));
            return stripped.ToArray();
        }

        var structuralSegments = new List<Segment>(segments.Count);
        int firstMetadataIndex = -1;
        foreach (Segment segment in segments)
        {
            if (JpegWrittenSegments.IsWritten(segment.Marker, PayloadOf(currentBytes, segment)))
            {
                // The first written segment is where the blocks are replaced; any further ones are dropped.
                firstMetadataIndex = firstMetadataIndex < 0 ? structuralSegments.Count : firstMetadataIndex;
            }
            else
            {
                structuralSegments.Add(segment);
            }
        }

        // Without a written segment the baseline blocks go in front of the first segment that is not
        // an ordinary metadata segment, so JFIF still leads the file and the tables still lead the scan.
        if (firstMetadataIndex < 0)
        {
            int firstStructuralSegment = structuralSegments.FindIndex(
                segment => !IsEveryMetadataMarker(segment.Marker));
            // With no such segment the index equals the count, and the blocks are appended after
            // the loop.
            firstMetadataIndex = firstStructuralSegment >= 0 ? firstStructuralSegment : structuralSegments.Count;
        }

        using var ms = new MemoryStream(currentBytes.Length);
        ms.Write(currentBytes.AsSpan(0, 2));
        for (int i = 0; i < structuralSegments.Count; i++)
        {
            if (i == firstMetadataIndex)
            {
                foreach (MetadataBlockContainer.Block block in blocks)
                {
                    ms.Write(block.Payload);
                }
            }

            ms.Write(currentBytes.AsSpan(structuralSegments[i].Start, structuralSegments[i].Length));
        }

        // An index equal to the count is never reached inside the loop, so the blocks go here,
        // after the last kept segment. This also covers an empty kept list.
        if (firstMetadataIndex >= structuralSegments.Count)
        {
            foreach (MetadataBlockContainer.Block block in blocks)
            {
                ms.Write(block.Payload);
            }
        }

        ms.Write(currentBytes.AsSpan(scanStart));
        return ms.ToArray();
    }

    /// <summary>The bytes of a segment after its length field.</summary>
    private static ReadOnlySpan<byte> PayloadOf(byte[] jpegBytes, Segment segment)
    {
        int end = segment.Start + segment.Length;
        // A segment whose length field is 2 has PayloadStart equal to its end and yields an empty
        // payload.
        return segment.PayloadStart < end
            ? jpegBytes.AsSpan(segment.PayloadStart, end - segment.PayloadStart)
            : ReadOnlySpan<byte>.Empty;
    }

    /// <summary>
    /// Walks the segments from the start of image to the start of scan or end of image, whose
    /// position is returned as the scan start.
    /// </summary>
    private static (List<Segment> Segments, int ScanStart) Walk(byte[] jpegBytes)
    {
        if (jpegBytes.Length < 4 || jpegBytes[0] != MarkerPrefix || jpegBytes[1] != MarkerSoi)
        {
            throw new InvalidOperationException("The file does not start with a JPEG SOI marker.");
        }

        var segments = new List<Segment>();
        int pos = 2;
        while (pos < jpegBytes.Length)
        {
            // This is recorded before the fill bytes, so both the segment Start and the returned
            // scan start include them.
            int scanStart = pos;
            if (jpegBytes[pos] != MarkerPrefix)
            {
                throw new InvalidOperationException("Invalid JPEG marker layout.");
            }

            while (pos < jpegBytes.Length && jpegBytes[pos] == MarkerPrefix)
            {
                pos++;
            }

            if (pos >= jpegBytes.Length)
            {
                throw new InvalidOperationException("Unexpected end of JPEG stream while reading a marker.");
            }

            byte marker = jpegBytes[pos++];
            if (marker is MarkerSos or MarkerEoi)
            {
                return (segments, scanStart);
            }

            // Two bytes are needed for the length, so with pos at the last byte, pos + 1 reaches
            // the array length.
            if (pos + 1 >= jpegBytes.Length)
            {
                throw new InvalidOperationException("Unexpected end of JPEG stream while reading a segment length.");
            }

            ushort length = BinaryPrimitives.ReadUInt16BigEndian(jpegBytes.AsSpan(pos, 2));
            // The length is counted from its own first byte, so the segment ends at pos + length.
            // A segment reaching past the array is rejected.
            if (length < 2 || pos + length > jpegBytes.Length)
            {
                throw new InvalidOperationException("A JPEG segment length is invalid.");
            }

            int payloadStart = pos + 2;
            pos += length;
            // The length runs from the first fill byte to the end of the payload, so copying it
            // reproduces the segment exactly as it stands.
            segments.Add(new Segment(marker, scanStart, payloadStart, pos - scanStart));
        }

        // Running out of bytes before SOS or EOI means there is no scan to keep.
        throw new InvalidOperationException("The JPEG stream contains no image scan data.");
    }

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked for, so reading repeats. Zero means the
            // stream has ended.
            int n = await stream.ReadAsync(buffer.Slice(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                throw new InvalidOperationException("Unexpected end of JPEG stream.");
            }

            read += n;
        }
    }

    private static async Task SkipAsync(Stream stream, int count, CancellationToken ct)
    {
        if (stream.CanSeek)
        {
            stream.Seek(count, SeekOrigin.Current);
            return;
        }

        // The buffer is capped at 8192 bytes so a large segment does not allocate its full size. A
        // count of 0 reads nothing.
        var buffer = new byte[Math.Min(count, 8192)];
        int remaining = count;
        while (remaining > 0)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(remaining, buffer.Length)), ct).ConfigureAwait(false);
            if (n == 0)
            {
                throw new InvalidOperationException("Unexpected end of JPEG stream.");
            }

            remaining -= n;
        }
    }

    internal sealed record Segment(byte Marker, int Start, int PayloadStart, int Length);
}

using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Reads the Exif interoperability index of a JPEG or TIFF file.
/// </summary>
///
/// <remarks>
/// <para>
/// The index sits in the interop sub-directory of the <c>Exif</c> directory, which this
/// reader reaches by walking the container's segments and directory entries.
/// </para>
/// </remarks>
public static class DcfInteropReader
{
    /// <summary>
    /// Caps how many JPEG segments the walk visits before giving up and flagging the result
    /// inconclusive.
    /// </summary>
    private const int MaxSegments = 256;
    /// <summary>
    /// Caps the run of 0xFF fill bytes before a marker; it also sets the file stream's buffer size.
    /// </summary>
    private const int MaxFillBytes = 4096;

    private const ushort ExifIfdTag = 0x8769;
    private const ushort InteropIfdTag = 0xA005;
    private const ushort InteropIndexTag = 0x0001;

    /// <summary>
    /// Drops the inconclusive flag, so a bound that ran out looks the same as a file with no index.
    /// </summary>
    public static string? TryReadInteropIndex(string path) => Read(path).Index;

    /// <summary>
    /// The file's interoperability index. <see cref="DcfInterop.Inconclusive"/> is true when
    /// the stream could not be finished rather than read to an end.
    /// </summary>
    public static DcfInterop Read(string path)
    {
        var inconclusive = false;
        return new DcfInterop(TryRead(path, ref inconclusive), inconclusive);
    }

    /// <summary>
    /// Only the JPEG path sets the flag; a bare TIFF file always reports conclusive.
    /// </summary>
    private static string? TryRead(string path, ref bool inconclusive)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: MaxFillBytes);

            // Four bytes are read, but only the first two are tested: 0xFF 0xD8 for JPEG, "II" or
            // "MM" for TIFF.
            Span<byte> magic = stackalloc byte[4];

            if (stream.Read(magic) < 4)
            {
                return null;
            }

            if (magic[0] == 0xFF && magic[1] == 0xD8)
            {
                return FromJpeg(stream, ref inconclusive);
            }

            if ((magic[0] == 'I' && magic[1] == 'I') || (magic[0] == 'M' && magic[1] == 'M'))
            {
                // A bare TIFF file's offsets count from byte zero of the file, with no segment
                // limit.
                return FromTiff(stream, 0);
            }

            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A missing, locked or invalid path has no index to report.
            return null;
        }
    }

    // =====================================================================================
    // JPEG
    // =====================================================================================

    private static string? FromJpeg(Stream stream, ref bool inconclusive)
    {
        // The segment bound guards against forged length fields and endless marker chains.
        stream.Position = 2;

        Span<byte> header = stackalloc byte[2];

        for (var index = 0; index < MaxSegments; index++)
        {
            if (stream.ReadByte() != 0xFF)
            {
                // Anything other than a marker here means the structure is broken.
                return null;
            }

            var marker = stream.ReadByte();

            for (var fill = 0; marker == 0xFF && fill < MaxFillBytes; fill++)
            {
                // Any number of 0xFF fill bytes may precede a marker code.
                marker = stream.ReadByte();
            }

            // The fill bound ran out without finding a real marker: flag the result so it is
            // not indistinguishable from a payload the reader actually checked.
            if (marker == 0xFF)
            {
                inconclusive = true;
                return null;
            }

            // ReadByte returns -1 at the end of the stream, so a file cut off before a marker code
            // ends here.
            if (marker < 0)
            {
                return null;
            }

            if (stream.Read(header) < 2)
            {
                return null;
            }

            // The length field counts its own two bytes, which is why a value under 2 is rejected
            // and the payload runs length - 2.
            var length = BinaryPrimitives.ReadUInt16BigEndian(header);

            // End of image or start of scan: no metadata segments follow.
            if (marker is 0xD9 or 0xDA || length < 2)
            {
                return null;
            }

            var payload = stream.Position;

            // Eight bytes is the smallest APP1 length that holds its own two length bytes plus the
            // six-byte "Exif\0\0" header.
            if (marker == 0xE1 && length >= 8)
            {
                Span<byte> exif = stackalloc byte[6];

                if (stream.Read(exif) == 6 && exif.SequenceEqual("Exif\0\0"u8))
                {
                    // TIFF offsets are relative to the byte after this header, and every read
                    // is bound to this segment's payload.
                    return FromTiff(stream, payload + 6, limit: payload + length - 2);
                }
            }

            // Skips to the next marker whether or not the Exif header matched, so an APP1 segment
            // of another kind is passed over.
            stream.Position = payload + length - 2;
        }

        // The segment bound ran out without finding the index.
        inconclusive = true;
        return null;
    }

    // =====================================================================================
    // TIFF
    // =====================================================================================

    private static string? FromTiff(Stream stream, long origin, long? limit = null)
    {
        // Every read is bound to the limit and to the stream.
        var end = Math.Min(limit ?? stream.Length, stream.Length);

        var header = Read(stream, origin, 8, end);

        if (header is null)
        {
            return null;
        }

        // "II" marks little-endian and "MM" big-endian; the two helpers below read every later
        // field in this byte order.
        var little = header[0] == 'I';

        // 42 is the fixed TIFF magic that follows the byte-order mark.
        if (ReadUInt16(header.AsSpan(2)) != 42)
        {
            return null;
        }

        var exif = FindEntry(
            ReadUInt32(header.AsSpan(4)),
            ExifIfdTag);

        if (exif is null)
        {
            return null;
        }

        // Bytes 8 to 11 of an entry hold the value or offset field; here it is the sub-directory's
        // offset from the origin.
        var maker = FindEntry(ReadUInt32(exif.AsSpan(8)), InteropIfdTag);

        if (maker is null)
        {
            return null;
        }

        var value = FindEntry(ReadUInt32(maker.AsSpan(8)), InteropIndexTag);

        // Type 2 is ASCII, and a count of at most 4 means the text sits inline in the four value
        // bytes rather than at an offset.
        if (value is null || ReadUInt16(value.AsSpan(2)) != 2 || ReadUInt32(value.AsSpan(4)) > 4)
        {
            return null;
        }

        var text = Encoding.ASCII.GetString(value.AsSpan(8..12));
        var terminator = text.IndexOf('\0');

        // Stops at the first NUL, so padding such as "R98\0" reads as "R98".
        return terminator < 0 ? text : text[..terminator];

        byte[]? FindEntry(uint directory, ushort tag)
        {
            var count = Read(stream, origin + directory, 2, end);

            if (count is null)
            {
                return null;
            }

            // Each directory entry is 12 bytes, so a count of 3 reads 36 bytes starting just after
            // the 2-byte count.
            var entries = Read(
                stream,
                origin + directory + 2,
                ReadUInt16(count) * 12,
                end);

            if (entries is null)
            {
                return null;
            }

            for (var at = 0; at < entries.Length; at += 12)
            {
                var entry = entries.AsSpan(at, 12);

                if (ReadUInt16(entry) == tag)
                {
                    return entry.ToArray();
                }
            }

            return null;
        }

        ushort ReadUInt16(ReadOnlySpan<byte> bytes) =>
            little ? BinaryPrimitives.ReadUInt16LittleEndian(bytes) : BinaryPrimitives.ReadUInt16BigEndian(bytes);

        uint ReadUInt32(ReadOnlySpan<byte> bytes) =>
            little ? BinaryPrimitives.ReadUInt32LittleEndian(bytes) : BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    private static byte[]? Read(Stream stream, long at, int length, long end)
    {
        // Written as at > end - length so the check does not overflow when at is close to the
        // maximum value.
        if (at < 0 || length < 0 || at > end - length)
        {
            return null;
        }

        stream.Position = at;

        var bytes = new byte[length];
        var total = 0;

        while (total < length)
        {
            var read = stream.Read(bytes, total, length - total);

            // A zero-length read means the stream ended early; a short file then reads as having
            // no index instead of as partial data.
            if (read == 0)
            {
                return null;
            }

            total += read;
        }

        return bytes;
    }
}

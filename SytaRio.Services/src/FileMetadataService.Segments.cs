using SytaRio.Core.Models;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.MetadataBlocks;
using System.Buffers.Binary;
using System.Globalization;

namespace SytaRio.Services;

public sealed partial class FileMetadataService
{
    /// <summary>The largest payload one JPEG segment holds: its length field counts itself.</summary>
    private const int MaxJpegSegmentPayload = 0xFFFF - 2;

    /// <summary>The tag keys the updates edit.</summary>
    private static IReadOnlySet<string> EditedTagKeys(IReadOnlyList<FileMetadataFieldUpdate> updates)
    {
        return updates.Select(static update => update.Field.TagKey).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// An XMP date (yyyy-MM-dd with an optional time and zone) in the display form the other date
    /// fields use; the time zone is dropped and the clock time kept. Other text is returned as it is.
    /// </summary>
    private static string? FormatXmpDateTimeForDisplay(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var text = value.Trim();
        var time = text.IndexOf('T');
        var zone = time > 0 ? text.IndexOfAny(['Z', '+', '-'], time) : -1;
        var local = zone > 0 ? text[..zone] : text;
        string[] dateTimeFormats = ["yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm"];
        if (DateTime.TryParseExact(local, dateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
        {
            return dateTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        return DateTime.TryParseExact(local, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>The XMP packet as it is embedded (JPEG APP1, TIFF tag 700, WebP and PNG chunks).</summary>
    private static byte[] SerializeXmpApp1Packet(XmpProfile profile)
    {
        return profile.ToByteArray();
    }

    private static bool IsXmpApp1Segment(byte[] payload) =>
        JpegWrittenSegments.IsXmp(JpegWrittenSegments.App1, payload);

    private static bool IsExifApp1Segment(byte[] payload) =>
        JpegWrittenSegments.IsExif(JpegWrittenSegments.App1, payload);

    /// <summary>XMP APP1 segments for the profile; none when it is absent or empty.</summary>
    private static List<byte[]> BuildXmpApp1Segments(XmpProfile? xmpProfile)
    {
        var packet = xmpProfile?.ToByteArray();
        return packet is { Length: > 0 }
            ? BuildJpegSegments(JpegWrittenSegments.App1, JpegWrittenSegments.XmpApp1Header, packet)
            : [];
    }

    /// <summary>EXIF APP1 segments for the profile; none when it is absent or holds no values.</summary>
    private static List<byte[]> BuildExifApp1Segments(ExifProfile? exifProfile)
    {
        if (exifProfile == null || exifProfile.Values.Count == 0)
        {
            return [];
        }

        var tiff = exifProfile.ToByteArray();
        return tiff.Length > 0
            ? BuildJpegSegments(JpegWrittenSegments.App1, JpegWrittenSegments.ExifApp1Header, tiff)
            : [];
    }

    /// <summary>APP13 segments holding the Photoshop resources; none when there are no resources.</summary>
    private static List<byte[]> BuildPhotoshopApp13Segments(IEnumerable<PhotoshopResourceBlock> resources)
    {
        using var irb = new MemoryStream();
        foreach (var resource in resources)
        {
            WritePhotoshopResourceBlock(irb, resource);
        }

        return irb.Length > 0
            ? BuildJpegSegments(JpegWrittenSegments.App13, JpegWrittenSegments.PhotoshopApp13Header, irb.ToArray())
            : [];
    }

    /// <summary>
    /// Whole segments (marker, length, header, data): the data is split so that every segment,
    /// each opened by the header, stays within the segment length limit.
    /// </summary>
    private static List<byte[]> BuildJpegSegments(byte marker, byte[] header, byte[] data)
    {
        var chunk = MaxJpegSegmentPayload - header.Length;
        var segments = new List<byte[]>();
        for (var offset = 0; offset < data.Length; offset += chunk)
        {
            var count = Math.Min(chunk, data.Length - offset);
            var segment = new byte[4 + header.Length + count];
            segment[0] = JpegMarkerPrefix;
            segment[1] = marker;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2, 2), (ushort)(2 + header.Length + count));
            header.CopyTo(segment, 4);
            Buffer.BlockCopy(data, offset, segment, 4 + header.Length, count);
            segments.Add(segment);
        }

        return segments;
    }

    private static void WriteJpegSegments(Stream output, IEnumerable<byte[]> segments)
    {
        foreach (var segment in segments)
        {
            output.Write(segment, 0, segment.Length);
        }
    }

    /// <summary>
    /// One 8BIM resource: signature, id, the padded Pascal name (an empty one when none was kept),
    /// the data length and data, and the pad byte the resource carries.
    /// </summary>
    private static void WritePhotoshopResourceBlock(Stream output, PhotoshopResourceBlock resource)
    {
        Span<byte> number = stackalloc byte[4];
        output.Write("8BIM"u8);
        BinaryPrimitives.WriteUInt16BigEndian(number, resource.ResourceId);
        output.Write(number[..2]);
        if (resource.NameBytes.Length == 0)
        {
            output.Write([0, 0]);
        }
        else
        {
            output.Write(resource.NameBytes);
        }

        BinaryPrimitives.WriteUInt32BigEndian(number, (uint)resource.DataBytes.Length);
        output.Write(number);
        output.Write(resource.DataBytes);
        if (resource.HasDataPadding)
        {
            output.WriteByte(0);
        }
    }
}

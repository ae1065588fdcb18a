/*
 * Builds a TimelapseFrameDescriptor for one image file from metadata alone. Apart from a blank
 * path and cancellation, read failures come back as a descriptor carrying only ReadError, not as
 * exceptions. ProbeAsync rejects missing, video and astro files first. It then sends RAW files to
 * a LibRaw metadata snapshot on the thread pool and passes the remaining images through
 * RasterImage.IdentifyAsync. Describe turns that result into size, EXIF orientation, a colour
 * decision, camera model and capture time. ProfileDescription, ParseExifDate and
 * OrientationFromLibRawFlip are standalone helpers working on raw bytes and strings.
 */
using System.Buffers.Binary;
using System.Text;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.VisualIntelligence;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Reads one photograph's geometry, orientation, colour profile and capture data without decoding
/// its pixels.
///
/// This is metadata only – <see cref="RasterImage.IdentifyAsync"/> skips frame decoding entirely.
/// </summary>
public static class TimelapseFrameProbe
{
    /// <summary>
    /// Shared by every probe. Metadata is kept because orientation, the colour profile and the EXIF
    /// dates all come from it, and only the first frame is considered.
    /// </summary>
    private static readonly ImageDecodeOptions IdentifyOptions = new()
    {
        SkipMetadata = false,
        FrameLimit = 1,
    };

    /// <summary>Identifies a photograph, reporting (in the descriptor's <see cref="TimelapseFrameDescriptor.ReadError"/>) rather than throwing when the file cannot be read.</summary>
    public static async Task<TimelapseFrameDescriptor> ProbeAsync(string filePath, CancellationToken ct = default)
    {
        // A blank path throws, unlike every later failure, which is reported in the descriptor.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            return Error(filePath, "file not found");
        }

        // Video and astro paths are refused before the RAW check, so they never reach LibRaw.
        if (MediaFileSupport.IsVideoPath(filePath) || MediaFileSupport.IsAstroPath(filePath))
        {
            return Error(filePath, "not a photograph");
        }

        // RAW files are described from LibRaw's metadata, off the calling thread.
        if (RawImageDecoder.IsRawFile(filePath))
        {
            // The token only stops the work from being scheduled; ProbeRaw itself never observes
            // it.
            return await Task.Run(() => ProbeRaw(filePath), ct).ConfigureAwait(false);
        }

        try
        {
            var info = await RasterImage.IdentifyAsync(IdentifyOptions, filePath, ct).ConfigureAwait(false);
            return Describe(filePath, info);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of becoming a read error; any other failure, such as
            // a corrupt file, becomes ReadError with the exception's message.
            throw;
        }
        catch (Exception ex)
        {
            return Error(filePath, ex.Message);
        }
    }

    /// <summary>Builds a descriptor from a decoded file's effective metadata, keeping the colour profile's tags for the later conversion.</summary>
    private static TimelapseFrameDescriptor Describe(string filePath, RasterImageInfo info)
    {
        // The first frame's EXIF is the fallback when the image-level metadata has none.
        var frameMetadata = info.FrameMetadataCollection.Count > 0 ? info.FrameMetadataCollection[0] : null;
        var exif = info.Metadata.ExifProfile ?? frameMetadata?.ExifProfile;

        // A missing orientation tag yields 0 here, whereas the RAW path maps unknown flips to 1.
        var orientation = exif is not null && exif.TryGetValue(
            Imaging.Metadata.Profiles.Exif.ExifTag.Orientation, out var orientationValue)
                ? orientationValue.Value
                : 0;

        // The colour decision is made from the source's own profile.
        var colour = FrameColorDecision.For(filePath, info.Metadata, frameMetadata);

        // TakenAt prefers DateTimeOriginal and falls back to DateTime; SubsecTimeOriginal's
        // fraction is added in either case.
        return new TimelapseFrameDescriptor
        {
            FilePath = filePath,
            Width = info.Width,
            Height = info.Height,
            Orientation = orientation,
            ColorProfile = colour.Name,
            ColorProfileFingerprint = colour.Fingerprint,
            ColorProfileProblem = colour.Problem,
            ColorConversion = colour.Conversion,
            CameraModel = ExifString(exif, Imaging.Metadata.Profiles.Exif.ExifTag.Model),
            TakenAt = ParseExifDate(
                ExifString(exif, Imaging.Metadata.Profiles.Exif.ExifTag.DateTimeOriginal) ??
                ExifString(exif, Imaging.Metadata.Profiles.Exif.ExifTag.DateTime),
                ExifString(exif, Imaging.Metadata.Profiles.Exif.ExifTag.SubsecTimeOriginal)),
            IsRaw = false,
        };
    }

    /// <summary>A RAW's geometry and capture data, without entering its heavy library paths.</summary>
    private static TimelapseFrameDescriptor ProbeRaw(string filePath)
    {
        var meta = RawImageDecoder.GetMetadataSnapshot(filePath);
        // True when the snapshot is null or either dimension is null or not positive;
        // short-circuiting keeps meta.Height from being read on a null snapshot.
        if (meta?.Width is not > 0 || meta.Height is not > 0)
        {
            return Error(filePath, RawImageDecoder.IsLibRawAvailable ? "RAW file could not be read" : "LibRaw is not available");
        }

        // RAW frames all share the fingerprint "raw" and set no ColorConversion.
        return new TimelapseFrameDescriptor
        {
            FilePath = filePath,
            Width = meta.Width!.Value,
            Height = meta.Height!.Value,
            Orientation = OrientationFromLibRawFlip(meta.Flip),
            ColorProfile = "camera RAW",
            ColorProfileFingerprint = "raw",
            CameraModel = meta.Model?.Trim(),
            TakenAt = meta.TakenDate,
            IsRaw = true,
        };
    }

    /// <summary>The ICC profile's own description, for naming a space this does not convert.</summary>
    internal static string? ProfileDescription(ReadOnlySpan<byte> profile)
    {
        // 132 bytes is the 128-byte ICC header plus the four-byte tag count.
        if (profile.Length < 132)
        {
            return null;
        }

        var count = ReadUInt32(profile, 128);
        // The cap bounds the loop, and each entry is still checked against the profile length
        // below.
        if (count > 4096)
        {
            return null;
        }

        for (var i = 0u; i < count; i++)
        {
            var entry = 132 + (int)i * 12;
            if (entry + 12 > profile.Length)
            {
                return null;
            }

            // Only the first 'desc' entry is used; any failure after this point returns null
            // without trying later entries.
            if (!profile.Slice(entry, 4).SequenceEqual("desc"u8))
            {
                continue;
            }

            var tag = ReadUInt32(profile, entry + 4);
            var tagSize = ReadUInt32(profile, entry + 8);
            // Both values fit in int, so their uint sum cannot overflow; twelve bytes cover the
            // type signature, reserved field and length.
            if (tag > int.MaxValue || tagSize > int.MaxValue || tag + tagSize > profile.Length || tagSize < 12)
            {
                return null;
            }

            var data = profile.Slice((int)tag, (int)tagSize);
            // An ICC v2 text description: the ASCII count at byte 8 includes the terminator, so a
            // count of 5 over "sRGB\0" yields "sRGB".
            if (data.Slice(0, 4).SequenceEqual("desc"u8))
            {
                var length = ReadUInt32(data, 8);
                if (length == 0 || length > data.Length - 12)
                {
                    return null;
                }

                var text = data.Slice(12, (int)length);
                var zero = text.IndexOf((byte)0);
                if (zero >= 0)
                {
                    text = text[..zero];
                }

                return Encoding.ASCII.GetString(text);
            }

            // ICC v4's 'mluc' multi-localisation description: a record count, a record stride,
            // then records naming a language/country and a length/offset pair into the tag.
            if (data.Slice(0, 4).SequenceEqual("mluc"u8))
            {
                // 28 bytes covers the header, record count, stride and the first 12-byte record at
                // byte 16.
                if (data.Length < 28)
                {
                    return null;
                }

                var records = ReadUInt32(data, 8);
                var stride = ReadUInt32(data, 12);
                if (records == 0 || stride < 12 || 16L + stride > data.Length)
                {
                    return null;
                }

                // Only the first record is read; its length and offset point into the tag, and the
                // text is UTF-16 big-endian with trailing NULs trimmed.
                var length = ReadUInt32(data, 20);
                var offset = ReadUInt32(data, 24);
                if (length == 0 || offset + (ulong)length > (ulong)data.Length)
                {
                    return null;
                }

                return Encoding.BigEndianUnicode.GetString(data.Slice((int)offset, (int)length)).TrimEnd('\0');
            }

            // A 'desc' entry of any other type ends the search with no name.
            return null;
        }

        return null;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset, 4));

    /// <summary>EXIF's "yyyy:MM:dd HH:mm:ss" local time, plus DateTimeOriginal's fraction tag.</summary>
    internal static DateTime? ParseExifDate(string? value, string? subseconds)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Exact parse; the result has DateTimeKind.Unspecified because no style is applied.
        const string format = "yyyy:MM:dd HH:mm:ss";
        if (!DateTime.TryParseExact(value.Trim(), format, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(subseconds))
        {
            var digits = subseconds.Trim();
            // Requiring digits only keeps signs, exponents and separators out of the parse; "5"
            // adds 0.5 s and "05" adds 0.05 s.
            if (digits.Length > 0 && digits.All(char.IsDigit) &&
                double.TryParse("0." + digits, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var fraction))
            {
                parsed = parsed.AddSeconds(fraction);
            }
        }

        return parsed;
    }

    /// <summary>LibRaw's flip value as the EXIF orientation the sort buckets and transforms read.</summary>
    internal static int OrientationFromLibRawFlip(int flip) => flip switch
    {
        3 => 3,
        5 => 8,
        6 => 6,
        _ => 1,
    };

    /// <summary>
    /// Error descriptors set only the path and reason, leaving every other field at its default.
    /// </summary>
    private static TimelapseFrameDescriptor Error(string filePath, string reason) => new()
    {
        FilePath = filePath,
        ReadError = reason,
    };

    /// <summary>
    /// Returns the trimmed text, or null when there is no profile, the tag is absent or its value
    /// is null.
    /// </summary>
    private static string? ExifString(Imaging.Metadata.Profiles.Exif.ExifProfile? exif, Imaging.Metadata.Profiles.Exif.ExifTag<string> tag) =>
        exif is not null && exif.TryGetValue(tag, out var value) ? value.Value?.Trim() : null;
}

/*
 * Turns raw EXIF and GPS tag values into display text and writes user-entered text back into the
 * EXIF and IPTC profiles of a RasterImage. Each TryFormat helper returns false with an empty
 * string when it does not handle a tag key or value shape, so a caller can fall back to another
 * helper. Numeric tags go through TryGetExifIntegerValue before a code is looked up as a label.
 * The update path resolves a field's definition, clears the existing tag, then converts the text
 * and sets the new value. Date tags are respelled first. The normalize helpers rewrite repeated
 * EXIF tags and a fixed list of IPTC tags on whichever profiles are present.
 */
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using Microsoft.Extensions.Logging.Abstractions;

namespace SytaRio.Services;

/// <summary>
/// Loads grouped EXIF, GPS, and IPTC metadata for editor surfaces and persists
/// user edits back into the primary tag source with minimal profile rewrites.
/// </summary>
public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// Rounds whatever TryGetExifNumericValue yields to a whole number, with ties going away from
    /// zero, so 2.5 becomes 3 and -2.5 becomes -3.
    /// </summary>
    private static bool TryGetExifIntegerValue(object? value, out int numericValue)
    {
        if (TryGetExifNumericValue(value, out var decimalValue))
        {
            numericValue = (int)Math.Round(decimalValue, MidpointRounding.AwayFromZero);
            return true;
        }

        // On failure the out value is zero, which callers must not read as a real code, because
        // most label tables give 0 a meaning of its own.
        numericValue = 0;
        return false;
    }

    /// <summary>
    /// Formats <c>PhotographicSensitivity</c> EXIF values as decimal text.
    /// Arrays are emitted with their elements separated by a comma and a space.
    /// </summary>
    private static bool TryFormatIsoValue(object? value, out string formattedValue)
    {
        // A single numeric value is checked before the array cases. Math.Round here uses its
        // default ties-to-even mode, so 100.5 gives "100", unlike the away-from-zero rounding in
        // TryGetExifIntegerValue.
        if (TryGetExifNumericValue(value, out var decimalValue))
        {
            var rounded = Math.Round(decimalValue);
            formattedValue = rounded.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        // Reached only when the value is not a single number. Each array case needs at least one
        // element, so an empty array fails, and so does any other element type such as byte[]. For
        // example, new ushort[] { 100, 200 } yields "100, 200".
        switch (value)
        {
            case ushort[] ushortValues when ushortValues.Length > 0:
                formattedValue = string.Join(", ", ushortValues.Select(item => item.ToString(CultureInfo.InvariantCulture)));
                return true;
            case short[] shortValues when shortValues.Length > 0:
                formattedValue = string.Join(", ", shortValues.Select(item => item.ToString(CultureInfo.InvariantCulture)));
                return true;
            case uint[] uintValues when uintValues.Length > 0:
                formattedValue = string.Join(", ", uintValues.Select(item => item.ToString(CultureInfo.InvariantCulture)));
                return true;
            case int[] intValues when intValues.Length > 0:
                formattedValue = string.Join(", ", intValues.Select(item => item.ToString(CultureInfo.InvariantCulture)));
                return true;
        }

        formattedValue = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns a label only for the tag keys listed in the switch, matched case-sensitively. For a
    /// listed tag, a code with no label becomes its plain number and still counts as success, so
    /// Contrast 7 gives "7". A value that is not numeric fails before any lookup.
    /// </summary>
    private static bool TryFormatMappedExifValue(string tagKey, object? value, out string formattedValue)
    {
        if (!TryGetExifIntegerValue(value, out var numericValue))
        {
            formattedValue = string.Empty;
            return false;
        }

        var mapped = tagKey switch
        {
            "Orientation" => numericValue switch
            {
                1 => "Upper Left",
                2 => "Upper Right",
                3 => "Lower Right",
                4 => "Lower Left",
                5 => "Left Top",
                6 => "Right Top",
                7 => "Right Bottom",
                8 => "Left Bottom",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "ExposureProgram" => numericValue switch
            {
                0 => "Not defined",
                1 => "Manual",
                2 => "Normal program",
                3 => "Aperture priority",
                4 => "Shutter priority",
                5 => "Creative program",
                6 => "Action program",
                7 => "Portrait mode",
                8 => "Landscape mode",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "MeteringMode" => numericValue switch
            {
                0 => "Unknown",
                1 => "Average",
                2 => "Center-weighted average",
                3 => "Spot",
                4 => "Multi-spot",
                5 => "Pattern",
                6 => "Partial",
                255 => "Other",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "WhiteBalance" => numericValue switch
            {
                0 => "Auto white balance",
                1 => "Manual white balance",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "SceneCaptureType" => numericValue switch
            {
                0 => "Standard",
                1 => "Landscape",
                2 => "Portrait",
                3 => "Night scene",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "Contrast" => numericValue switch
            {
                0 => "Normal",
                1 => "Soft",
                2 => "Hard",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "Saturation" => numericValue switch
            {
                0 => "Normal",
                1 => "Low",
                2 => "High",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "Sharpness" => numericValue switch
            {
                0 => "Normal",
                1 => "Soft",
                2 => "Hard",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },

            // Additional number-to-text mappings. Unknown values fall back to
            // the plain number.
            "ColorSpace" => numericValue switch
            {
                1 => "sRGB",
                0xFFFF => "Uncalibrated",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "CustomRendered" => numericValue switch
            {
                0 => "Normal process",
                1 => "Custom process",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "ExposureMode" => numericValue switch
            {
                0 => "Auto exposure",
                1 => "Manual exposure",
                2 => "Auto bracket",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },

            // FileSource only has a single descriptive entry (DSC = 3);
            // unknown values fall through.
            "FileSource" => numericValue switch
            {
                3 => "DSC",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "GainControl" => numericValue switch
            {
                0 => "None",
                1 => "Low gain up",
                2 => "High gain up",
                3 => "Low gain down",
                4 => "High gain down",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "LightSource" => numericValue switch
            {
                0 => "unknown",
                1 => "Daylight",
                2 => "Fluorescent",
                3 => "Tungsten",
                4 => "Flash",
                9 => "Fine weather",
                10 => "Cloudy weather",
                11 => "Shade",
                12 => "Daylight fluorescent",
                13 => "Day white fluorescent",
                14 => "Cool white fluorescent",
                15 => "White fluorescent",
                17 => "Standard light A",
                18 => "Standard light B",
                19 => "Standard light C",
                20 => "D55",
                21 => "D65",
                22 => "D75",
                23 => "D50",
                24 => "ISO studio tungsten",
                255 => "Other",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "ResolutionUnit" => numericValue switch
            {
                2 => "inches",
                3 => "cm",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "SceneType" => numericValue switch
            {
                1 => "A directly photographed image",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "SensingMethod" => numericValue switch
            {
                1 => "Not defined",
                2 => "One-chip color area sensor",
                3 => "Two-chip color area sensor",
                4 => "Three-chip color area sensor",
                5 => "Color sequential area sensor",
                7 => "Trilinear sensor",
                8 => "Color sequential linear sensor",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },
            "SubjectDistanceRange" => numericValue switch
            {
                0 => "unknown",
                1 => "Macro",
                2 => "Close view",
                3 => "Distant view",
                _ => numericValue.ToString(CultureInfo.InvariantCulture)
            },

            "Flash" => FormatFlashValue(numericValue),

            _ => string.Empty
        };

        // Success is judged by non-empty text. Every labelled branch, every numeric fallback and
        // every FormatFlashValue result is non-empty, so only the unlisted-tag arm reports false.
        formattedValue = mapped;
        return formattedValue.Length > 0;
    }

    /// <summary>
    /// Handles only GPSLatitude, GPSLongitude and GPSTimestamp, matched by ordinal case-sensitive
    /// comparison, and only when the value is a Rational[] with at least three entries; any extra
    /// entries are ignored. A matching key with another value shape drops through to the shared
    /// failure result.
    /// </summary>
    private static bool TryFormatGpsArrayValue(string tagKey, object? value, out string formattedValue)
    {
        // GPS coordinate tags and GPSTimestamp arrive as three Rational values.
        // Coordinates use the decimal-plus-DMS display form.
        if (string.Equals(tagKey, "GPSLatitude", StringComparison.Ordinal) ||
            string.Equals(tagKey, "GPSLongitude", StringComparison.Ordinal))
        {
            if (value is Rational[] coordinate && coordinate.Length >= 3)
            {
                formattedValue = FormatGpsCoordinateDisplay(coordinate);
                return true;
            }
        }

        if (string.Equals(tagKey, "GPSTimestamp", StringComparison.Ordinal))
        {
            if (value is Rational[] timestamp && timestamp.Length >= 3)
            {
                // Hours and minutes are rounded to whole numbers and seconds keep up to two
                // decimals, with no zero padding, so rationals 14, 5 and 9.5 give "14:5:9.5". This
                // interpolation formats with the current culture.
                formattedValue = $"{timestamp[0].ToDouble():0}:{timestamp[1].ToDouble():0}:{timestamp[2].ToDouble():0.##}";
                return true;
            }
        }

        formattedValue = string.Empty;
        return false;
    }

    private static bool TryFormatVersionValue(string tagKey, object? value, out string formattedValue)
    {
        // ExifVersion and FlashpixVersion arrive as ASCII digit bytes
        // ("0231" for ExifVersion 2.31, "0100" for FlashpixVersion 1.00).
        // They are rendered with a single dot between the major and minor
        // digits (for example "2.31" / "1.00").
        if (string.Equals(tagKey, "ExifVersion", StringComparison.Ordinal) ||
            string.Equals(tagKey, "FlashpixVersion", StringComparison.Ordinal))
        {
            if (value is byte[] bytes && bytes.Length > 0)
            {
                // Bytes that are not ASCII digits are dropped before counting, so separators or
                // trailing zero bytes in the raw value do not change the result.
                var digits = new string(bytes
                    .Where(b => b >= (byte)'0' && b <= (byte)'9')
                    .Select(b => (char)b)
                    .ToArray());

                if (digits.Length >= 4)
                {
                    // Strip any leading zero from the major digit ("0231" -> "2.31").
                    var trimmed = digits.TrimStart('0');
                    // If stripping leaves fewer than three digits, the fallback below uses the
                    // second raw digit as the major part and the next two as the minor part. For
                    // example, "0010" trims to "10", fails this check and gives "0.10". With more
                    // than four digits, "02310" trims to "2310" and gives "2.31", ignoring the
                    // rest.
                    if (trimmed.Length >= 3)
                    {
                        formattedValue = $"{trimmed[..1]}.{trimmed.Substring(1, 2)}";
                        return true;
                    }

                    formattedValue = $"{digits[1]}.{digits.Substring(2, 2)}";
                    return true;
                }

                // Between one and three digits are returned as they are, so the bytes for "21"
                // give "21".
                if (digits.Length > 0)
                {
                    formattedValue = digits;
                    return true;
                }
            }
        }

        if (string.Equals(tagKey, "GPSVersionID", StringComparison.Ordinal))
        {
            // GPSVersionID is stored as single-byte unsigned integers and is
            // rendered in dotted text form.
            if (value is byte[] bytes && bytes.Length > 0)
            {
                formattedValue = string.Join(".", bytes.Select(b => b.ToString(CultureInfo.InvariantCulture)));
                return true;
            }
        }

        formattedValue = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns an empty string for NaN, infinity, zero or negative input, so callers must treat
    /// empty text as no value. Other input is rounded to one decimal, with ties away from zero.
    /// </summary>
    private static string FormatFNumber(double fNumber)
    {
        if (double.IsNaN(fNumber) || double.IsInfinity(fNumber) || fNumber <= 0)
        {
            return string.Empty;
        }

        var rounded = Math.Round(fNumber, 1, MidpointRounding.AwayFromZero);
        // A whole result is printed without a decimal point and any other result keeps one
        // decimal. For example, 7.96 rounds to 8.0 and prints "f/8", while 2.83 prints "f/2.8".
        var text = Math.Abs(rounded - Math.Round(rounded)) < 0.05
            ? Math.Round(rounded).ToString("0", CultureInfo.InvariantCulture)
            : rounded.ToString("0.#", CultureInfo.InvariantCulture);
        return "f/" + text;
    }

    /// <summary>
    /// Converts an APEX aperture value (Av) to the conventional f-number text.
    /// The APEX relationship is <c>f-number = 2^(Av / 2)</c>.
    /// </summary>
    private static string FormatApexAperture(double apexValue)
    {
        // Av 3 gives 2^1.5, about 2.828, which prints as "f/2.8", and Av 0 gives 1, which prints
        // as "f/1". A result of zero or infinity comes back empty from FormatFNumber.
        return FormatFNumber(Math.Pow(2d, apexValue / 2d));
    }

    /// <summary>
    /// Converts an APEX shutter speed (Tv) to exposure time text via
    /// <c>2^(-Tv)</c> seconds.
    /// </summary>
    private static string FormatApexShutterSpeed(double apexValue)
    {
        // Tv 6 gives 2^-6 = 0.015625 seconds. A very large Tv underflows to zero and a very
        // negative one overflows to infinity; both return empty text instead of reaching
        // FormatExposureTime.
        var seconds = Math.Pow(2d, -apexValue);
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
        {
            return string.Empty;
        }

        // The seconds value is narrowed to float for FormatExposureTime.
        return FormatExposureTime((float)seconds);
    }

    /// <summary>
    /// Renders the Flash tag: zero is "No Flash", values with the fired bit
    /// set are "Flash fired", and any other value is shown as its number.
    /// </summary>
    private static string FormatFlashValue(int flashValue)
    {
        if (flashValue == 0)
        {
            return "No Flash";
        }

        // Only bit 0 decides "Flash fired" and every other bit is ignored. So 16, with only bit 4
        // set, prints "16", while 25, with bits 0, 3 and 4 set, prints "Flash fired".
        if ((flashValue & 0x0001) == 0)
        {
            return flashValue.ToString(CultureInfo.InvariantCulture);
        }

        return "Flash fired";
    }

    /// <summary>
    /// Prints the three rationals as they stand, with degrees and minutes rounded to whole numbers
    /// and the current culture used for formatting. Unlike FormatGpsCoordinateDisplay, it takes no
    /// absolute values and does not carry minutes or seconds of 60 or more into the next unit.
    /// </summary>
    private static string FormatGpsCoordinate(Rational[] coordinate)
    {
        var degrees = coordinate[0].ToDouble();
        var minutes = coordinate[1].ToDouble();
        var seconds = coordinate[2].ToDouble();
        return $"{degrees:0}° {minutes:0}' {seconds:0.##}\"";
    }

    /// <summary>
    /// Renders GPSLatitude / GPSLongitude rationals as the decimal number
    /// followed by the degree/minute/second split, for example
    /// <c>57.649111 (57° 38' 56.8")</c>.
    /// </summary>
    private static string FormatGpsCoordinateDisplay(Rational[] coordinate)
    {
        // GPS rationals can carry a negative sign in the raw value;
        // the magnitude is displayed and the hemisphere is shown separately.
        var degrees = Math.Abs(coordinate[0].ToDouble());
        var minutes = Math.Abs(coordinate[1].ToDouble());
        var seconds = Math.Abs(coordinate[2].ToDouble());
        // The parts are first folded into one decimal-degree value, so values that are out of
        // range are carried over. For example, 57, 90 and 30 give 58.508333, which is then split
        // back into 58° 30' 30".
        var decimalValue = degrees + (minutes / 60d) + (seconds / 3600d);

        // Degrees and minutes are floored rather than rounded, so the seconds before formatting
        // stay between 0 and just under 60.
        var degreesInt = Math.Floor(decimalValue);
        var remainder = (decimalValue - degreesInt) * 60d;
        var minutesInt = Math.Floor(remainder);
        var secondsDecimal = (remainder - minutesInt) * 60d;

        // The decimal form keeps up to six decimals and drops trailing zeros, so 10, 0 and 0 print
        // as "10 (10° 0' 0")".
        var gpsNumber = decimalValue.ToString("0.######", CultureInfo.InvariantCulture);
        var degreesText = degreesInt.ToString("0", CultureInfo.InvariantCulture);
        var minutesText = minutesInt.ToString("0", CultureInfo.InvariantCulture);
        var secondsText = secondsDecimal.ToString("0.##", CultureInfo.InvariantCulture);
        return $"{gpsNumber} ({degreesText}° {minutesText}' {secondsText}\")";
    }

    /// <summary>
    /// Attaches a new EXIF profile when the image has none, even before the definition lookup, then
    /// throws if the tag key has no definition. Blank or whitespace-only text removes the tag and
    /// stops there.
    /// </summary>
    private static void UpdateExifField(RasterImage image, FileMetadataField field, string? newValue)
    {
        image.Metadata.ExifProfile ??= new ExifProfile();
        var profile = image.Metadata.ExifProfile;

        var definition = FindExifDefinition(field.TagKey) ??
            throw new InvalidOperationException($"The EXIF field '{field.DisplayName}' is not recognized.");

        if (string.IsNullOrWhiteSpace(newValue))
        {
            profile.RemoveValue((ExifTag)definition.Tag);
            return;
        }

        // The existing tag is removed before the text is converted. If ExifDateSpelling or
        // ConvertStringToType throws, this image is left without the tag.
        profile.RemoveValue((ExifTag)definition.Tag);

        // Date tags are respelled first, then the text is converted to the definition's value
        // type, and the resulting object is set under the definition's tag.
        var rawValue = ConvertStringToType(
            ExifDateSpelling(field.TagKey, newValue, field.DisplayName),
            definition.ValueType,
            field.DisplayName);
        InvokeExifSetValue(profile, definition.Tag, rawValue);
    }

    /// <summary>
    /// EXIF temporal fields use the <c>"yyyy:MM:dd HH:mm:ss"</c> spelling
    /// (or <c>"yyyy:MM:dd"</c> for date-only tags). Accepted date input is
    /// re-formatted to that canonical spelling before it is written.
    /// </summary>
    private static string ExifDateSpelling(string tagKey, string value, string displayName)
    {
        // Full date-time tags (DateTime, DateTimeOriginal, DateTimeDigitized)
        // need both <c>yyyy:MM:dd</c> AND <c>HH:mm:ss</c>; GPSDateStamp
        // only keeps the date portion.
        string? preferredFormat = tagKey switch
        {
            "DateTime" or "DateTimeOriginal" or "DateTimeDigitized" => "yyyy:MM:dd HH:mm:ss",
            "GPSDateStamp" => "yyyy:MM:dd",
            _ => null
        };

        // Only the three date-time tags and GPSDateStamp are parsed, and any other tag's text is
        // passed through unchanged.
        if (preferredFormat is null)
        {
            return value;
        }

        // For a date tag, text rejected by TryParseAcceptedDate throws. Accepted text is rewritten
        // in the format chosen above, so GPSDateStamp drops any time part.
        if (!TryParseAcceptedDate(value, out var parsed))
        {
            throw new InvalidOperationException($"The EXIF field '{displayName}' expects a date.");
        }

        // In .NET custom date formats ':' stands for the culture's time separator, so the
        // invariant culture is what keeps it a literal colon.
        return parsed.ToString(preferredFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Attaches an IPTC profile if the image has none, then finds the definition by exact,
    /// case-sensitive key and throws if none matches. Blank text removes every tag in the
    /// definition. After that, date-time fields, list fields and single-value fields take separate
    /// paths.
    /// </summary>
    private static void UpdateIptcField(RasterImage image, FileMetadataField field, string? newValue)
    {
        image.Metadata.IptcProfile ??= new IptcProfile();
        var profile = image.Metadata.IptcProfile;

        var definition = IptcDefinitions.FirstOrDefault(item => string.Equals(item.Key, field.TagKey, StringComparison.Ordinal)) ??
            throw new InvalidOperationException($"The IPTC field '{field.DisplayName}' is not recognized.");

        if (string.IsNullOrWhiteSpace(newValue))
        {
            foreach (var tag in definition.Tags)
            {
                profile.RemoveValue(tag);
            }
            return;
        }

        if (definition.Key is "CreatedDateTime" or "ReleaseDateTime")
        {
            // The trimmed text must match one of the three patterns, and each includes a time, so
            // a date on its own throws. The date goes to the first tag as yyyyMMdd and, when the
            // definition has a second tag, the time goes there as HHmmss.
            if (!DateTime.TryParseExact(
                    newValue.Trim(),
                    ["dd.MM.yyyy HH:mm:ss", "yyyyMMdd HHmmss", "yyyy-MM-dd HH:mm:ss"],
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsed))
            {
                throw new InvalidOperationException($"The IPTC field '{field.DisplayName}' expects date and time.");
            }

            // Only the tags written here are cleared, so any tag past the second in the definition
            // keeps its old value on this path.
            profile.RemoveValue(definition.Tags[0]);
            profile.SetValue(definition.Tags[0], parsed.ToString("yyyyMMdd", CultureInfo.InvariantCulture), true);

            if (definition.Tags.Length > 1)
            {
                profile.RemoveValue(definition.Tags[1]);
                profile.SetValue(definition.Tags[1], parsed.ToString("HHmmss", CultureInfo.InvariantCulture), true);
            }
            return;
        }

        // Keywords use their own splitter. Other list fields split on ';', trim each entry, drop
        // empty ones and remove exact duplicates, so "a; a;b" becomes "a" and "b". Single-value
        // fields keep the trimmed text as one entry.
        var values = definition.Key == "Keywords"
            ? SplitKeywordText(newValue).ToList()
            : definition.Key is "SubjectReference" or "SupplementalCategories"
                ? newValue
                    .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.Ordinal)
                    .ToList()
                : new List<string> { newValue.Trim() };

        // Every tag of the definition is cleared before writing, so the new list replaces the old
        // one rather than adding to it. The Distinct step is ordinal, so "A;a" keeps both entries.
        foreach (var tag in definition.Tags)
        {
            profile.RemoveValue(tag);
        }

        // Only the list paths can produce no entries, because single-value text is already known
        // to contain non-whitespace. For example, ";;" in SupplementalCategories clears the field
        // and writes nothing.
        if (values.Count == 0)
        {
            return;
        }

        var isStringList = definition.Key is "Keywords" or "SubjectReference" or "SupplementalCategories";
        foreach (var value in values)
        {
            // Every entry goes to the definition's first tag. The third argument is false for the
            // three list fields and true for single-value fields.
            profile.SetValue(definition.Tags[0], value, !isStringList);
        }
    }

    private static void NormalizeMetadataProfiles(RasterImage image)
    {
        // EXIF is normalized before IPTC, and each pass returns at once when its profile is null.
        NormalizeExifProfile(image.Metadata.ExifProfile);
        NormalizeIptcProfile(image.Metadata.IptcProfile);
    }

    private static void NormalizeExifProfile(ExifProfile? profile)
    {
        if (profile is null)
        {
            return;
        }

        // Values are grouped by the text of their tag and materialized with ToList before the
        // loop, because the loop removes and re-adds values in the same profile it reads.
        var duplicateGroups = profile.Values
            .GroupBy(value => value.Tag.ToString(), StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .ToList();

        foreach (var group in duplicateGroups)
        {
            // The last entry of each repeated tag supplies the value that is set back. A tag for
            // which TryGetExifTagValueType fails is skipped and keeps its duplicates.
            var last = group.Last();
            if (!TryGetExifTagValueType(last.Tag, out _))
            {
                continue;
            }

            profile.RemoveValue(last.Tag);
            InvokeExifSetValue(profile, last.Tag, GetExifRawValue(last));
        }
    }

    private static void NormalizeIptcProfile(IptcProfile? profile)
    {
        if (profile is null)
        {
            return;
        }

        // Each tag in NormalizedIptcTags is passed to RewriteNormalizedIptcTagValues in list
        // order.
        foreach (var tag in NormalizedIptcTags)
        {
            RewriteNormalizedIptcTagValues(profile, tag);
        }
    }

    /// <summary>
    /// Unwraps Nullable&lt;T&gt; first, so int? is treated as int, then tries one branch per
    /// supported type. Numbers are parsed with the invariant culture, but DateTime and
    /// DateTimeOffset use the current culture. A parse error is rethrown as
    /// InvalidOperationException that names the field and keeps the original as its inner
    /// exception. A type with no branch throws after the try block, so that message is not wrapped.
    /// </summary>
    private static object? ConvertStringToType(string rawValue, Type targetType, string displayName)
    {
        var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;

        try
        {
            if (underlying == typeof(string))
            {
                return rawValue;
            }

            if (underlying == typeof(Number))
            {
                // Number is built from uint.Parse, so text such as "-1" or "2.5" fails, and so
                // does anything above 4294967295.
                return (Number)uint.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(Rational))
            {
                return ParseRational(rawValue);
            }

            if (underlying == typeof(SignedRational))
            {
                return ParseSignedRational(rawValue);
            }

            if (underlying == typeof(byte))
            {
                // Integer styles allow leading and trailing white space and a leading sign.
                // Out-of-range text, such as "300" for byte, raises an overflow that is wrapped
                // below.
                return byte.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(sbyte))
            {
                return sbyte.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(short))
            {
                return short.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(ushort))
            {
                return ushort.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(int))
            {
                return int.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(uint))
            {
                return uint.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(long))
            {
                return long.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(ulong))
            {
                return ulong.Parse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(float))
            {
                // Float styles together with thousands separators accept "1,234.5" as 1234.5 and
                // also accept exponent forms such as "1e3"; the double and decimal branches below
                // behave the same way.
                return float.Parse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(double))
            {
                return double.Parse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(decimal))
            {
                return decimal.Parse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            }

            if (underlying == typeof(bool))
            {
                // bool.Parse accepts "true" or "false" in any letter case.
                return bool.Parse(rawValue);
            }

            if (underlying == typeof(DateTime))
            {
                return DateTime.Parse(rawValue, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces);
            }

            if (underlying == typeof(DateTimeOffset))
            {
                return DateTimeOffset.Parse(rawValue, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces);
            }

            if (underlying.IsEnum)
            {
                // Names are matched ignoring case, and Enum.Parse also accepts numeric text and
                // comma-separated names.
                return Enum.Parse(underlying, rawValue, ignoreCase: true);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"The value '{rawValue}' is not valid for '{displayName}'.", ex);
        }

        throw new InvalidOperationException($"The field '{displayName}' uses unsupported type '{underlying.Name}'.");
    }
}

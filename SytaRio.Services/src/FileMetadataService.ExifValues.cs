/*
 * Turns EXIF data into display text from three sources: a raw decoder snapshot, typed EXIF values
 * read from the metadata profile, and strings kept in storage. Snapshot fields become a tag-keyed
 * override map. Typed values are read by reflection and passed to FormatValue, which tries
 * tag-specific formatting, then hex array formatting, then plain invariant-culture text. Stored
 * strings are split back into arrays, with or without "…array [" prefixes, using decimal or hex
 * tokens, and then formatted for their field definition. Every member is static and keeps no
 * state, and all number and date text uses the invariant culture.
 */
using System.Globalization;
using System.Reflection;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging;
using RawImageDecoder = SytaRio.Services.RawImageDecoder;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// Builds a map from EXIF tag name to display text, with ordinal keys. A null snapshot gives an
    /// empty map. Several tags get the same value: DateTime and DateTimeOriginal, both ISO tags,
    /// both shutter tags and both aperture tags. For example, an IsoSpeed of 99.6 is rounded by
    /// Math.Round to 100 and stored as "100" under both ISO keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildRawExifOverrides(RawImageDecoder.RawMetadataSnapshot? snapshot)
    {
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        if (snapshot == null)
        {
            return overrides;
        }

        AddRawValue(overrides, "Make", snapshot.Make);
        AddRawValue(overrides, "Model", snapshot.Model);
        AddRawValue(overrides, "Software", snapshot.Software);
        AddRawValue(overrides, "ImageDescription", snapshot.Description);
        AddRawValue(overrides, "Artist", snapshot.Artist);
        // Uses the colon-separated EXIF pattern, which is the first pattern
        // TryFormatDateTimeTagValue accepts, so these strings can be reformatted for display
        // later.
        AddRawValue(overrides, "DateTimeOriginal", snapshot.TakenDate?.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddRawValue(overrides, "DateTime", snapshot.TakenDate?.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture));
        // Math.Round uses banker's rounding, so a speed of 100.5 becomes "100", not "101".
        AddRawValue(overrides, "ISOSpeedRatings", snapshot.IsoSpeed.HasValue ? Math.Round(snapshot.IsoSpeed.Value).ToString(CultureInfo.InvariantCulture) : null);
        AddRawValue(overrides, "PhotographicSensitivity", snapshot.IsoSpeed.HasValue ? Math.Round(snapshot.IsoSpeed.Value).ToString(CultureInfo.InvariantCulture) : null);
        // FormatExposureTime returns an empty string for a zero or negative shutter time, and
        // AddRawValue then leaves the key out.
        AddRawValue(overrides, "ExposureTime", snapshot.Shutter.HasValue ? FormatExposureTime(snapshot.Shutter.Value) : null);
        AddRawValue(overrides, "ShutterSpeedValue", snapshot.Shutter.HasValue ? FormatExposureTime(snapshot.Shutter.Value) : null);
        AddRawValue(overrides, "FNumber", snapshot.Aperture.HasValue ? FormatFNumber(snapshot.Aperture.Value) : null);
        AddRawValue(overrides, "ApertureValue", snapshot.Aperture.HasValue ? FormatFNumber(snapshot.Aperture.Value) : null);
        // The "0.##" pattern drops trailing zeros, so 35.5 gives "35.5 mm" and 50 gives "50 mm".
        AddRawValue(overrides, "FocalLength", snapshot.FocalLength.HasValue ? snapshot.FocalLength.Value.ToString("0.##", CultureInfo.InvariantCulture) + " mm" : null);
        // An orientation is added only when the flip maps to a number and TryFormatMappedExifValue
        // can format it. Flip 0 maps to null, so no Orientation key is written.
        AddRawValue(overrides, "Orientation", MapRawFlipToExifOrientation(snapshot.Flip) is int orientation && TryFormatMappedExifValue(nameof(ExifTag.Orientation), orientation, out var displayValue) ? displayValue : null);

        return overrides;
    }

    /// <summary>
    /// Null, empty and whitespace-only values are skipped, so a missing snapshot field never adds a
    /// blank entry. A non-blank value for an existing key replaces the old one through the indexer.
    /// </summary>
    private static void AddRawValue(IDictionary<string, string> target, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[key] = value;
        }
    }

    /// <summary>
    /// Falls back to the raw tag key when ExifDisplayNames has no entry for it.
    /// </summary>
    private static string GetExifDisplayName(string tagKey)
    {
        return ExifDisplayNames.TryGetValue(tagKey, out var displayName) ? displayName : tagKey;
    }

    /// <summary>
    /// The ordinal "GPS" prefix check comes first, so every key that starts with "GPS" is grouped
    /// as GPS. Keys in the fixed list go under "Camera Info", and any other key goes under
    /// "Miscellaneous".
    /// </summary>
    private static string GetExifGroupName(string tagKey)
    {
        return tagKey switch
        {
            _ when tagKey.StartsWith("GPS", StringComparison.Ordinal) => "GPS",
            "ExposureTime" or "WhiteBalance" or "MeteringMode" or "FNumber" or "ISOSpeedRatings" or "SensitivityType" or "ExposureProgram" or "SubjectDistance" or "StandardOutputSensitivity" or "RecommendedExposureIndex" or "ISOSpeed" or "Contrast" or "LensMake" or "Software" or "DateTime" or "ISOSpeedLatitudeyyy" or "ISOSpeedLatitudezzz" or "ExposureBiasValue" or "LensSpecification" or "DateTimeDigitized" or "FocalLength" or "Orientation" or "UserComment" or "FileComment" or "Flash" or "Model" or "SubjectDistanceRange" or "FocalLengthIn35mmFilm" or "SceneCaptureType" or "BodySerialNumber" or "LensSerialNumber" or "DateTimeOriginal" or "ImageDescription" or "Saturation" or "Sharpness" or "OwnerName" or "LensModel" or "FlashBias" or "Copyright" or "Make" or "Artist"
                => "Camera Info",
            _ => "Miscellaneous"
        };
    }

    /// <summary>
    /// Zero or negative times return an empty string. Times of one second or more print as
    /// decimals, so 2.5 gives "2.5 s". Shorter times print as one over the rounded reciprocal:
    /// 0.004 gives 250, which prints "1/250 s". Because Math.Round rounds half to even, 0.4 s
    /// (reciprocal 2.5) prints "1/2 s".
    /// </summary>
    private static string FormatExposureTime(float shutterSeconds)
    {
        if (shutterSeconds <= 0f)
        {
            return "";
        }

        if (shutterSeconds >= 1f)
        {
            return shutterSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s";
        }

        var reciprocal = Math.Round(1d / shutterSeconds);
        return reciprocal <= 0
            ? shutterSeconds.ToString("0.########", CultureInfo.InvariantCulture) + " s"
            : "1/" + reciprocal.ToString(CultureInfo.InvariantCulture) + " s";
    }

    /// <summary>
    /// Flip 3 maps to orientation 3, 5 to 8 and 6 to 6. Flip 0 gives null, meaning no orientation.
    /// Any other flip value maps to 1.
    /// </summary>
    private static int? MapRawFlipToExifOrientation(int flip)
    {
        return flip switch
        {
            3 => 3,
            5 => 8,
            6 => 6,
            0 => null,
            _ => 1,
        };
    }

    /// <summary>
    /// Returns null when the value's runtime type has no readable Value property.
    /// </summary>
    private static object? GetExifRawValue(IExifValue value)
    {
        return GetExifValueProperty(value.GetType())?.GetValue(value);
    }

    /// <summary>
    /// Looks first for a public instance property named "Value". If there is none, it uses the
    /// Value property of the first generic IExifValue&lt;&gt; interface the type implements, which
    /// covers types that expose it only through that interface.
    /// </summary>
    private static PropertyInfo? GetExifValueProperty(Type valueType)
    {
        return valueType.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance)
            ?? valueType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IExifValue<>))?.GetProperty("Value");
    }

    /// <summary>
    /// Array types are never editable, whatever their element type. Nullable wrappers are removed
    /// first, so int? passes the same check as int. Besides the listed scalar and EXIF number
    /// types, any enum is also accepted.
    /// </summary>
    private static bool IsEditableValueType(Type valueType)
    {
        if (valueType.IsArray)
        {
            return false;
        }

        var underlyingType = Nullable.GetUnderlyingType(valueType) ?? valueType;
        return underlyingType == typeof(string) || underlyingType == typeof(Number) || underlyingType == typeof(Rational) || underlyingType == typeof(SignedRational)
            || underlyingType == typeof(byte) || underlyingType == typeof(sbyte) || underlyingType == typeof(short) || underlyingType == typeof(ushort)
            || underlyingType == typeof(int) || underlyingType == typeof(uint) || underlyingType == typeof(long) || underlyingType == typeof(ulong)
            || underlyingType == typeof(float) || underlyingType == typeof(double) || underlyingType == typeof(decimal) || underlyingType == typeof(bool)
            || underlyingType == typeof(DateTime) || underlyingType == typeof(DateTimeOffset)
            || underlyingType.IsEnum;
    }

    /// <summary>
    /// Array names are built by recursion on the element type, and nullables are unwrapped. For
    /// example, ushort[] gives "UInt16[]" and int? gives "Int32".
    /// </summary>
    private static string GetFriendlyTypeName(Type valueType)
    {
        if (valueType.IsArray)
        {
            return GetFriendlyTypeName(valueType.GetElementType() ?? typeof(object)) + "[]";
        }

        return (Nullable.GetUnderlyingType(valueType) ?? valueType).Name;
    }

    /// <summary>
    /// The order matters: tag-specific formatting must run before the generic array formatting, so
    /// arrays such as GPS coordinates or version bytes get their special form. A null value that no
    /// formatter handles ends as an empty string through Convert.ToString.
    /// </summary>
    private static string FormatValue(string tagKey, object? value)
    {
        if (TryFormatSpecialExifValue(tagKey, value, out var formattedValue))
        {
            return formattedValue;
        }

        if (TryFormatArrayValue(value, out formattedValue))
        {
            return formattedValue;
        }

        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Integer arrays print as hex, padded to the width of their element type. Signed elements are
    /// first cast to the unsigned type of the same size, so short -1 prints "FFFF" and byte[] {1,
    /// 255} prints "[01,FF]". The typed cases must come before the general Array case, which prints
    /// any other array in decimal or plain text and skips null items.
    /// </summary>
    private static bool TryFormatArrayValue(object? value, out string formattedValue)
    {
        switch (value)
        {
            case byte[] bytes:
                formattedValue = "[" + string.Join(",", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))) + "]";
                return true;
            case sbyte[] sbytes:
                formattedValue = "[" + string.Join(",", sbytes.Select(b => ((byte)b).ToString("X2", CultureInfo.InvariantCulture))) + "]";
                return true;
            case ushort[] words:
                formattedValue = "[" + string.Join(",", words.Select(w => w.ToString("X4", CultureInfo.InvariantCulture))) + "]";
                return true;
            case short[] shorts:
                formattedValue = "[" + string.Join(",", shorts.Select(w => ((ushort)w).ToString("X4", CultureInfo.InvariantCulture))) + "]";
                return true;
            case uint[] dwords:
                formattedValue = "[" + string.Join(",", dwords.Select(d => d.ToString("X8", CultureInfo.InvariantCulture))) + "]";
                return true;
            case int[] ints:
                formattedValue = "[" + string.Join(",", ints.Select(i => ((uint)i).ToString("X8", CultureInfo.InvariantCulture))) + "]";
                return true;
            case ulong[] qwords:
                formattedValue = "[" + string.Join(",", qwords.Select(q => q.ToString("X16", CultureInfo.InvariantCulture))) + "]";
                return true;
            case long[] longs:
                formattedValue = "[" + string.Join(",", longs.Select(l => ((ulong)l).ToString("X16", CultureInfo.InvariantCulture))) + "]";
                return true;
            case Array array:
                var items = new List<string>();
                foreach (var item in array)
                {
                    if (item != null)
                    {
                        items.Add(Convert.ToString(item, CultureInfo.InvariantCulture) ?? string.Empty);
                    }
                }
                formattedValue = "[" + string.Join(",", items) + "]";
                return true;
            default:
                formattedValue = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Wraps TryParseStoredNumbers with the byte token parser. It returns false for empty input or
    /// any bad token.
    /// </summary>
    private static bool TryParseStoredByteArray(string storedValue, out byte[] values)
    {
        return TryParseStoredNumbers(storedValue, TryParseByteToken, out values);
    }

    /// <summary>
    /// Same as the byte wrapper, but each token must fit an unsigned 16-bit value.
    /// </summary>
    private static bool TryParseStoredUnsignedShortArray(string storedValue, out ushort[] values)
    {
        return TryParseStoredNumbers(storedValue, TryParseUInt16Token, out values);
    }

    /// <summary>
    /// Same pattern, but hex tokens wider than int.MaxValue wrap to negative values.
    /// </summary>
    private static bool TryParseStoredIntArray(string storedValue, out int[] values)
    {
        return TryParseStoredNumbers(storedValue, TryParseInt32Token, out values);
    }

    /// <summary>
    /// Uses the same prefix removal and comma or semicolon splitting as TryParseStoredNumbers, but
    /// parses each token with TryParseRational. It is all or nothing: one bad token, or no tokens
    /// at all, gives false and an empty array.
    /// </summary>
    private static bool TryParseStoredRationalArray(string storedValue, out Rational[] values)
    {
        var normalized = NormalizeStoredArrayValue(storedValue);
        var tokens = normalized.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            values = [];
            return false;
        }

        var result = new List<Rational>(tokens.Length);
        foreach (var token in tokens)
        {
            if (!TryParseRational(token, out var rational))
            {
                values = [];
                return false;
            }

            result.Add(rational);
        }

        values = [.. result];
        return true;
    }

    /// <summary>
    /// Writes arrays as bare decimal comma lists, with no brackets and no hex. For example, byte[]
    /// {1, 255} is stored as "1,255", and the token parsers read it back by trying decimal first.
    /// Null items are skipped, and a null value gives an empty string.
    /// </summary>
    private static string FormatStorageValue(object? value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        if (value is Array array)
        {
            var items = new List<string>();
            foreach (var item in array)
            {
                if (item != null)
                {
                    items.Add(Convert.ToString(item, CultureInfo.InvariantCulture) ?? string.Empty);
                }
            }

            return string.Join(",", items);
        }

        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Shared parser for stored number arrays. It removes the type prefix and the closing bracket,
    /// splits on commas or semicolons, and drops empty tokens after trimming. The style argument it
    /// passes is ignored by the token parsers shown, which choose their own styles.
    /// </summary>
    private static bool TryParseStoredNumbers<T>(string storedValue, TryParseDelegate<T> tryParse, out T[] values)
    {
        var normalized = NormalizeStoredArrayValue(storedValue);
        var tokens = normalized.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            values = [];
            return false;
        }

        var result = new List<T>(tokens.Length);
        foreach (var token in tokens)
        {
            // One failed token rejects the whole array, so the caller never gets a partial result.
            if (!tryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                values = [];
                return false;
            }

            result.Add(value);
        }

        values = [.. result];
        return true;
    }

    /// <summary>
    /// Removes type prefixes anywhere in the text, not only at the start, then trims and removes
    /// trailing ']'. "array [" is removed last so that longer prefixes such as "bytearray [" don't
    /// leave a type word behind. For example, "wordarray [1,2]" becomes "1,2".
    /// </summary>
    private static string NormalizeStoredArrayValue(string storedValue)
    {
        return storedValue
            .Replace("bytearray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("sbytearray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("wordarray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("shortarray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("dwordarray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("intarray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("qwordarray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("longarray [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("array [", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim()
            .TrimEnd(']');
    }

    /// <summary>
    /// Tries decimal before hex, so "10" reads as ten, while "FF", which is not decimal, reads as
    /// 255.
    /// </summary>
    private static bool TryParseByteToken(string s, NumberStyles style, IFormatProvider provider, out byte result)
    {
        return byte.TryParse(s, NumberStyles.Integer, provider, out result)
            || byte.TryParse(s, NumberStyles.HexNumber, provider, out result);
    }

    /// <summary>
    /// Uses the same decimal-then-hex order as the byte parser, within 0 to 65535.
    /// </summary>
    private static bool TryParseUInt16Token(string s, NumberStyles style, IFormatProvider provider, out ushort result)
    {
        return ushort.TryParse(s, NumberStyles.Integer, provider, out result)
            || ushort.TryParse(s, NumberStyles.HexNumber, provider, out result);
    }

    /// <summary>
    /// Decimal accepts a sign. Hex is parsed as uint so that eight-digit values fit, then
    /// reinterpreted as int.
    /// </summary>
    private static bool TryParseInt32Token(string s, NumberStyles style, IFormatProvider provider, out int result)
    {
        if (int.TryParse(s, NumberStyles.Integer, provider, out result))
        {
            return true;
        }

        if (uint.TryParse(s, NumberStyles.HexNumber, provider, out var unsignedValue))
        {
            // The unchecked cast wraps values above int.MaxValue, so "FFFFFFFF" becomes -1.
            result = unsignedValue > int.MaxValue ? unchecked((int)unsignedValue) : (int)unsignedValue;
            return true;
        }

        result = 0;
        return false;
    }

    /// <summary>
    /// Blank text gives an empty string. Tag-specific stored formats win next. Tags not in
    /// SpecialDisplayExifTags are shown as stored, with only arrays reformatted. Special tags are
    /// converted to their value type and run through FormatValue, and the stored text is kept if
    /// conversion yields null.
    /// </summary>
    private static string FormatStoredExifValue(ExifFieldDefinition definition, string storedValue)
    {
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return string.Empty;
        }

        if (TryFormatStoredSpecialExifValue(definition, storedValue, out var formattedValue))
        {
            return formattedValue;
        }

        if (!SpecialDisplayExifTags.Contains(definition.Name))
        {
            return definition.ValueType.IsArray ? FormatStoredArrayValue(definition.ValueType, storedValue) : storedValue;
        }

        // If conversion fails, it falls back to the same array or raw-text output that non-special
        // tags get.
        if (TryConvertStringToType(storedValue, definition.ValueType, out var convertedValue))
        {
            return convertedValue != null ? FormatValue(definition.Name, convertedValue) : storedValue;
        }

        return definition.ValueType.IsArray ? FormatStoredArrayValue(definition.ValueType, storedValue) : storedValue;
    }

    /// <summary>
    /// Checks, in order: date tags, GPS latitude and longitude, ISO, and the three version tags.
    /// GPS formatting needs at least three rationals, for example degrees, minutes and seconds.
    /// Version tags must parse as byte arrays before TryFormatVersionValue gets them.
    /// </summary>
    private static bool TryFormatStoredSpecialExifValue(ExifFieldDefinition definition, string storedValue, out string formattedValue)
    {
        if (TryFormatDateTimeTagValue(definition.Name, storedValue, out formattedValue))
        {
            return true;
        }

        if ((string.Equals(definition.Name, nameof(ExifTag.GPSLatitude), StringComparison.Ordinal)
            || string.Equals(definition.Name, nameof(ExifTag.GPSLongitude), StringComparison.Ordinal))
            && TryParseStoredRationalArray(storedValue, out var rationals)
            && rationals.Length >= 3)
        {
            formattedValue = FormatGpsCoordinateDisplay(rationals);
            return true;
        }

        // Tries wider types in turn: ushort, then int (so "65536" still works), then ushort
        // arrays, then int arrays. If none succeed, the method reaches the version check, which
        // doesn't apply, and returns false.
        if (string.Equals(definition.Name, nameof(ExifTag.ISOSpeedRatings), StringComparison.Ordinal))
        {
            if (ushort.TryParse(storedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iso))
            {
                formattedValue = iso.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            if (int.TryParse(storedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var signedIso))
            {
                formattedValue = signedIso.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            if (TryParseStoredUnsignedShortArray(storedValue, out var words) && words.Length > 0)
            {
                formattedValue = string.Join(", ", words.Select(item => item.ToString(CultureInfo.InvariantCulture)));
                return true;
            }

            if (TryParseStoredIntArray(storedValue, out var signedWords) && signedWords.Length > 0)
            {
                formattedValue = string.Join(", ", signedWords.Select(item => item.ToString(CultureInfo.InvariantCulture)));
                return true;
            }
        }

        if ((string.Equals(definition.Name, nameof(ExifTag.ExifVersion), StringComparison.Ordinal)
            || string.Equals(definition.Name, nameof(ExifTag.FlashpixVersion), StringComparison.Ordinal)
            || string.Equals(definition.Name, nameof(ExifTag.GPSVersionID), StringComparison.Ordinal))
            && TryParseStoredByteArray(storedValue, out var bytes)
            && TryFormatVersionValue(definition.Name, bytes, out formattedValue))
        {
            return true;
        }

        formattedValue = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns the text unchanged when the value type has no element type.
    /// </summary>
    private static string FormatStoredArrayValue(Type valueType, string storedValue)
    {
        var elementType = (Nullable.GetUnderlyingType(valueType) ?? valueType).GetElementType();
        if (elementType == null)
        {
            return storedValue;
        }

        if (storedValue.StartsWith("bytearray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("sbytearray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("wordarray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("shortarray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("dwordarray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("intarray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("qwordarray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("longarray [", StringComparison.OrdinalIgnoreCase)
            || storedValue.StartsWith("array [", StringComparison.OrdinalIgnoreCase))
        {
            // Text that already carries a type prefix is kept from the '[' onward, without
            // reparsing. So "wordarray [1,2]" is shown as "[1,2]", still in decimal.
            var prefixIndex = storedValue.IndexOf('[');
            return prefixIndex >= 0 ? storedValue[prefixIndex..] : storedValue;
        }

        // Bare lists for byte, ushort and int arrays are parsed and shown as hex through
        // FormatValue. For example, "1,255" for a byte[] becomes "[01,FF]". The empty tag key
        // means none of the tag-name checks here match. Other element types, or lists that fail to
        // parse, are simply wrapped in brackets.
        return elementType switch
        {
            _ when elementType == typeof(byte) && TryParseStoredByteArray(storedValue, out var bytes) => FormatValue(string.Empty, bytes),
            _ when elementType == typeof(ushort) && TryParseStoredUnsignedShortArray(storedValue, out var words) => FormatValue(string.Empty, words),
            _ when elementType == typeof(int) && TryParseStoredIntArray(storedValue, out var ints) => FormatValue(string.Empty, ints),
            _ => "[" + storedValue + "]"
        };
    }

    /// <summary>
    /// Tag checks run in a fixed order, and the first match wins. Each numeric branch also needs
    /// TryGetExifNumericValue to succeed; if it fails, later checks are tried. For example, an
    /// ExposureTime Rational of 1/250 gives 0.004 and then "1/250 s".
    /// </summary>
    private static bool TryFormatSpecialExifValue(string tagKey, object? value, out string formattedValue)
    {
        if (TryFormatDateTimeTagValue(tagKey, value, out formattedValue))
        {
            return true;
        }

        if (string.Equals(tagKey, nameof(ExifTag.ExposureTime), StringComparison.Ordinal)
            && TryGetExifNumericValue(value, out var exposureSeconds))
        {
            formattedValue = FormatExposureTime((float)exposureSeconds);
            return true;
        }

        if (string.Equals(tagKey, nameof(ExifTag.FNumber), StringComparison.Ordinal)
            && TryGetExifNumericValue(value, out var fNumber))
        {
            formattedValue = FormatFNumber(fNumber);
            return true;
        }

        if ((string.Equals(tagKey, nameof(ExifTag.ApertureValue), StringComparison.Ordinal)
            || string.Equals(tagKey, nameof(ExifTag.MaxApertureValue), StringComparison.Ordinal))
            && TryGetExifNumericValue(value, out var apex))
        {
            formattedValue = FormatApexAperture(apex);
            return true;
        }

        if (string.Equals(tagKey, nameof(ExifTag.ShutterSpeedValue), StringComparison.Ordinal)
            && TryGetExifNumericValue(value, out var shutterApex))
        {
            formattedValue = FormatApexShutterSpeed(shutterApex);
            return true;
        }

        if (string.Equals(tagKey, nameof(ExifTag.ExposureBiasValue), StringComparison.Ordinal)
            && TryGetExifNumericValue(value, out var exposureBias))
        {
            // A SignedRational of -2/3 prints as "-0.67 eV".
            formattedValue = exposureBias.ToString("0.##", CultureInfo.InvariantCulture) + " eV";
            return true;
        }

        if ((string.Equals(tagKey, nameof(ExifTag.FocalLength), StringComparison.Ordinal)
            || string.Equals(tagKey, nameof(ExifTag.FocalLengthIn35mmFilm), StringComparison.Ordinal))
            && TryGetExifNumericValue(value, out var focalLength))
        {
            formattedValue = focalLength.ToString("0.##", CultureInfo.InvariantCulture) + " mm";
            return true;
        }

        if (string.Equals(tagKey, nameof(ExifTag.ISOSpeedRatings), StringComparison.Ordinal)
            && TryFormatIsoValue(value, out formattedValue))
        {
            return true;
        }

        // Mapped, GPS array and version formatting come after the numeric tags, so those tags
        // never reach them with numeric values.
        if (TryFormatMappedExifValue(tagKey, value, out formattedValue))
        {
            return true;
        }

        if (TryFormatGpsArrayValue(tagKey, value, out formattedValue))
        {
            return true;
        }

        if (TryFormatVersionValue(tagKey, value, out formattedValue))
        {
            return true;
        }

        formattedValue = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns false for tags other than date and offset tags. DateTime values print day-first.
    /// DateTimeOffset values also print the zone offset.
    /// </summary>
    private static bool TryFormatDateTimeTagValue(string tagKey, object? value, out string formattedValue)
    {
        if (!IsDateTimeLikeTag(tagKey))
        {
            formattedValue = string.Empty;
            return false;
        }

        switch (value)
        {
            case DateTime dateTimeValue:
                formattedValue = dateTimeValue.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                return true;
            case DateTimeOffset offset:
                formattedValue = offset.ToString("dd.MM.yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);
                return true;
            // Strings are parsed with four exact patterns and printed as dd.MM.yyyy HH:mm:ss. Text
            // that matches none is returned unchanged but still counts as success, so no later
            // formatter handles it.
            case string text:
                if (DateTime.TryParseExact(text.Trim(), ["yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    formattedValue = parsed.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    return true;
                }

                formattedValue = text;
                return true;
            default:
                formattedValue = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// The offset tags are included, so their string values go through the date patterns too. An
    /// offset such as "+02:00" matches none of them and is returned as is.
    /// </summary>
    private static bool IsDateTimeLikeTag(string tagKey)
    {
        return tagKey is nameof(ExifTag.DateTime)
            or nameof(ExifTag.DateTimeOriginal)
            or nameof(ExifTag.DateTimeDigitized)
            or nameof(ExifTag.OffsetTime)
            or nameof(ExifTag.OffsetTimeOriginal)
            or nameof(ExifTag.OffsetTimeDigitized);
    }

    /// <summary>
    /// Widens any supported number to double. A Rational or SignedRational with a zero denominator
    /// is rejected rather than converted. Strings, arrays and any other type return false with 0.
    /// </summary>
    private static bool TryGetExifNumericValue(object? value, out double numericValue)
    {
        switch (value)
        {
            case Rational rational:
                if (rational.Denominator != 0)
                {
                    numericValue = rational.ToDouble();
                    return true;
                }
                // A zero-denominator rational leaves the switch here and falls to the false result
                // below.
                break;
            case SignedRational signedRational:
                if (signedRational.Denominator != 0)
                {
                    numericValue = signedRational.ToDouble();
                    return true;
                }
                break;
            case byte byteValue:
                numericValue = byteValue;
                return true;
            case sbyte sbyteValue:
                numericValue = sbyteValue;
                return true;
            case short shortValue:
                numericValue = shortValue;
                return true;
            case ushort ushortValue:
                numericValue = ushortValue;
                return true;
            case int intValue:
                numericValue = intValue;
                return true;
            case uint uintValue:
                numericValue = uintValue;
                return true;
            case long longValue:
                numericValue = longValue;
                return true;
            case ulong ulongValue:
                numericValue = ulongValue;
                return true;
            case float floatValue:
                numericValue = floatValue;
                return true;
            case double doubleValue:
                numericValue = doubleValue;
                return true;
            case decimal decimalValue:
                // The decimal is converted to double by an explicit cast, which may round it.
                numericValue = (double)decimalValue;
                return true;
        }

        numericValue = 0;
        return false;
    }
}

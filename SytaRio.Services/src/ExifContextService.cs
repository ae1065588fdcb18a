/*
 * Turns a file's EXIF fields into short descriptive hints, each with a fixed confidence, and
 * returns GPS coordinates when both latitude and longitude parse. ExtractAsync loads the metadata
 * through the injected service and collapses the fields into a case-insensitive tag map. It then
 * asks each Build*Hint method for an optional sentence, and AddHint drops blank or repeated text.
 * The numeric helpers share one path: TryParseFlexibleDouble tries three parses, and
 * ExtractFirstNumber or the regexes pull numbers out of text such as "1/250 sec" or "50.0 mm".
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class ExifContextService : IExifContextService
{
    /// <summary>
    /// The whole trimmed string must match: degrees marked with ° or º, minutes with ', and seconds
    /// with an optional straight or curly double quote. For example, 48° 30' 0" gives deg 48, min
    /// 30 and sec 0; a dot or a comma may separate decimals.
    /// </summary>
    private static readonly Regex DmsCoordinateRegex =
        new(@"^\s*(?<deg>-?\d+(?:[\.,]\d+)?)\s*(?:°|º)\s*(?<min>\d+(?:[\.,]\d+)?)\s*'\s*(?<sec>\d+(?:[\.,]\d+)?)\s*(?:""|”)?\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a whole "num/den" such as "1/250", optionally followed by a unit word such as "sec";
    /// a sign or other trailing text makes it fail and the caller falls back to the first number.
    /// </summary>
    private static readonly Regex FractionRegex =
        new(@"^(?<num>\d+(?:[\.,]\d+)?)\s*/\s*(?<den>\d+(?:[\.,]\d+)?)(?:\s*\p{L}+\.?)?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Unanchored, so it returns the first signed number found anywhere in the text; for "50.0 mm"
    /// that is "50.0".
    /// </summary>
    private static readonly Regex NumberRegex =
        new(@"-?\d+(?:[\.,]\d+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IFileMetadataService _fileMetadataService;

    public ExifContextService(IFileMetadataService fileMetadataService)
    {
        _fileMetadataService = fileMetadataService;
    }

    public async Task<ExifContextResult> ExtractAsync(string filePath, CancellationToken ct = default)
    {
        // A null or whitespace path throws before anything is loaded, and relative paths are
        // resolved against the current directory before the metadata service sees them.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        string normalizedPath = Path.GetFullPath(filePath);
        FileMetadataDocument metadata = await _fileMetadataService.LoadAsync(normalizedPath, ct).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> exifFields = ToFieldMap(metadata.ExifFields);

        List<ContextFragment> fragments = [];
        // Deduplication compares the hint text before AddHint trims it, and ignores case.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // The order of these calls is the order of the fragments in the result; each kind of hint
        // always carries the same confidence.
        AddHint(BuildCameraHint(exifFields), 0.56, fragments, seen);
        AddHint(BuildLensHint(exifFields), 0.46, fragments, seen);
        AddHint(BuildFocalLengthHint(exifFields), 0.62, fragments, seen);
        AddHint(BuildIsoHint(exifFields), 0.34, fragments, seen);
        AddHint(BuildExposureHint(exifFields), 0.40, fragments, seen);

        GeoCoordinates? coordinates = null;
        // Coordinates are set only when both values parse and are in range; a good latitude with a
        // bad longitude yields no coordinates and no GPS hint.
        if (TryParseGpsCoordinates(exifFields, out double latitude, out double longitude))
        {
            coordinates = new GeoCoordinates { Latitude = latitude, Longitude = longitude };
            // "0.####" keeps at most four decimals and drops trailing zeros, so 48.858222 is shown
            // as 48.8582 and 48.5 as 48.5.
            AddHint($"GPS coordinates available near {latitude.ToString("0.####", CultureInfo.InvariantCulture)}, {longitude.ToString("0.####", CultureInfo.InvariantCulture)}",
                0.68,
                fragments,
                seen);
        }

        return new ExifContextResult
        {
            Fragments = fragments,
            Coordinates = coordinates,
        };
    }

    /// <summary>
    /// Weight is always 0 here; only Confidence varies between hints.
    /// </summary>
    private static void AddHint(string? text, double confidence, List<ContextFragment> fragments, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(text) || !seen.Add(text))
        {
            return;
        }

        fragments.Add(new ContextFragment
        {
            Source = ContextSourceType.Exif,
            Text = text.Trim(),
            Weight = 0,
            Confidence = confidence,
        });
    }

    /// <summary>
    /// Fields with a blank tag or value are dropped. GroupBy keeps the input order, so when a tag
    /// repeats (compared ignoring case), the last occurrence's trimmed value wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ToFieldMap(IReadOnlyList<FileMetadataField> fields)
    {
        return fields
            .Where(field => !string.IsNullOrWhiteSpace(field.TagKey) && !string.IsNullOrWhiteSpace(field.Value))
            .GroupBy(field => field.TagKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Value.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Make and model are joined with ", " unless they are equal ignoring case. The keyword groups
    /// are checked in order and the first group that matches wins. Matching is by substring on the
    /// upper-cased text, so "Canon, Canon EOS R5" contains "R5" and is reported as high resolution
    /// before the later "EOS R" check is reached.
    /// </summary>
    private static string? BuildCameraHint(IReadOnlyDictionary<string, string> exifFields)
    {
        string? make = GetValue(exifFields, "Make");
        string? model = GetValue(exifFields, "Model");
        string? camera = JoinDistinct(make, model);
        if (string.IsNullOrWhiteSpace(camera))
        {
            return null;
        }

        string normalized = camera.ToUpperInvariant();
        if (normalized.Contains("IPHONE", StringComparison.Ordinal) ||
            normalized.Contains("PIXEL", StringComparison.Ordinal) ||
            normalized.Contains("GALAXY", StringComparison.Ordinal))
        {
            return $"captured on a smartphone camera ({camera})";
        }

        if (normalized.Contains("A7R", StringComparison.Ordinal) ||
            normalized.Contains("A1", StringComparison.Ordinal) ||
            normalized.Contains("R5", StringComparison.Ordinal) ||
            normalized.Contains("R3", StringComparison.Ordinal) ||
            normalized.Contains("GFX", StringComparison.Ordinal) ||
            normalized.Contains("Z8", StringComparison.Ordinal) ||
            normalized.Contains("Z9", StringComparison.Ordinal))
        {
            return $"captured on a high resolution mirrorless camera ({camera})";
        }

        if (normalized.Contains("A7", StringComparison.Ordinal) ||
            normalized.Contains("A6", StringComparison.Ordinal) ||
            normalized.Contains("EOS R", StringComparison.Ordinal) ||
            normalized.Contains("Z6", StringComparison.Ordinal) ||
            normalized.Contains("Z7", StringComparison.Ordinal) ||
            normalized.Contains("GH", StringComparison.Ordinal) ||
            normalized.Contains("X-T", StringComparison.Ordinal) ||
            normalized.Contains("X-H", StringComparison.Ordinal) ||
            normalized.Contains("OM-D", StringComparison.Ordinal))
        {
            return $"captured on a mirrorless camera ({camera})";
        }

        if (normalized.Contains("EOS 5D", StringComparison.Ordinal) ||
            normalized.Contains("EOS 6D", StringComparison.Ordinal) ||
            normalized.Contains("D750", StringComparison.Ordinal) ||
            normalized.Contains("D850", StringComparison.Ordinal) ||
            normalized.Contains("D500", StringComparison.Ordinal))
        {
            return $"captured on a DSLR camera ({camera})";
        }

        return $"captured with {camera}";
    }

    private static string? BuildLensHint(IReadOnlyDictionary<string, string> exifFields)
    {
        // Both lens fields are joined when they differ, e.g. "shot with RF24-105mm, 24-105mm";
        // when they are equal ignoring case, only one is kept.
        string? lens = JoinDistinct(
            GetValue(exifFields, "LensModel"),
            GetValue(exifFields, "LensSpecification"));
        return string.IsNullOrWhiteSpace(lens) ? null : $"shot with {lens}";
    }

    /// <summary>
    /// The 35mm-equivalent tag is preferred, and the raw focal length is used only when that tag
    /// holds no number. Each bound is inclusive: 35 gives "wide angle perspective", and "50.0 mm"
    /// gives "standard field of view around 50mm".
    /// </summary>
    private static string? BuildFocalLengthHint(IReadOnlyDictionary<string, string> exifFields)
    {
        if (!TryParseMillimeters(
                GetValue(exifFields, "FocalLengthIn35mmFilm"),
                GetValue(exifFields, "FocalLength"),
                out double focalLength))
        {
            return null;
        }

        string label = focalLength switch
        {
            <= 20.0 => "ultra wide angle perspective",
            <= 35.0 => "wide angle perspective",
            <= 58.0 => "standard field of view",
            <= 135.0 => "portrait focal length",
            _ => "telephoto perspective",
        };

        return $"{label} around {focalLength.ToString("0.#", CultureInfo.InvariantCulture)}mm";
    }

    private static string? BuildIsoHint(IReadOnlyDictionary<string, string> exifFields)
    {
        // The chosen value must parse whole, without number extraction, so text such as "ISO 400"
        // yields no hint, while "400" yields "moderate ISO capture around ISO 400".
        string? iso = FirstNonEmpty(
            GetValue(exifFields, "ISOSpeedRatings"),
            GetValue(exifFields, "ISOSpeed"),
            GetValue(exifFields, "ISO"));

        if (!TryParseFlexibleDouble(iso, out double isoValue))
        {
            return null;
        }

        if (isoValue <= 200)
        {
            return $"low ISO capture around ISO {Math.Round(isoValue).ToString(CultureInfo.InvariantCulture)}";
        }

        if (isoValue <= 800)
        {
            return $"moderate ISO capture around ISO {Math.Round(isoValue).ToString(CultureInfo.InvariantCulture)}";
        }

        return $"high ISO or low-light capture around ISO {Math.Round(isoValue).ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// ExposureTime is preferred, and either tag is read through the same seconds parser. The tests
    /// run in order, so a value between 1/60 and 1/15 falls through to "balanced": 1/30 ≈ 0.033 is
    /// above 1/60 ≈ 0.0167, below 1, and below 1/15 ≈ 0.067. Exactly 1/250 counts as fast.
    /// </summary>
    private static string? BuildExposureHint(IReadOnlyDictionary<string, string> exifFields)
    {
        string? exposure = FirstNonEmpty(
            GetValue(exifFields, "ExposureTime"),
            GetValue(exifFields, "ShutterSpeedValue"));

        if (!TryParseExposureSeconds(exposure, out double exposureSeconds))
        {
            return null;
        }

        if (exposureSeconds <= 1.0 / 250)
        {
            return "fast shutter speed suitable for freezing motion";
        }

        if (exposureSeconds <= 1.0 / 60)
        {
            return "handheld-friendly shutter speed";
        }

        if (exposureSeconds >= 1.0)
        {
            return "long exposure capture";
        }

        if (exposureSeconds >= 1.0 / 15)
        {
            return "slow shutter speed with possible motion blur";
        }

        return "balanced shutter speed capture";
    }

    private static bool TryParseGpsCoordinates(
        IReadOnlyDictionary<string, string> exifFields,
        out double latitude,
        out double longitude)
    {
        latitude = 0;
        longitude = 0;

        string? latitudeText = GetValue(exifFields, "GPSLatitude");
        string? longitudeText = GetValue(exifFields, "GPSLongitude");
        string? latitudeRef = GetValue(exifFields, "GPSLatitudeRef");
        string? longitudeRef = GetValue(exifFields, "GPSLongitudeRef");

        return TryParseGpsCoordinate(latitudeText, latitudeRef, isLatitude: true, out latitude) &&
               TryParseGpsCoordinate(longitudeText, longitudeRef, isLatitude: false, out longitude);
    }

    /// <summary>
    /// S or W forces a negative value and N or E forces a positive one; a missing or other
    /// reference leaves the sign as parsed. A value that is non-finite or beyond ±90 (latitude) or
    /// ±180 (longitude) is reset to 0 and rejected.
    /// </summary>
    private static bool TryParseGpsCoordinate(string? coordinateText, string? reference, bool isLatitude, out double value)
    {
        if (!TryParseCoordinateMagnitude(coordinateText, out value))
        {
            return false;
        }

        string? normalizedReference = reference?.Trim().ToUpperInvariant();
        if (normalizedReference == "S" || normalizedReference == "W")
        {
            value = -Math.Abs(value);
        }
        else if (normalizedReference == "N" || normalizedReference == "E")
        {
            value = Math.Abs(value);
        }

        double limit = isLatitude ? 90 : 180;
        if (!double.IsFinite(value) || Math.Abs(value) > limit)
        {
            value = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Three forms are tried in order: a plain number; the number before a parenthesis, which needs
    /// at least one character before the '('; and degrees-minutes-seconds.
    /// </summary>
    private static bool TryParseCoordinateMagnitude(string? coordinateText, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(coordinateText))
        {
            return false;
        }

        string normalized = coordinateText.Trim();
        if (TryParseFlexibleDouble(normalized, out value))
        {
            return true;
        }

        int parenthesisIndex = normalized.IndexOf('(');
        if (parenthesisIndex > 0 && TryParseFlexibleDouble(normalized[..parenthesisIndex].Trim(), out value))
        {
            return true;
        }

        Match match = DmsCoordinateRegex.Match(normalized);
        if (!match.Success ||
            !TryParseFlexibleDouble(match.Groups["deg"].Value, out double degrees) ||
            !TryParseFlexibleDouble(match.Groups["min"].Value, out double minutes) ||
            !TryParseFlexibleDouble(match.Groups["sec"].Value, out double seconds))
        {
            return false;
        }

        // Minutes and seconds add to the magnitude before the sign is restored, so -48° 30' 0"
        // gives 48 + 30/60 = 48.5 and then -48.5.
        value = Math.Abs(degrees) + (minutes / 60.0) + (seconds / 3600.0);
        if (degrees < 0)
        {
            value *= -1;
        }

        return true;
    }

    /// <summary>
    /// The secondary value is consulted only when the primary has no parsable number; a primary
    /// that parses, even as 0, wins.
    /// </summary>
    private static bool TryParseMillimeters(string? primary, string? secondary, out double value)
    {
        value = 0;
        return TryParseFlexibleDouble(ExtractFirstNumber(primary), out value) ||
               TryParseFlexibleDouble(ExtractFirstNumber(secondary), out value);
    }

    private static bool TryParseExposureSeconds(string? value, out double seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string normalized = value.Trim();

        // "1/250 sec" gives 1 ÷ 250 = 0.004 seconds. A zero denominator skips this branch, so
        // "1/0" falls back to the first number and yields 1 second; "0.5" yields 0.5.
        Match fractionMatch = FractionRegex.Match(normalized);
        if (fractionMatch.Success &&
            TryParseFlexibleDouble(fractionMatch.Groups["num"].Value, out double numerator) &&
            TryParseFlexibleDouble(fractionMatch.Groups["den"].Value, out double denominator) &&
            denominator > 0)
        {
            seconds = numerator / denominator;
            return true;
        }

        return TryParseFlexibleDouble(ExtractFirstNumber(normalized), out seconds);
    }

    private static bool TryParseFlexibleDouble(string? value, out double result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
        // exponent, but no thousands separators. So "2,5" fails the invariant parse, then succeeds
        // as "2.5"; only if both fail is the current culture tried.
        return double.TryParse(
                   value,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out result) ||
               double.TryParse(
                   value.Replace(',', '.'),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out result) ||
               double.TryParse(
                   value,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out result);
    }

    /// <summary>
    /// Returns null for blank input or text with no digits, which TryParseFlexibleDouble then
    /// rejects.
    /// </summary>
    private static string? ExtractFirstNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        Match match = NumberRegex.Match(value.Trim());
        return match.Success ? match.Value : null;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // The first value that is not blank is returned trimmed; if every value is blank, the
        // result is null.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Returns an empty string, not null, when nothing remains. Among case-insensitive duplicates
    /// the first spelling is kept, so "Canon" and "CANON" give "Canon".
    /// </summary>
    private static string JoinDistinct(params string?[] values)
    {
        List<string> distinct = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return distinct.Count == 0 ? string.Empty : string.Join(", ", distinct);
    }

    /// <summary>
    /// The lookup uses the map's own case-insensitive comparer, so a field stored as "make" is
    /// found under "Make"; a missing tag gives null.
    /// </summary>
    private static string? GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out string? value) ? value : null;
    }
}

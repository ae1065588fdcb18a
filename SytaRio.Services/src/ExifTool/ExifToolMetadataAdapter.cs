/*
 * Translates form fields between their display text and exiftool tag values, using a table that
 * Build fills once when the class is first used. BuildWrite turns a field into its write tags, or
 * into a raw EXIF:<Name> tag for unmapped EXIF keys, and yields tag/value pairs in the shape
 * ExifToolService.WriteAsync takes. ReadValue works the other way on the dictionary
 * ExifToolService.ReadAsync returns, taking the first read tag that has a value. Both directions
 * use the field kind: lists are ';'-separated on screen but newline-joined from exiftool, and
 * dates are reparsed between the dotted display form and exiftool's colon form.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SytaRio.Services.ExifTool;

/// <summary>
/// Maps form fields (section + tag key) to exiftool read/write tags and converts values between
/// the display form and exiftool's form.
/// </summary>
public static class ExifToolMetadataAdapter
{
    /// <summary>
    /// ReadValue joins list items with this separator. SplitList splits on ';' and trims, so "a; b"
    /// shown to the user parses back to "a" and "b".
    /// </summary>
    public const string DisplayMultiSeparator = "; ";

    /// <summary>
    /// Listed first in DateInputFormats, so text typed in the display form parses when written
    /// back.
    /// </summary>
    private const string DisplayDateFormat = "dd.MM.yyyy HH:mm:ss";
    private const string ExifDateFormat = "yyyy:MM:dd HH:mm:ss";

    /// <summary>
    /// Keys are compared ordinally, so "IPTC|name" does not find the "IPTC|Name" entry.
    /// </summary>
    private static readonly Dictionary<string, ExifToolFieldMap> Map = Build();

    /// <summary>
    /// Look up the exiftool tag map for a given tag-group section and tag key.
    /// Keys are "&lt;Section&gt;|&lt;TagKey&gt;", e.g. "IPTC|Name", "EXIF|DateTimeOriginal".
    /// Returns null when no exiftool tag is defined for the field.
    /// </summary>
    public static ExifToolFieldMap Get(string section, string tagKey) =>
        Map.GetValueOrDefault(section + "|" + tagKey);

    /// <summary>
    /// Expands one form field into the exact exiftool tag assignments to write.
    /// Empty <paramref name="newValue"/> → a single "-Tag=" per tag (clears/deletes it).
    /// Non-empty → one assignment per write tag; list fields emit a leading "-Tag=" reset followed by one
    /// assignment per item, date fields are converted to exiftool's date format.
    /// </summary>
    public static IEnumerable<(string Tag, string Value)> BuildWrite(string section, string tagKey, string newValue)
    {
        // A field resolves in one of three ways: a mapped entry, a raw EXIF tag for an unmapped
        // EXIF key, or nothing.
        var field = Get(section, tagKey);
        string[] tags;
        ExifToolFieldKind kind;

        if (field is not null)
        {
            tags = field.WriteTags;
            kind = field.Kind;
        }
        else if (string.Equals(section, "EXIF", StringComparison.Ordinal))
        {
            // Tags without a defined mapping fall through to the raw EXIF:<Name> tag.
            tags = new[] { $"EXIF:{tagKey}" };
            // Unmapped EXIF keys are written verbatim, with no date or list conversion.
            kind = ExifToolFieldKind.Scalar;
        }
        else
        {
            // An unmapped field in any other section produces no assignments.
            yield break;
        }

        // Null or whitespace-only input counts as cleared. For IPTC|Name, "  " yields
        // ("XMP-dc:Title", "") and ("IPTC:ObjectName", ""), and the service writes these as
        // "-Tag=", which deletes the tag.
        var cleared = string.IsNullOrWhiteSpace(newValue);
        // The same value goes to every write tag, keeping paired XMP and IPTC tags in step.
        foreach (var tag in tags)
        {
            if (cleared)
            {
                yield return (tag, string.Empty);
                continue;
            }

            switch (kind)
            {
                // For Keywords, "red; blue; Red" yields ("XMP-dc:Subject", ""), then "red" and
                // "blue", and the same three for IPTC:Keywords. Case-insensitive duplicates are
                // dropped. Input such as ";;" is not cleared, but it yields only the reset entry.
                case ExifToolFieldKind.List:
                    yield return (tag, string.Empty); // remove prior list entries first
                    foreach (var item in SplitList(newValue))
                        yield return (tag, item);
                    break;
                case ExifToolFieldKind.Date:
                    // Text that parses as none of the DateInputFormats is passed through
                    // unchanged.
                    yield return (tag, FormatDateForExifTool(newValue));
                    break;
                default:
                    yield return (tag, newValue);
                    break;
            }
        }
    }

    /// <summary>
    /// Extracts the display value for one form field from exiftool's values: tries each read tag in order
    /// until one is present, then joins list-typed values with <see cref="DisplayMultiSeparator"/>
    /// and reformats date values into the 'dd.MM.yyyy HH:mm:ss' display form.
    /// </summary>
    public static string ReadValue(
        string section,
        string tagKey,
        IReadOnlyDictionary<string, string> values)
    {
        var field = Get(section, tagKey);
        // An unmapped field is read as a plain scalar.
        var kind = field?.Kind ?? ExifToolFieldKind.Scalar;

        // Read tags are tried in declared order, so an XMP value wins over its IPTC twin. An
        // unmapped EXIF key tries its own name. Other unmapped sections try nothing and return an
        // empty string.
        foreach (var tag in field?.ReadTags ?? (string.Equals(section, "EXIF", StringComparison.Ordinal) ? [tagKey] : Array.Empty<string>()))
        {
            // Values are keyed by the short tag name (exiftool -s output).
            var shortName = ShortName(tag);
            // A missing or empty value falls through to the next read tag. For example, an empty
            // XMP title falls back to IPTC:ObjectName.
            if (!values.TryGetValue(shortName, out var raw) || string.IsNullOrEmpty(raw))
                continue;

            // ExifToolService joins JSON arrays with '\n', so a raw "a\nb" becomes the display
            // text "a; b".
            return kind switch
            {
                ExifToolFieldKind.List => string.Join(DisplayMultiSeparator,
                    raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
                ExifToolFieldKind.Date => FormatDateForDisplay(raw),
                _ => raw,
            };
        }

        return string.Empty;
    }

    /// <summary>
    /// Distinct set of tag names any <see cref="ExifToolFieldMap"/> entry reads.
    /// </summary>
    public static IReadOnlyCollection<string> AllReadTags { get; } =
        Map.Values.SelectMany(m => m.ReadTags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Builds the field map keyed by "&lt;Section&gt;|&lt;TagKey&gt;".
    /// </summary>
    private static Dictionary<string, ExifToolFieldMap> Build()
    {
        var m = new Dictionary<string, ExifToolFieldMap>(StringComparer.Ordinal);

        // Uses indexer assignment, so a repeated key replaces the earlier entry instead of
        // throwing.
        void Add(string section, string tagKey, ExifToolFieldKind kind, string[] read, string[] write) =>
            m[section + "|" + tagKey] = new(read, write, kind);

        // Most IPTC-section fields pair an XMP tag with its IPTC-IIM tag in both lists, so a read
        // falls back between them and a write updates both.
        Add("IPTC", "Name", ExifToolFieldKind.Scalar, ["XMP-dc:Title", "IPTC:ObjectName"], ["XMP-dc:Title", "IPTC:ObjectName"]);
        Add("IPTC", "Headline", ExifToolFieldKind.Scalar, ["XMP-photoshop:Headline", "IPTC:Headline"], ["XMP-photoshop:Headline", "IPTC:Headline"]);
        Add("IPTC", "Caption", ExifToolFieldKind.Scalar, ["XMP-dc:Description", "IPTC:Caption-Abstract"], ["XMP-dc:Description", "IPTC:Caption-Abstract"]);
        Add("IPTC", "CaptionWriter", ExifToolFieldKind.Scalar, ["XMP-photoshop:CaptionWriter", "IPTC:Writer-Editor"], ["XMP-photoshop:CaptionWriter", "IPTC:Writer-Editor"]);
        Add("IPTC", "Keywords", ExifToolFieldKind.List, ["XMP-dc:Subject", "IPTC:Keywords"], ["XMP-dc:Subject", "IPTC:Keywords"]);
        Add("IPTC", "SubjectReference", ExifToolFieldKind.List, ["IPTC:SubjectReference"], ["IPTC:SubjectReference"]);
        Add("IPTC", "Category", ExifToolFieldKind.Scalar, ["XMP-photoshop:Category", "IPTC:Category"], ["XMP-photoshop:Category", "IPTC:Category"]);
        Add("IPTC", "SupplementalCategories", ExifToolFieldKind.List, ["XMP-photoshop:SupplementalCategories", "IPTC:SupplementalCategories"], ["XMP-photoshop:SupplementalCategories", "IPTC:SupplementalCategories"]);
        Add("IPTC", "Byline", ExifToolFieldKind.Scalar, ["XMP-dc:Creator", "IPTC:By-line"], ["XMP-dc:Creator", "IPTC:By-line"]);
        Add("IPTC", "BylineTitle", ExifToolFieldKind.Scalar, ["XMP-photoshop:AuthorsPosition", "IPTC:By-lineTitle"], ["XMP-photoshop:AuthorsPosition", "IPTC:By-lineTitle"]);
        Add("IPTC", "CopyrightNotice", ExifToolFieldKind.Scalar, ["XMP-dc:Rights", "IPTC:CopyrightNotice"], ["XMP-dc:Rights", "IPTC:CopyrightNotice"]);
        // Reads come from XMP and IPTC DateCreated, but writes go to XMP and
        // EXIF:DateTimeOriginal.
        Add("IPTC", "CreatedDateTime", ExifToolFieldKind.Date, ["XMP-photoshop:DateCreated", "IPTC:DateCreated"], ["XMP-photoshop:DateCreated", "EXIF:DateTimeOriginal"]);
        Add("IPTC", "SubLocation", ExifToolFieldKind.Scalar, ["XMP-iptcCore:Location", "IPTC:Sub-location"], ["XMP-iptcCore:Location", "IPTC:Sub-location"]);
        Add("IPTC", "ImageCity", ExifToolFieldKind.Scalar, ["XMP-photoshop:City", "IPTC:City"], ["XMP-photoshop:City", "IPTC:City"]);
        Add("IPTC", "ImageProvinceState", ExifToolFieldKind.Scalar, ["XMP-photoshop:State", "IPTC:Province-State"], ["XMP-photoshop:State", "IPTC:Province-State"]);
        Add("IPTC", "ImageCountry", ExifToolFieldKind.Scalar, ["XMP-photoshop:Country", "IPTC:Country-PrimaryLocationName"], ["XMP-photoshop:Country", "IPTC:Country-PrimaryLocationName"]);
        Add("IPTC", "CountryCode", ExifToolFieldKind.Scalar, ["XMP-iptcCore:CountryCode", "IPTC:Country-PrimaryLocationCode"], ["XMP-iptcCore:CountryCode", "IPTC:Country-PrimaryLocationCode"]);
        Add("IPTC", "OriginalTransmissionReference", ExifToolFieldKind.Scalar, ["XMP-photoshop:TransmissionReference", "IPTC:OriginalTransmissionReference"], ["XMP-photoshop:TransmissionReference", "IPTC:OriginalTransmissionReference"]);
        Add("IPTC", "SpecialInstructions", ExifToolFieldKind.Scalar, ["XMP-photoshop:Instructions", "IPTC:SpecialInstructions"], ["XMP-photoshop:Instructions", "IPTC:SpecialInstructions"]);
        Add("IPTC", "Source", ExifToolFieldKind.Scalar, ["XMP-photoshop:Source", "IPTC:Source"], ["XMP-photoshop:Source", "IPTC:Source"]);
        Add("IPTC", "Credit", ExifToolFieldKind.Scalar, ["XMP-photoshop:Credit", "IPTC:Credit"], ["XMP-photoshop:Credit", "IPTC:Credit"]);
        Add("IPTC", "Urgency", ExifToolFieldKind.Scalar, ["XMP-photoshop:Urgency", "IPTC:Urgency"], ["XMP-photoshop:Urgency", "IPTC:Urgency"]);
        Add("IPTC", "ReleaseDateTime", ExifToolFieldKind.Date, ["IPTC:ReleaseDate"], ["IPTC:ReleaseDate"]);
        Add("IPTC", "EditStatus", ExifToolFieldKind.Scalar, ["IPTC:EditStatus"], ["IPTC:EditStatus"]);
        Add("IPTC", "ObjectCycle", ExifToolFieldKind.Scalar, ["IPTC:ObjectCycle"], ["IPTC:ObjectCycle"]);
        Add("IPTC", "FixtureIdentifier", ExifToolFieldKind.Scalar, ["IPTC:FixtureIdentifier"], ["IPTC:FixtureIdentifier"]);
        Add("IPTC", "OriginatingProgram", ExifToolFieldKind.Scalar, ["IPTC:OriginatingProgram"], ["IPTC:OriginatingProgram"]);
        // EXIF read tags have no group prefix, and two differ from the key: DateTime reads
        // ModifyDate and DateTimeDigitized reads CreateDate.
        Add("EXIF", "DateTime", ExifToolFieldKind.Date, ["ModifyDate"], ["EXIF:ModifyDate"]);
        Add("EXIF", "DateTimeOriginal", ExifToolFieldKind.Date, ["DateTimeOriginal"], ["EXIF:DateTimeOriginal"]);
        Add("EXIF", "DateTimeDigitized", ExifToolFieldKind.Date, ["CreateDate"], ["EXIF:CreateDate"]);
        Add("EXIF", "GPSDateStamp", ExifToolFieldKind.Date, ["GPSDateStamp"], ["EXIF:GPSDateStamp"]);

        // XP* (Windows Explorer tags).
        Add("EXIF", "XPKeywords", ExifToolFieldKind.List, ["XPKeywords"], ["EXIF:XPKeywords"]);
        Add("EXIF", "XPTitle", ExifToolFieldKind.Scalar, ["XPTitle"], ["EXIF:XPTitle"]);
        Add("EXIF", "XPComment", ExifToolFieldKind.Scalar, ["XPComment"], ["EXIF:XPComment"]);
        Add("EXIF", "XPAuthor", ExifToolFieldKind.Scalar, ["XPAuthor"], ["EXIF:XPAuthor"]);
        Add("EXIF", "XPSubject", ExifToolFieldKind.Scalar, ["XPSubject"], ["EXIF:XPSubject"]);

        return m;
    }

    /// <summary>
    /// Parsing is exact and uses the invariant culture. Values with no time part, fractional
    /// seconds or a zone suffix match none of these formats and pass through unchanged.
    /// </summary>
    private static readonly string[] DateInputFormats =
    [
        DisplayDateFormat, ExifDateFormat, "yyyy-MM-dd HH:mm:ss", "yyyyMMdd HHmmss",
    ];

    /// <summary>
    /// Cuts the text up to and including the last colon. "XMP-dc:Title" becomes "Title", and
    /// "DateTimeOriginal" stays as it is. Both tags of a pair such as XMP-photoshop:Headline and
    /// IPTC:Headline therefore look up the same dictionary key.
    /// </summary>
    private static string ShortName(string tag)
    {
        var colon = tag.LastIndexOf(':');
        return colon < 0 ? tag : tag[(colon + 1)..];
    }

    /// <summary>
    /// " a ;b;; A" yields "a" and "b". The first spelling of a case-insensitive duplicate is kept.
    /// </summary>
    private static IEnumerable<string> SplitList(string value) =>
        value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A trimmed display value such as "dd.MM.yyyy HH:mm:ss" is rewritten as "yyyy:MM:dd HH:mm:ss".
    /// If it fails to parse, the original untrimmed text is returned.
    /// </summary>
    private static string FormatDateForExifTool(string display)
    {
        return DateTime.TryParseExact(display.Trim(), DateInputFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString(ExifDateFormat, CultureInfo.InvariantCulture)
            : display;
    }

    /// <summary>
    /// ExifDateFormat is among the input formats, so exiftool's colon form is rewritten in the
    /// dotted display form.
    /// </summary>
    private static string FormatDateForDisplay(string raw)
    {
        return DateTime.TryParseExact(raw.Trim(), DateInputFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString(DisplayDateFormat, CultureInfo.InvariantCulture)
            : raw;
    }
}

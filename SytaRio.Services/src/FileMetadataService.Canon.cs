using System.Globalization;
using System.Text;
using System.Xml.Linq;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Metadata.Tiff;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>Whether the key names one of the IPTC fields.</summary>
    internal static bool IsIptcFieldKey(string tagKey) =>
        IptcDefinitions.Any(definition => string.Equals(definition.Key, tagKey, StringComparison.Ordinal));

    /// <summary>
    /// What a planned value becomes once the writer has taken it in, canonical; null when the plan
    /// clears the field.
    /// </summary>
    internal static string? CanonicalPlannedFieldValue(string tagKey, string? plannedValue)
    {
        if (string.IsNullOrWhiteSpace(plannedValue))
            return null;

        return tagKey switch
        {
            "Keywords" or "XPKeywords" => CanonicalFieldValue(tagKey, string.Join("; ", SplitKeywordText(plannedValue))),
            _ => CanonicalFieldValue(tagKey, plannedValue),
        };
    }

    /// <summary>
    /// Whether two texts of one field say the same thing: equal canonical forms, keywords alike
    /// whatever their case, and dates that name the same clock time (a date alone agrees with a
    /// date and time on that day).
    /// </summary>
    internal static bool CanonicalEquals(string tagKey, string? value, string? expected)
    {
        var left = CanonicalFieldValue(tagKey, value);
        var right = CanonicalFieldValue(tagKey, expected);
        if (left is null || right is null)
            return left is null && right is null;

        if (string.Equals(left, right, StringComparison.Ordinal))
            return true;

        // A keyword list is split on semicolons and commas alike, as the writer splits it.
        if (tagKey is "Keywords" or "XPKeywords")
            return string.Equals(CanonicalPlannedFieldValue(tagKey, left), CanonicalPlannedFieldValue(tagKey, right),
                StringComparison.OrdinalIgnoreCase);

        if (tagKey is "DateTime" or "DateTimeOriginal" or "CreatedDateTime" or "ReleaseDateTime" or "DateTimeDigitized")
        {
            var leftDate = ParseCanonicalDate(left);
            var rightDate = ParseCanonicalDate(right);
            if (leftDate is null || rightDate is null)
                return false;

            return leftDate.Value.DateOnly || rightDate.Value.DateOnly
                ? leftDate.Value.Value.Date == rightDate.Value.Value.Date
                : leftDate.Value.Value == rightDate.Value.Value;
        }

        return false;
    }

    /// <summary>
    /// <see cref="CanonicalEquals"/> for a value read from XMP, against the text XMP was given:
    /// the expected text is held to what an XMP packet can store of it.
    /// </summary>
    internal static bool CanonicalEqualsInXmp(string tagKey, string? value, string? expected) =>
        CanonicalEquals(tagKey, value, SanitizeXmlText(expected));

    /// <summary>What the IPTC record is asked to hold for a planned value: the value cut to the tag's limit.</summary>
    internal static string? PlannedForIptcProfile(string tagKey, string? plannedValue) =>
        CanonicalPlannedFieldValue(tagKey, NormalizeIptcCompatibilityValue(tagKey, plannedValue));

    /// <summary>What the XMP properties and the app's XMP block are asked to hold: the whole value as XMP stores text.</summary>
    internal static string? PlannedForXmpBlock(string tagKey, string? plannedValue) =>
        CanonicalPlannedFieldValue(tagKey, SanitizeXmlText(plannedValue));

    /// <summary>Whether the field has a standard XMP property the writer keeps beside the IPTC record.</summary>
    internal static bool XmpMapsIptcKey(string tagKey) =>
        (RawStandardMappedIptcKeys.Contains(tagKey)
         && tagKey is not ("EditStatus" or "FixtureIdentifier" or "OriginatingProgram"))
        || ContactInfoMembers.Any(member => string.Equals(member.Key, tagKey, StringComparison.Ordinal));

    /// <summary>Whether the IPTC tag's byte limit cuts text off the planned value.</summary>
    internal static bool IptcCutLosesText(string tagKey, string? plannedValue) =>
        !string.Equals(
            PlannedForIptcProfile(tagKey, plannedValue),
            CanonicalPlannedFieldValue(tagKey, plannedValue),
            StringComparison.Ordinal);

    private static (DateTime Value, bool DateOnly)? ParseCanonicalDate(string text)
    {
        if (DateTimeOffset.TryParseExact(text, CanonicalDateShapes, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var withTime))
            return (withTime.DateTime, false);

        if (DateTime.TryParseExact(text, CanonicalDateOnlyShapes, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dateOnly))
            return (dateOnly, true);

        return null;
    }

    /// <summary>One IPTC field's value in a profile, in its stored form.</summary>
    private static string IptcValueOf(IptcFieldDefinition definition, IptcProfile profile) =>
        FormatIptcStorageValue(definition, profile);

    /// <summary>Adds the directory's tags to <paramref name="tags"/>, and those already there to <paramref name="repeated"/>.</summary>
    private static void CollectDirectoryTags(TiffDirectory directory, HashSet<ushort> tags, HashSet<ushort> repeated)
    {
        foreach (var entry in directory.Entries)
        {
            if (!tags.Add(entry.Tag))
            {
                repeated.Add(entry.Tag);
            }
        }
    }

    /// <summary>
    /// Writes a tag's values back trimmed and as UTF-8, dropping blank ones and repeats, so every
    /// value of the tag is stored the one way.
    /// </summary>
    private static void RewriteNormalizedIptcTagValues(IptcProfile profile, IptcTag tag)
    {
        var values = profile.GetValues(tag)
            .Select(value => value.Value?.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();
        profile.RemoveValue(tag);
        foreach (var value in values)
        {
            profile.SetValue(tag, Encoding.UTF8, value, strict: false);
        }
    }

    /// <summary>Every tag of the profile in its normalised form, ready to be serialised.</summary>
    private static void NormalizeIptcProfileForSerialization(IptcProfile profile)
    {
        foreach (var tag in profile.Values.Select(value => value.Tag).Distinct().ToList())
        {
            RewriteNormalizedIptcTagValues(profile, tag);
        }
    }

    private static RasterConfiguration CreateMetadataProcessingConfiguration() => RasterConfiguration.Default.Clone();

    /// <summary>
    /// The note a strict XMP read leaves about what it could not judge, null when there is
    /// nothing to say. A packet with more than one description is named too: only the first is read.
    /// </summary>
    private static string? CaveatFor(XDocument document, IReadOnlyCollection<string>? caveats)
    {
        var notes = new List<string>();
        if (GetRawXmpRdf(document)?.Elements(RdfNamespace + "Description").Skip(1).Any() == true)
        {
            notes.Add("its XMP holds more than one rdf:Description and only the first is read");
        }

        if (caveats is not null)
        {
            notes.AddRange(caveats.Distinct(StringComparer.Ordinal));
        }

        return notes.Count == 0 ? null : string.Join("; ", notes);
    }
}

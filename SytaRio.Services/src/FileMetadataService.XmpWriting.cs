/*
 * Turns planned EXIF and IPTC field values into XMP properties on one rdf:Description element,
 * changing only what is asked for and leaving every other node in place. WriteMappedRawXmpFields
 * first resolves one value per XMP property from fields that several containers share. It then
 * writes each property either on a full write, where there is no edit list, or only when one of
 * the property's source tag keys is in the edit list. Lists come from SplitKeywordText,
 * SplitMultiValueText or SubjectCodesOf, and unedited lists prefer entries already stored in the
 * file, in the shape StoredIimEntries builds from an IPTC profile. Dates are normalised to a
 * yyyy-MM-ddTHH:mm:ss form and go through SetXmpDateValue, while simple values and creator contact
 * members go through setters that first collapse attribute forms and repeated elements, so a
 * property ends up in one form.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;

namespace SytaRio.Services;

/// <summary>
/// Displays file-level metadata for any managed extension and applies explicit field-level updates to
/// the image formats whose metadata containers support those updates.
/// </summary>
public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// Writes only the edited fields and preserves every other tag in shared containers.
    /// </summary>
    private static void WriteMappedRawXmpFields(XElement description,
        IReadOnlyDictionary<string, FileMetadataField> exifFields,
        IReadOnlyDictionary<string, FileMetadataField> iptcFields, IReadOnlySet<string>? editedTagKeys = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? storedEntries = null)
    {
        // Each Shared call receives the edit list together with every tag key that feeds one XMP
        // property and that key's planned value; the same keys are passed to Xmp below when
        // deciding whether the property is written.
        string? title = Shared(editedTagKeys, ("Name", GetFieldValue(iptcFields, "Name")),
            ("XPTitle", GetFieldValue(exifFields, "XPTitle")));
        string? description2 = Shared(editedTagKeys, ("Caption", GetFieldValue(iptcFields, "Caption")),
            ("ImageDescription", GetFieldValue(exifFields, "ImageDescription")),
            ("XPComment", GetFieldValue(exifFields, "XPComment")));
        string? headline = GetFieldValue(iptcFields, "Headline");
        string? category =
            AttributionMetadataDraft.NormalizePrimaryCategoryCode(GetFieldValue(iptcFields, "Category"));
        // An edited list is split from the planned text alone; an unedited one goes through
        // Resolve, so entries already stored in the file win over the text whenever there is at
        // least one.
        IReadOnlyList<string> supplementalCategories = Edited("SupplementalCategories")
            ? SplitMultiValueText(GetFieldValue(iptcFields, "SupplementalCategories"))
            : Resolve("SupplementalCategories", GetFieldValue(iptcFields, "SupplementalCategories"));
        // Either the IPTC or the EXIF keyword field counts as a keyword edit; with no edit list
        // this is false and the keywords come from Resolve instead.
        bool keywordsEdited = editedTagKeys != null &&
                              (editedTagKeys.Contains("Keywords") || editedTagKeys.Contains("XPKeywords"));
        string? keywords = Shared(editedTagKeys, ("Keywords", GetFieldValue(iptcFields, "Keywords")),
            ("XPKeywords", GetFieldValue(exifFields, "XPKeywords")));
        // For an edited value, "sky, Sky;sea" becomes ["sky", "sea"], because SplitKeywordText
        // also splits on commas and drops case-insensitive duplicates, keeping the first spelling.
        IReadOnlyList<string> keywordValues = keywordsEdited
            ? SplitKeywordText(keywords)
            : Resolve("Keywords", keywords);
        string? ownershipText = Shared(editedTagKeys, ("Byline", GetFieldValue(iptcFields, "Byline")),
            ("Artist", GetFieldValue(exifFields, "Artist")),
            ("XPAuthor", GetFieldValue(exifFields, "XPAuthor")));
        bool ownershipEdited = Edited("Byline", "Artist", "XPAuthor");
        string? plannedByline = GetFieldValue(iptcFields, "Byline");
        // Unedited creators fall back in order: stored Byline entries, then the planned Byline
        // split on semicolons, then ownershipText kept whole as one entry, then an empty list. For
        // example, with no stored entries and no planned Byline, a text "A; B" yields the single
        // entry "A; B", not two.
        IReadOnlyList<string> ownership = ownershipEdited
            ? SplitMultiValueText(ownershipText)
            : storedEntries != null && storedEntries.TryGetValue("Byline", out IReadOnlyList<string>? storedOwnership) &&
              storedOwnership.Count > 0
                ? storedOwnership
                : plannedByline != null ? SplitMultiValueText(plannedByline) : ownershipText is not null ? [ownershipText] : [];
        string? notice = Shared(editedTagKeys, ("CopyrightNotice", GetFieldValue(iptcFields, "CopyrightNotice")),
            ("Copyright", GetFieldValue(exifFields, "Copyright")));
        bool captureEdited = editedTagKeys != null &&
                             (editedTagKeys.Contains("CreatedDateTime") || editedTagKeys.Contains("DateTimeOriginal"));
        string? capture = Shared(editedTagKeys, ("CreatedDateTime", GetFieldValue(iptcFields, "CreatedDateTime")),
            ("DateTimeOriginal", GetFieldValue(exifFields, "DateTimeOriginal")));
        // An edited capture time is taken as is, so clearing it yields null rather than borrowing
        // the EXIF DateTime; an unedited one falls back to the EXIF DateTime when no capture value
        // is planned.
        string? realCapture =
            NormalizeMetadataDateTimeForXmp(captureEdited
                ? capture
                : FirstNonEmpty(capture, GetFieldValue(exifFields, "DateTime")));
        string? exifModified =
            NormalizeMetadataDateTimeForXmp(GetFieldValue(exifFields, "DateTime"));
        // An edited DateTime is likewise written as given, while an unedited one falls back to the
        // IPTC creation time; exifModified is kept apart because ModifyDate is compared against
        // the EXIF value only.
        string? modified = editedTagKeys != null && editedTagKeys.Contains("DateTime")
            ? exifModified
            : exifModified ?? NormalizeMetadataDateTimeForXmp(GetFieldValue(iptcFields, "CreatedDateTime"));
        string? software = GetFieldValue(exifFields, "Software");
        string? userComment = GetFieldValue(exifFields, "UserComment");
        string? source = GetFieldValue(iptcFields, "Source");
        string? credit = GetFieldValue(iptcFields, "Credit");
        string? instructions = GetFieldValue(iptcFields, "SpecialInstructions");

        // On a full write every block below runs; with an edit list a block runs only when one of
        // the tag keys after the property name was edited. For SetXmpSimpleValue a null value
        // removes the property.
        if (Xmp(DcNamespace + "title", "Name", "XPTitle"))
        {
            SetXmpLangAltValue(description, DcNamespace + "title", title);
        }

        if (Xmp(DcNamespace + "description", "Caption", "ImageDescription", "XPComment"))
        {
            SetXmpLangAltValue(description, DcNamespace + "description", description2);
        }

        if (Xmp(PhotoshopNamespace + "Headline", "Headline"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "Headline", headline);
        }

        if (Xmp(PhotoshopNamespace + "Category", "Category"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "Category", category);
        }

        // On a full write Edited is false, so the supplemental-categories bag is only rewritten
        // when the packet already has that property in element or attribute form; an edit writes
        // it whether or not it exists.
        if (Xmp(PhotoshopNamespace + "SupplementalCategories", "SupplementalCategories") &&
            (Edited("SupplementalCategories") || XmpPropertyExists(PhotoshopNamespace + "SupplementalCategories")))
        {
            SetXmpArrayValues(description, PhotoshopNamespace + "SupplementalCategories", RdfBagName,
                supplementalCategories);
        }

        // Keywords follow the same rule: an edit can add dc:subject, and otherwise it is only
        // refreshed where it already exists.
        if (Xmp(DcNamespace + "subject", "Keywords", "XPKeywords") &&
            (keywordsEdited || XmpPropertyExists(DcNamespace + "subject")))
        {
            SetXmpArrayValues(description, DcNamespace + "subject", RdfBagName, keywordValues);
        }

        // An unedited creator list is rewritten only when both dc:creator and tiff:Artist are
        // present, so a full write never adds dc:creator on its own.
        if (Xmp(DcNamespace + "creator", "Byline", "Artist", "XPAuthor") &&
            (ownershipEdited || (XmpPropertyExists(DcNamespace + "creator") &&
                                 XmpPropertyExists(TiffNamespace + "Artist"))))
        {
            SetXmpArrayValues(description, DcNamespace + "creator", RdfSeqName, ownership);
        }

        if (Xmp(DcNamespace + "rights", "CopyrightNotice", "Copyright"))
        {
            SetXmpLangAltValue(description, DcNamespace + "rights", notice);
        }

        // tiff:Artist is written only on an edit, even on a full write, and takes the first
        // creator; an empty list gives null, which removes the property.
        if (Xmp(TiffNamespace + "Artist", "Byline", "Artist", "XPAuthor") && ownershipEdited)
        {
            SetXmpSimpleValue(description, TiffNamespace + "Artist", ownership.FirstOrDefault());
        }

        if (Xmp(TiffNamespace + "Copyright", "CopyrightNotice", "Copyright"))
        {
            SetXmpSimpleValue(description, TiffNamespace + "Copyright", notice);
        }

        // Computed once before any date is written, so filling CreateDate below cannot make the
        // later date properties act as if the file already had a date.
        bool datesAreInTheFile = DateProperties.Any(HasXmpDate);

        if (Xmp(XmpNamespace + "CreateDate", CaptureTimeKeys))
        {
            // Capture properties compare against the same value they would write.
            SetXmpDateValue(description, XmpNamespace + "CreateDate", realCapture, realCapture, CaptureTimeKeys,
                editedTagKeys, datesAreInTheFile);
        }

        if (Xmp(PhotoshopNamespace + "DateCreated", CaptureTimeKeys))
        {
            SetXmpDateValue(description, PhotoshopNamespace + "DateCreated", realCapture, realCapture,
                CaptureTimeKeys, editedTagKeys, datesAreInTheFile);
        }

        if (Xmp(ExifNamespace + "DateTimeOriginal", CaptureTimeKeys))
        {
            SetXmpDateValue(description, ExifNamespace + "DateTimeOriginal", realCapture, realCapture,
                CaptureTimeKeys, editedTagKeys, datesAreInTheFile);
        }

        if (Xmp(XmpNamespace + "ModifyDate", ModifyTimeKeys))
        {
            // ModifyDate may write a value borrowed from the IPTC creation time, but it is
            // compared only against exifModified; when there is no EXIF DateTime, an existing
            // ModifyDate is left untouched.
            SetXmpDateValue(description, XmpNamespace + "ModifyDate", modified, exifModified, ModifyTimeKeys,
                editedTagKeys, datesAreInTheFile);
        }

        if (Xmp(XmpNamespace + "CreatorTool", "Software"))
        {
            SetXmpSimpleValue(description, XmpNamespace + "CreatorTool", software);
        }

        if (Xmp(ExifNamespace + "UserComment", "UserComment"))
        {
            SetXmpSimpleValue(description, ExifNamespace + "UserComment", userComment);
        }

        if (Xmp(PhotoshopNamespace + "Source", "Source"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "Source", source);
        }

        if (Xmp(PhotoshopNamespace + "Credit", "Credit"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "Credit", credit);
        }

        if (Xmp(PhotoshopNamespace + "Instructions", "SpecialInstructions"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "Instructions", instructions);
        }

        if (Xmp(PhotoshopNamespace + "CaptionWriter", "CaptionWriter"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "CaptionWriter",
                GetFieldValue(iptcFields, "CaptionWriter"));
        }

        if (Xmp(PhotoshopNamespace + "AuthorsPosition", "BylineTitle"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "AuthorsPosition",
                GetFieldValue(iptcFields, "BylineTitle"));
        }

        if (Xmp(IptcCoreNamespace + "Location", "SubLocation"))
        {
            SetXmpSimpleValue(description, IptcCoreNamespace + "Location", GetFieldValue(iptcFields, "SubLocation"));
        }

        if (Xmp(PhotoshopNamespace + "City", "ImageCity"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "City", GetFieldValue(iptcFields, "ImageCity"));
        }

        if (Xmp(PhotoshopNamespace + "State", "ImageProvinceState"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "State",
                GetFieldValue(iptcFields, "ImageProvinceState"));
        }

        if (Xmp(PhotoshopNamespace + "Country", "ImageCountry"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "Country",
                GetFieldValue(iptcFields, "ImageCountry"));
        }

        if (Xmp(IptcCoreNamespace + "CountryCode", "CountryCode"))
        {
            SetXmpSimpleValue(description, IptcCoreNamespace + "CountryCode",
                GetFieldValue(iptcFields, "CountryCode"));
        }

        if (Xmp(PhotoshopNamespace + "TransmissionReference", "OriginalTransmissionReference"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "TransmissionReference",
                GetFieldValue(iptcFields, "OriginalTransmissionReference"));
        }

        // Every member of the creator's contact information.
        foreach ((string tagKey, string member) in ContactInfoMembers)
        {
            // Unlike the blocks above, contact members ignore Xmp: an edited member is written
            // even when its value is empty, which clears it, and an unedited one is considered on
            // full and partial writes alike.
            bool edited = editedTagKeys != null && editedTagKeys.Contains(tagKey);
            string? value = GetFieldValue(iptcFields, tagKey);
            if (!edited && (value is null || ReadXmpContactInfoMember(description, member) is not null))
            {
                // An unedited member is only filled in where the packet lacks it.
                continue;
            }

            SetXmpContactInfoMember(description, member, value);
        }

        if (Xmp(PhotoshopNamespace + "Urgency", "Urgency"))
        {
            SetXmpSimpleValue(description, PhotoshopNamespace + "Urgency", GetFieldValue(iptcFields, "Urgency"));
        }

        if (editedTagKeys != null && editedTagKeys.Contains("SubjectReference"))
        {
            // Only an edit of the subject reference rewrites the stored subject codes.
            SetXmpArrayValues(description, IptcCoreNamespace + "SubjectCode", RdfBagName,
                SubjectCodesOf(GetFieldValue(iptcFields, "SubjectReference")));
        }
        // Whether a field is edited; without a list of edits nothing counts as edited.
        bool Edited(params string[] tagKeys) => editedTagKeys != null && tagKeys.Any(editedTagKeys.Contains);

        // Whether an XMP property is written: every one on a full write, else only those whose
        // fields were edited.
        bool Xmp(XName propertyName, params string[] tagKeys) => editedTagKeys == null || Edited(tagKeys);

        // An unedited list keeps the stored entries when there are any, else the text split up.
        IReadOnlyList<string> Resolve(string tagKey, string? text) =>
            storedEntries != null && storedEntries.TryGetValue(tagKey, out IReadOnlyList<string>? stored) && stored.Count > 0
                ? stored
                : tagKey == "Keywords" ? SplitKeywordText(text) : SplitMultiValueText(text);

        // A property counts as present in either element or attribute form.
        bool XmpPropertyExists(XName propertyName) =>
            description.Element(propertyName) != null || description.Attribute(propertyName) != null;

        // A date counts as present only when its simple value reads back as non-blank text.
        bool HasXmpDate(XName propertyName) =>
            !string.IsNullOrWhiteSpace(ReadXmpSimpleValue(description, propertyName));
    }

    /// <summary>
    /// Whether a requested IIM subject reference and a stored CMP0004 Subject Code carry
    /// the same set of codes.
    /// </summary>
    internal static bool SubjectCodesAgree(string? plannedSubjectReference, string? storedCodes)
        => SubjectCodesOf(plannedSubjectReference).ToHashSet(StringComparer.Ordinal)
            .SetEquals(SplitMultiValueText(storedCodes));

    /// <summary>
    /// Each semicolon-separated entry contributes its first run of exactly eight digits, and the
    /// lookarounds reject longer runs. For example, "a 12345678 b; 123456789; 12345678" gives
    /// ["12345678"]: the nine-digit entry has no match and the repeat is dropped.
    /// </summary>
    private static IReadOnlyList<string> SubjectCodesOf(string? subjectReference)
        => SplitMultiValueText(subjectReference)
            // A CMP0004 code, and only that: the field is a semicolon separated
            // list of such numbers, so the eight digit run is what an entry says.
            .Select(entry => Regex.Match(entry, @"(?<![0-9])[0-9]{8}(?![0-9])"))
            .Where(match => match.Success)
            .Select(match => match.Value)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Splits keyword text on semicolons, commas and line breaks, collapses inner
    /// whitespace and drops duplicates regardless of case.
    /// </summary>
    internal static IReadOnlyList<string> SplitKeywordText(string? text)
    {
        // Null, empty or blank text gives an empty list.
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Trace: "Blue  sky, blue sky;\nSea" splits to "Blue  sky", " blue sky", "" and "Sea".
        // Trimming, dropping empties and collapsing whitespace give "Blue sky", "blue sky", "Sea",
        // and the case-insensitive Distinct keeps the first spelling, leaving ["Blue sky", "Sea"].
        return text
            .Split(';', ',', '\r', '\n')
            .Select(entry => entry.Trim())
            .Where(entry => entry.Length > 0)
            .Select(entry => Regex.Replace(entry, @"\s+", " "))
            .Where(entry => entry.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Collects stored keyword, byline and supplemental-category entries from an IPTC profile under
    /// the same keys that Resolve and the creator fallback look up; a null profile gives an empty
    /// dictionary.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<string>> StoredIimEntries(IptcProfile? profile)
    {
        Dictionary<string, IReadOnlyList<string>> entries = new(StringComparer.Ordinal);
        if (profile == null)
        {
            return entries;
        }

        foreach ((string key, IptcTag tag) in new (string, IptcTag)[]
                 {
                     ("Keywords", IptcTag.Keywords), ("Byline", IptcTag.Byline),
                     ("SupplementalCategories", IptcTag.SupplementalCategories)
                 })
        {
            // Values are trimmed, null values become empty and all empty entries are dropped, so a
            // key is added only when at least one real entry remains.
            List<string> values = profile.GetValues(tag).Select(value => value.Value?.Trim() ?? string.Empty).Where(value => value.Length > 0).ToList();
            if (values.Count > 0)
            {
                entries[key] = values;
            }
        }

        return entries;
    }

    /// <summary>
    /// Returns null when there is no CreatorContactInfo element, otherwise whatever node
    /// ValueNodeOf gives for it.
    /// </summary>
    private static XElement? ContactInfoHolder(XElement description)
    {
        XElement? contactInfo = description.Element(IptcCoreNamespace + "CreatorContactInfo");
        return contactInfo != null ? ValueNodeOf(contactInfo) : null;
    }

    private static string? ReadXmpContactInfoMember(XElement description, string member)
    {
        XElement? holder = ContactInfoHolder(description);
        if (holder == null)
        {
            return null;
        }

        // The element form wins over the attribute form; blank text in either counts as absent, so
        // the caller treats the member as missing.
        string? elementValue = StrictElementValue(holder.Element(IptcCoreNamespace + member));
        string? attributeValue = holder.Attribute(IptcCoreNamespace + member)?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(elementValue))
        {
            return elementValue;
        }

        return string.IsNullOrWhiteSpace(attributeValue) ? null : attributeValue;
    }

    /// <summary>
    /// Edits one member of the creator contact structure and accepts only forms whose members can
    /// be edited in place, throwing InvalidDataException for the others.
    /// </summary>
    private static void SetXmpContactInfoMember(XElement description, string member, string? value)
    {
        value = SanitizeXmlText(value);
        XName contactInfoName = IptcCoreNamespace + "CreatorContactInfo";
        XElement? contactInfo = description.Element(contactInfoName);
        // With no structure and nothing to write there is nothing to remove; otherwise a new
        // structure is created in the rdf:parseType="Resource" form and appended.
        if (contactInfo == null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            contactInfo = new XElement(contactInfoName, new XAttribute(RdfNamespace + "parseType", "Resource"));
            description.Add(contactInfo);
        }

        XElement? nestedDescription = contactInfo.Element(RdfNamespace + "Description");
        bool isResource = string.Equals((string?)contactInfo.Attribute(RdfNamespace + "parseType"), "Resource",
            StringComparison.Ordinal);
        // Members live on a nested rdf:Description when there is one, else directly on the
        // CreatorContactInfo element.
        XElement structure = nestedDescription ?? contactInfo;
        if (structure.Element(RdfNamespace + "value") != null || structure.Attribute(RdfNamespace + "value") != null)
        {
            throw new InvalidDataException(
                "Iptc4xmpCore:CreatorContactInfo is a qualified structure; its members cannot be edited.");
        }

        // An element with no children, no nested description and no Resource parse type is the
        // attribute shorthand: its members are attributes on it, and it may not carry text.
        if (nestedDescription == null && !contactInfo.Elements().Any() && !isResource)
        {
            if (!string.IsNullOrWhiteSpace(contactInfo.Value))
            {
                throw new InvalidDataException(
                    "Iptc4xmpCore:CreatorContactInfo holds text, not a structure; its members cannot be edited.");
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                contactInfo.Attribute(IptcCoreNamespace + member)?.Remove();
            }
            else
            {
                contactInfo.SetAttributeValue(IptcCoreNamespace + member, value.Trim());
            }

            // Once no member attribute is left, the shorthand element is dropped; namespace
            // declarations and xml: attributes do not keep it.
            if (!contactInfo.Attributes().Any(IsContactMemberAttribute))
            {
                contactInfo.Remove();
            }

            return;
        }

        // Child elements without a nested description or a Resource parse type are a form this
        // code does not edit.
        if (nestedDescription == null && !isResource)
        {
            throw new InvalidDataException(
                "Iptc4xmpCore:CreatorContactInfo is in a form whose members cannot be edited.");
        }

        List<XElement> memberElements = structure.Elements(IptcCoreNamespace + member).ToList();
        // A single existing member element with no competing attribute is updated in place through
        // SetQualifiedValue when it can; otherwise its old form is cleared and replaced by plain
        // text.
        if (memberElements.Count == 1 && structure.Attribute(IptcCoreNamespace + member) == null &&
            !string.IsNullOrWhiteSpace(value))
        {
            if (!SetQualifiedValue(memberElements[0], value.Trim()))
            {
                ClearPropertyForm(memberElements[0]);
                memberElements[0].Value = value.Trim();
            }

            return;
        }

        // In every other case (a clear, duplicates, an attribute copy, or no element yet) both
        // forms are removed and at most one fresh element is added, so a member never ends up in
        // two forms.
        structure.Attribute(IptcCoreNamespace + member)?.Remove();
        structure.Elements(IptcCoreNamespace + member).Remove();
        if (!string.IsNullOrWhiteSpace(value))
        {
            structure.Add(new XElement(IptcCoreNamespace + member, value.Trim()));
        }

        // An emptied structure is removed whole; attributes count only as IsContactMemberAttribute
        // judges them.
        if (!structure.Elements().Any() && !structure.Attributes().Any(IsContactMemberAttribute))
        {
            contactInfo.Remove();
        }
    }

    /// <summary>
    /// A member of a qualified structure that a value form has carried to the
    /// block's own element. An attribute on one of those is an xml:lang or a
    /// structure qualifier, and neither is a repeated scalar.
    /// </summary>
    private static bool IsValueQualifierAttribute(XAttribute attribute) => IsContactMemberAttribute(attribute);

    /// <summary>
    /// An attribute counts as a member unless it declares a namespace, is in the xml namespace
    /// (such as xml:lang), or is an rdf attribute listed in RdfSyntaxAttributes; any other rdf
    /// attribute still counts.
    /// </summary>
    private static bool IsContactMemberAttribute(XAttribute attribute) =>
        !attribute.IsNamespaceDeclaration && attribute.Name.Namespace != XNamespace.Xml &&
        (attribute.Name.Namespace != RdfNamespace || !RdfSyntaxAttributes.Contains(attribute.Name));

    /// <summary>
    /// Missing keys and blank values both give null, so every planned value used above is either
    /// null or trimmed non-blank text.
    /// </summary>
    private static string? GetFieldValue(IReadOnlyDictionary<string, FileMetadataField> fields, string tagKey)
    {
        return fields.TryGetValue(tagKey, out FileMetadataField? field) && !string.IsNullOrWhiteSpace(field.Value)
            ? field.Value!.Trim()
            : null;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or null when there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Splits on semicolons only and, unlike SplitKeywordText, keeps entries that differ only in
    /// case: "A; a;A;" gives ["A", "a"].
    /// </summary>
    private static IReadOnlyList<string> SplitMultiValueText(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.Ordinal)
                .ToList();
    }

    /// <summary>
    /// Returns null for blank input; otherwise it tries exact formats, then general invariant
    /// parsing, then the current culture, and returns the trimmed text unchanged when all fail.
    /// </summary>
    private static string? NormalizeMetadataDateTimeForXmp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string text = value.Trim();
        string[] formats =
        [
            "dd.MM.yyyy HH:mm:ss",
            "yyyy:MM:dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyyMMdd HHmmss",
            "dd.MM.yyyy",
            "yyyy:MM:dd",
            "yyyy-MM-dd",
            "yyyyMMdd"
        ];
        // Exact formats come first so day-first and EXIF colon forms are read as intended:
        // "2021:03:04 05:06:07" becomes "2021-03-04T05:06:07", and a date alone such as "20210304"
        // gets midnight, "2021-03-04T00:00:00".
        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces,
                out DateTime exact))
        {
            return exact.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces,
                out DateTimeOffset offset))
        {
            // The offset is dropped and the clock time kept as written:
            // "2021-03-04T05:06:07+02:00" matches no exact format and becomes
            // "2021-03-04T05:06:07".
            return offset.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        // This last attempt depends on the machine's culture, so the same text can normalise
        // differently on different systems.
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime current))
        {
            return current.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        // Never drop a value this service does not recognise.
        return text;
    }

    /// <summary>
    /// Writes a date property. An edited value is always written; an absent property is
    /// only filled in when the file carries no other date property, and a present one is
    /// left alone when it already reads back as the expected instant.
    /// </summary>
    private static void SetXmpDateValue(XElement description, XName propertyName, string? value,
        string? valueThisPropertyReadsBackInto, IReadOnlyList<string> tagKeys, IReadOnlySet<string>? editedTagKeys,
        bool datesAreInTheFile)
    {
        // An edit to any of the property's tag keys writes the value as given, so a null edit
        // removes the property.
        if (editedTagKeys != null && tagKeys.Any(editedTagKeys.Contains))
        {
            SetXmpSimpleValue(description, propertyName, value);
            return;
        }

        string? existing = ReadXmpSimpleValue(description, propertyName);
        // An absent property is filled only when none of the date properties had a value before
        // writing began.
        if (string.IsNullOrWhiteSpace(existing))
        {
            if (!datesAreInTheFile)
            {
                SetXmpSimpleValue(description, propertyName, value);
            }

            return;
        }

        // Without an expected value a present property is kept as it is.
        if (string.IsNullOrWhiteSpace(valueThisPropertyReadsBackInto))
        {
            return;
        }

        // Comparing the instants rather than the text keeps an unchanged value untouched.
        if (string.Equals(NormalizeMetadataDateTimeForXmp(FormatXmpDateTimeForDisplay(existing)),
                valueThisPropertyReadsBackInto.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        // Otherwise the property is overwritten with the value it should read back as.
        SetXmpSimpleValue(description, propertyName,
            valueThisPropertyReadsBackInto);
    }

    /// <summary>
    /// Removes the attribute form of a property and every repeated element after the
    /// first, so a refreshed element cannot coexist with a stale one.
    /// </summary>
    private static void RemoveXmpAttributeForm(XElement description, XName propertyName)
    {
        // Runs before a simple value is written so the value has one home: the attribute form is
        // dropped and only the first element is kept.
        description.Attribute(propertyName)?.Remove();
        // Copied to a list first so that removing nodes does not disturb the live enumeration of
        // Elements.
        foreach (XElement element in description.Elements(propertyName).Skip(1).ToList())
        {
            element.Remove();
        }
    }

    /// <summary>
    /// The local names of properties that the description holds as more than one element.
    /// </summary>
    private static IReadOnlyList<string> PropertiesRepeated(XDocument document)
    {
        // Without a description the answer is an empty list.
        XElement? description = GetRawXmpDescription(document);
        if (description == null)
        {
            return [];
        }

        // Grouping is by full name, so only repeats within one namespace count; Distinct then
        // merges local names that repeat under two namespaces, so two repeated "Title" properties
        // in different namespaces give one "Title".
        return description.Elements()
            .GroupBy(element => element.Name)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key.LocalName)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Sets a property to a single plain or qualified value, or removes it when the sanitised value
    /// is blank.
    /// </summary>
    private static void SetXmpSimpleValue(XElement description, XName propertyName, string? value)
    {
        value = SanitizeXmlText(value);
        RemoveXmpAttributeForm(description, propertyName);
        XElement? existing = description.Element(propertyName);
        if (string.IsNullOrWhiteSpace(value))
        {
            existing?.Remove();
            return;
        }

        // A new property is appended after the existing children.
        if (existing == null)
        {
            existing = new XElement(propertyName);
            description.Add(existing);
        }

        // When SetQualifiedValue returns true it has stored the value inside the existing
        // qualified form, and nothing more is done.
        if (SetQualifiedValue(existing, value.Trim()))
        {
            return;
        }

        // Not a qualified value: the property's former form is replaced by plain text.
        ClearPropertyForm(existing);
        existing.Value = value.Trim();
    }
}

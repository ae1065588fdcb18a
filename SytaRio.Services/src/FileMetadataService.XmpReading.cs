/*
 * Reads and writes the XMP rdf:Description element. It checks the application's own JSON blocks
 * before they are rewritten, writes one such block back as a single property, strips characters
 * that XML cannot hold, and maps standard Dublin Core, Photoshop, TIFF, EXIF and IPTC Core
 * properties into EXIF-keyed and IPTC-keyed dictionaries. The readers are layered: the simple,
 * language-alternative and array readers pick between the attribute and element forms, and most of
 * them settle a node's own value through StrictElementValue. In strict mode, dates stay raw,
 * subject codes are read, and caveats and conflicts between copies of a field are reported. Input
 * that cannot be read without guessing raises InvalidDataException.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>The given keys together with every key that shares an alias group with one of them.</summary>
    private static HashSet<string> WithAliasTwins(IReadOnlySet<string> keys)
    {
        // Keys are compared ordinally, so keys that differ only in case stay distinct. The result
        // starts as a copy, so the caller's set is never modified.
        var withTwins = new HashSet<string>(keys, StringComparer.Ordinal);
        foreach (var group in AliasedFields)
        {
            // A group is pulled in whole as soon as any one of its members is requested. For
            // example, if a group holds A and B and keys is {A}, the result is {A, B}. Keys that
            // belong to no group pass through unchanged, and an empty input gives an empty set.
            if (group.Any(member => keys.Contains(member.Key)))
            {
                withTwins.UnionWith(group.Select(member => member.Key));
            }
        }

        return withTwins;
    }

    /// <summary>
    /// The application's own block, judged on its own terms. One that spells a field two different ways names
    /// two truths this product writes; turning it into single values would keep whichever arrived first and
    /// discard the rest, a guess written onto someone else's file.
    /// </summary>
    private static void ValidateOwnBlocks(XElement description)
    {
        // A value counts as too deep when eight or more rdf:value elements enclose it. This is the
        // same figure at which StrictElementValueAt and ReadXmpLangAltValue stop resolving, so a
        // packet they would give up on is refused outright instead.
        if (description.Descendants(RdfNamespace + "value").Any(value => value.Ancestors(RdfNamespace + "value").Count() >= 8))
        {
            throw new InvalidDataException("The XMP packet nests a value deeper than this application resolves; the metadata was not changed rather than guessed.");
        }

        // Both blocks go through the same checks in this order: a value given twice, a form that
        // cannot be read, then fields that conflict inside the JSON.
        foreach (var blockName in new[] { SytaRioExifJsonName, SytaRioIptcJsonName })
        {
            if (description.Elements(blockName).Any(AnyValueSaidTwice))
            {
                throw new InvalidDataException($"The XMP packet's own {blockName.LocalName} block is written both as text and as rdf:value; the metadata was not changed rather than guessed.");
            }

            // A block element this product cannot read as a simple string is not "empty" and must not be
            // accepted as absent and overwritten.
            if (description.Elements(blockName).Any(element => StrictElementValue(element) is null && SaysSomething(element) || HoldsPopulatedList(element)))
            {
                // The condition reads as "no simple value yet carries something", or "holds a
                // populated list". Because && binds tighter than ||, a populated list alone is
                // enough to refuse.
                throw new InvalidDataException($"The XMP packet's own {blockName.LocalName} block is in a form that cannot be read; the metadata was not changed rather than lose what it holds.");
            }

            // A block must not give the same field two different values either.
            foreach (var text in description.Elements(blockName)
                .Select(StrictElementValue)
                .Append(description.Attribute(blockName)?.Value)
                .Where(text => !string.IsNullOrWhiteSpace(text)))
            {
                // Each element copy and the attribute copy are parsed separately. Blank texts are
                // skipped, so an empty or missing block passes.
                IReadOnlyList<FileMetadataField> block;
                try
                {
                    // Strict parsing is used here. JSON, unsupported-type and argument errors all
                    // become InvalidDataException, with the original kept as the inner exception,
                    // so callers deal with one type.
                    block = DeserializeFields(text!, strict: true);
                }
                catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
                {
                    // The block is not a list of fields this product can read; overwriting it would lose what it holds.
                    throw new InvalidDataException($"The XMP packet's own {blockName.LocalName} block cannot be read; the metadata was not changed rather than lose what it holds.", exception);
                }

                // Non-blank fields are grouped by TagKey, and their trimmed values are compared
                // ordinally. For example, Artist "Ann" and Artist " Ann " count as one value and
                // pass, while Artist "Ann" and Artist "Bo" report Artist. A key repeated with the
                // same value is allowed.
                var disagreeing = block
                    .Where(field => !string.IsNullOrWhiteSpace(field.Value))
                    .GroupBy(field => field.TagKey, StringComparer.Ordinal)
                    .Where(group => group.Select(field => field.Value.Trim()).Distinct(StringComparer.Ordinal).Count() > 1)
                    .Select(group => group.Key)
                    .ToList();
                // Every disagreeing key is named in one message, joined with ", ".
                if (disagreeing.Count > 0)
                {
                    throw new InvalidDataException($"The XMP packet's own {blockName.LocalName} block gives {string.Join(", ", disagreeing)} two different values; the metadata was not changed rather than guessed.");
                }
            }
        }
    }

    /// <summary>
    /// Whether a block node carries anything beyond structure. Element text and attributes count; whitespace
    /// between child elements does not, so a structured block still reads as empty.
    /// </summary>
    private static bool SaysSomething(XElement element) =>
        !string.IsNullOrWhiteSpace(element.Value)
        || element.DescendantsAndSelf()
            .SelectMany(node => node.Attributes())
            .Any(attribute =>
                !attribute.IsNamespaceDeclaration
                && attribute.Name.Namespace != XNamespace.Xml
                && attribute.Name != RdfNamespace + "parseType"
                && attribute.Name != RdfNamespace + "nodeID"
                && attribute.Name != RdfNamespace + "about"
                && attribute.Name != RdfNamespace + "datatype"
                && attribute.Name != RdfNamespace + "ID"
                && !string.IsNullOrWhiteSpace(attribute.Value));

    /// <summary>
    /// Replaces the block named elementName with json, or removes it when json is blank. Every
    /// check that can throw runs before the first change, so a refused call leaves the description
    /// exactly as it was. Afterwards the block exists at most once, and only in element form.
    /// </summary>
    private static void SetRawXmpCustomJson(XElement description, XName elementName, string? json)
    {
        // Sanitizing first means a json made only of invalid characters or whitespace ends up
        // blank and takes the removal path.
        json = SanitizeXmlText(json);

        // Found, kept, or created: the application's own block is this one property. A packet written by a tool
        // that spells a property twice would otherwise have its first copy replaced and the second one left
        // behind, where reading takes one of them and ignores the other; the block would come back everywhere
        // except here.
        var count = description.Elements(elementName).Count();
        // Zero or one copy proceeds; two or more are refused before anything is touched.
        if (count > 1)
        {
            throw new InvalidDataException($"The XMP packet holds the application's own {elementName.LocalName} block {count} times; the metadata was not changed rather than guessed.");
        }

        // A block written both as an attribute and as an element must not disagree about any field.
        if (description.Attribute(elementName) is { } blockAttribute && description.Element(elementName) is { } blockElement)
        {
            var answeredByElement = DeserializeFields(StrictElementValue(blockElement)!, strict: false)
                .Where(field => !string.IsNullOrWhiteSpace(field.Value))
                .ToDictionary(field => field.TagKey, field => field.Value.Trim(), StringComparer.Ordinal);
            var disagreeing = DeserializeFields(blockAttribute.Value, strict: false)
                .Where(field => !string.IsNullOrWhiteSpace(field.Value)
                    && answeredByElement.TryGetValue(field.TagKey, out var answer)
                    && !string.Equals(answer, field.Value.Trim(), StringComparison.Ordinal))
                .Select(field => field.TagKey)
                .ToList();
            if (disagreeing.Count > 0)
            {
                throw new InvalidDataException($"The XMP packet's own {elementName.LocalName} block says two different things for {string.Join(", ", disagreeing)}; the metadata was not changed rather than guessed.");
            }
        }

        // The attribute form is dropped in every case that gets this far, so from here on the
        // block can live only in the element.
        RemoveXmpAttributeForm(description, elementName);

        var element = description.Element(elementName);
        if (string.IsNullOrWhiteSpace(json))
        {
            // A blank json leaves no block at all.
            element?.Remove();
            return;
        }

        if (element is null)
        {
            // A missing block is appended as the description's last child.
            element = new XElement(elementName);
            description.Add(element);
        }

        // Where the node cannot be refreshed in place, its attributes are cleared and it is written as plain text.
        if (SetQualifiedValue(element, json))
        {
            // A true result ends the write here, and the node's attributes are left as they are.
            return;
        }

        // Otherwise every attribute except namespace declarations and xml:lang is removed. ToList
        // takes a snapshot, so removing attributes does not disturb the loop. This leaves no
        // rdf:value or rdf:parseType behind to contradict the plain text set next.
        foreach (var attribute in element.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration && attribute.Name != XNamespace.Xml + "lang").ToList())
        {
            attribute.Remove();
        }

        // Assigning Value replaces all child nodes with a single text node.
        element.Value = json;
    }

    /// <summary>
    /// Removes characters that are invalid in XML, then trims. Null stays null, and a string that
    /// is only invalid characters becomes empty.
    /// </summary>
    private static string? SanitizeXmlText(string? value) => WithoutInvalidXmlCharacters(value)?.Trim();

    private static string? WithoutInvalidXmlCharacters(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        StringBuilder? builder = null;
        for (var index = 0; index < value.Length; index++)
        {
            // A high surrogate followed by a low surrogate is a valid pair and is copied as two
            // characters. A lone surrogate fails IsXmlChar and is dropped.
            var isSurrogatePair = index + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[index + 1], value[index]);
            var isValid = isSurrogatePair || XmlConvert.IsXmlChar(value[index]);
            if (!isValid && builder is null)
            {
                builder = new StringBuilder(value.Length);
                builder.Append(value, 0, index);
            }

            if (isValid)
            {
                builder?.Append(value, index, isSurrogatePair ? 2 : 1);
            }

            if (isSurrogatePair)
            {
                // Steps past the low half that was already copied with its pair.
                index++;
            }
        }

        return builder?.ToString() ?? value;
    }

    private static void SanitizeXmpDocument(XDocument document)
    {
        if (document.Root is null)
        {
            return;
        }

        // The root and every element beneath it are visited, and attribute values are cleaned on
        // each one.
        foreach (var element in document.Root.DescendantsAndSelf())
        {
            foreach (var attribute in element.Attributes().ToList())
            {
                // A null result is stored as empty. Assignment happens only when something
                // changed, so untouched values are not rewritten.
                var sanitized = WithoutInvalidXmlCharacters(attribute.Value) ?? string.Empty;
                if (!string.Equals(attribute.Value, sanitized, StringComparison.Ordinal))
                {
                    attribute.Value = sanitized;
                }
            }

            // Only leaf elements have their text rewritten, because assigning Value on an element
            // with children would replace those children.
            if (!element.HasElements)
            {
                var sanitized = WithoutInvalidXmlCharacters(element.Value) ?? string.Empty;
                if (!string.Equals(element.Value, sanitized, StringComparison.Ordinal))
                {
                    element.Value = sanitized;
                }
            }
        }
    }

    /// <summary>
    /// Only non-blank values are written into the dictionaries, so an entry the caller already
    /// holds survives when the packet lacks that property, and is overwritten when the packet has
    /// it. strict keeps dates raw, reads subject codes, and enables caveats and conflicts when
    /// those collections are supplied.
    /// </summary>
    private static void ReadMappedRawXmpFields(
        XElement description,
        IDictionary<string, string> exifValues,
        IDictionary<string, string> iptcValues,
        bool strict = false,
        IDictionary<string, string>? conflicts = null,
        ICollection<string>? caveats = null)
    {
        var title = ReadXmpLangAltValue(description, DcNamespace + "title", strict);
        var caption = ReadXmpLangAltValue(description, DcNamespace + "description", strict);
        var headline = ReadXmpSimpleValue(description, PhotoshopNamespace + "Headline");
        var category = ReadXmpSimpleValue(description, PhotoshopNamespace + "Category");
        var supplementalCategories = ReadXmpArrayValues(description, PhotoshopNamespace + "SupplementalCategories");
        var keywords = ReadXmpArrayValues(description, DcNamespace + "subject");
        var creators = ReadXmpArrayValues(description, DcNamespace + "creator");
        // Creators are joined with "; ", so ["Ann", "Bo"] becomes "Ann; Bo". When there are no
        // creators, the result is null.
        var byline = creators.Count == 0 ? null : string.Join("; ", creators);
        var titledCopyright = ReadXmpLangAltValue(description, DcNamespace + "rights", strict);
        var plainCopyright = ReadXmpSimpleValue(description, TiffNamespace + "Copyright");
        var copyright = titledCopyright ?? plainCopyright;
        var createdDate = ReadXmpSimpleValue(description, PhotoshopNamespace + "DateCreated");
        var createDate = ReadXmpSimpleValue(description, XmpNamespace + "CreateDate");
        var dateTimeOriginal = ReadXmpSimpleValue(description, ExifNamespace + "DateTimeOriginal");
        // The creation date is chosen in this priority: photoshop:DateCreated, then
        // xmp:CreateDate, then exif:DateTimeOriginal.
        var createdDateTime = createdDate ?? createDate ?? dateTimeOriginal;
        var shownCreatedDateTime = strict ? createdDateTime : FormatXmpDateTimeForDisplay(createdDateTime);
        // When xmp:ModifyDate is blank, the modify date falls back to xmp:CreateDate.
        var modifyDate = ReadXmpSimpleValue(description, XmpNamespace + "ModifyDate") ?? ReadXmpSimpleValue(description, XmpNamespace + "CreateDate");
        var shownModifyDate = strict ? modifyDate : FormatXmpDateTimeForDisplay(modifyDate);

        // Subject codes are only compared, never shown, so they are read in strict mode alone.
        IReadOnlyList<string> subjectCodes = strict ? ReadXmpArrayValues(description, IptcCoreNamespace + "SubjectCode") : Array.Empty<string>();
        if (subjectCodes.Count > 0)
        {
            iptcValues[XmpSubjectCodeKey] = string.Join("; ", subjectCodes);
        }

        // A caveat is only a note. The values involved are still joined and recorded below.
        if (strict && caveats is not null)
        {
            foreach (var (label, entries) in new (string Label, IReadOnlyList<string> Entries)[]
            {
                ("keywords", keywords),
                ("supplemental categories", supplementalCategories),
                ("creators", creators),
                ("subject codes", subjectCodes)
            })
            {
                // Entries are joined with "; ", so an entry that itself contains ';' is flagged
                // once per list label.
                if (entries.Any(value => value.Contains(';', StringComparison.Ordinal)))
                {
                    caveats.Add($"one of its XMP {label} has a ';' inside it, which this comparison cannot tell from two entries");
                }
            }

            foreach (var propertyName in new[] { DcNamespace + "title", DcNamespace + "description", DcNamespace + "rights" })
            {
                if (HasAnotherLanguageAlternative(description, propertyName))
                {
                    caveats.Add($"its XMP {propertyName.LocalName} carries a language alternative beside x-default saying something else");
                }
            }
        }

        if (strict && conflicts is not null)
        {
            // Each call compares the packet's separate copies of one field, including the raw date
            // candidates rather than the chosen one.
            AddXmpDisagreement(conflicts, "CopyrightNotice", ("dc:rights", titledCopyright), ("tiff:Copyright", plainCopyright));
            AddXmpDisagreement(conflicts, "CreatedDateTime", ("photoshop:DateCreated", createdDate), ("xmp:CreateDate", createDate), ("exif:DateTimeOriginal", dateTimeOriginal));
            // The Byline check compares only the first creator against tiff:Artist.
            AddXmpDisagreement(conflicts, "Byline", ("dc:creator", creators.FirstOrDefault()), ("tiff:Artist", ReadXmpSimpleValue(description, TiffNamespace + "Artist")));
        }

        var source = ReadXmpSimpleValue(description, PhotoshopNamespace + "Source");
        var credit = ReadXmpSimpleValue(description, PhotoshopNamespace + "Credit");
        var instructions = ReadXmpSimpleValue(description, PhotoshopNamespace + "Instructions");
        var captionWriter = ReadXmpSimpleValue(description, PhotoshopNamespace + "CaptionWriter");
        var authorsPosition = ReadXmpSimpleValue(description, PhotoshopNamespace + "AuthorsPosition");
        var location = ReadXmpSimpleValue(description, IptcCoreNamespace + "Location");
        var city = ReadXmpSimpleValue(description, PhotoshopNamespace + "City");
        var state = ReadXmpSimpleValue(description, PhotoshopNamespace + "State");
        var country = ReadXmpSimpleValue(description, PhotoshopNamespace + "Country");
        var countryCode = ReadXmpSimpleValue(description, IptcCoreNamespace + "CountryCode");
        var transmissionReference = ReadXmpSimpleValue(description, PhotoshopNamespace + "TransmissionReference");
        var urgency = ReadXmpSimpleValue(description, PhotoshopNamespace + "Urgency");
        var creatorTool = ReadXmpSimpleValue(description, XmpNamespace + "CreatorTool");
        var userComment = ReadXmpSimpleValue(description, ExifNamespace + "UserComment");

        AddMappedSidecarValue(iptcValues, "Name", title);
        AddMappedSidecarValue(iptcValues, "Caption", caption);
        AddMappedSidecarValue(iptcValues, "Headline", headline);
        AddMappedSidecarValue(iptcValues, "Category", category);
        AddMappedSidecarValue(iptcValues, "SupplementalCategories", supplementalCategories.Count == 0 ? null : string.Join("; ", supplementalCategories));
        AddMappedSidecarValue(iptcValues, "Keywords", keywords.Count == 0 ? null : string.Join("; ", keywords));
        AddMappedSidecarValue(iptcValues, "Byline", byline);
        AddMappedSidecarValue(iptcValues, "CopyrightNotice", copyright);
        AddMappedSidecarValue(iptcValues, "CreatedDateTime", shownCreatedDateTime);
        AddMappedSidecarValue(iptcValues, "Source", source);
        AddMappedSidecarValue(iptcValues, "Credit", credit);
        AddMappedSidecarValue(iptcValues, "SpecialInstructions", instructions);
        AddMappedSidecarValue(iptcValues, "CaptionWriter", captionWriter);
        AddMappedSidecarValue(iptcValues, "BylineTitle", authorsPosition);
        AddMappedSidecarValue(iptcValues, "SubLocation", location);
        AddMappedSidecarValue(iptcValues, "ImageCity", city);
        AddMappedSidecarValue(iptcValues, "ImageProvinceState", state);
        AddMappedSidecarValue(iptcValues, "ImageCountry", country);
        AddMappedSidecarValue(iptcValues, "CountryCode", countryCode);
        AddMappedSidecarValue(iptcValues, "OriginalTransmissionReference", transmissionReference);
        AddMappedSidecarValue(iptcValues, "Urgency", urgency);
        // Each contact-info member read from the packet lands under its paired IPTC key.
        foreach (var (key, memberName) in ContactInfoMembers)
        {
            AddMappedSidecarValue(iptcValues, key, ReadXmpContactInfoMember(description, memberName));
        }

        // Title feeds XPTitle and XPSubject, and caption feeds ImageDescription and XPComment.
        AddMappedSidecarValue(exifValues, "XPTitle", title);
        AddMappedSidecarValue(exifValues, "ImageDescription", caption);
        AddMappedSidecarValue(exifValues, "XPComment", caption);
        AddMappedSidecarValue(exifValues, "XPSubject", title);
        // Artist falls back to tiff:Artist when there is no dc:creator, while XPAuthor comes only
        // from the creators.
        AddMappedSidecarValue(exifValues, "Artist", byline ?? ReadXmpSimpleValue(description, TiffNamespace + "Artist"));
        AddMappedSidecarValue(exifValues, "XPAuthor", byline);
        AddMappedSidecarValue(exifValues, "Copyright", copyright);
        AddMappedSidecarValue(exifValues, "XPKeywords", keywords.Count == 0 ? null : string.Join("; ", keywords));
        AddMappedSidecarValue(exifValues, "DateTimeOriginal", shownCreatedDateTime);
        // DateTime takes the modify date and falls back to the created date.
        AddMappedSidecarValue(exifValues, "DateTime", shownModifyDate ?? shownCreatedDateTime);
        AddMappedSidecarValue(exifValues, "Software", creatorTool);
        AddMappedSidecarValue(exifValues, "UserComment", userComment);
    }

    /// <summary>
    /// Records a conflict when the packet's copies of one field say different things, or when some copies are
    /// present and others are empty.
    /// </summary>
    private static void AddXmpDisagreement(IDictionary<string, string> conflicts, string tagKey, params (string Label, string? Value)[] candidates)
    {
        // Only non-blank copies take part, and they are trimmed.
        var present = candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Value))
            .Select(candidate => (candidate.Label, Value: candidate.Value!.Trim()))
            .ToList();
        // When no copy has a value, nothing is recorded.
        if (present.Count == 0)
        {
            return;
        }

        // Values are compared after CanonicalFieldValue, so two spellings that canonicalize the
        // same count as agreement.
        var disagree = present.Select(candidate => CanonicalFieldValue(tagKey, candidate.Value)).Distinct(StringComparer.Ordinal).Count() > 1;
        var missing = candidates
            .Where(candidate => string.IsNullOrWhiteSpace(candidate.Value))
            .Select(candidate => candidate.Label)
            .ToList();
        // All copies agreeing with none empty is the only case without a record.
        if (!disagree && missing.Count == 0)
        {
            return;
        }

        var statements = present
            .Select(candidate => $"{candidate.Label} says '{candidate.Value}'")
            .Concat(missing.Select(property => $"{property} has no value"));
        // This overwrites any earlier entry for the same tagKey.
        conflicts[tagKey] = string.Join(", ", statements);
    }

    /// <summary>Whether a language alternative says something other than the x-default entry.</summary>
    private static bool HasAnotherLanguageAlternative(XElement description, XName propertyName)
    {
        var element = description.Element(propertyName);
        var alternative = element is null ? null : ValueNodeOf(element).Element(RdfAltName);
        if (alternative is null)
        {
            // When there is no such property or it has no rdf:Alt, there is nothing to compare.
            return false;
        }

        // The first x-default entry's value is the reference. When no x-default exists, it is
        // null, and any non-blank other entry counts as saying something else.
        var preferred = StrictElementValue(ListEntries(alternative).FirstOrDefault(IsDefaultAlternative));
        // Several x-default entries that differ among themselves (with null read as empty) also
        // count.
        if (ListEntries(alternative).Where(IsDefaultAlternative).Select(item => StrictElementValue(item) ?? string.Empty).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            return true;
        }

        return ListEntries(alternative)
            .Where(item => !IsDefaultAlternative(item))
            .Select(StrictElementValue)
            .Any(value => !string.IsNullOrWhiteSpace(value) && !string.Equals(value, preferred, StringComparison.Ordinal));
    }

    /// <summary>
    /// Blank values are skipped; otherwise the trimmed value is stored, replacing any existing
    /// entry.
    /// </summary>
    private static void AddMappedSidecarValue(IDictionary<string, string> target, string tagKey, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[tagKey] = value.Trim();
        }
    }

    private static string? ReadXmpSimpleValue(XElement description, XName propertyName)
    {
        // The attribute form wins. A blank attribute falls through to the element's own value.
        var attribute = description.Attribute(propertyName)?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(attribute))
        {
            return attribute;
        }

        return StrictElementValue(description.Element(propertyName));
    }

    private static string? ReadXmpLangAltValue(XElement description, XName propertyName, bool strict = false)
    {
        var attributeValue = description.Attribute(propertyName)?.Value?.Trim();
        var simpleValue = string.IsNullOrWhiteSpace(attributeValue) ? null : attributeValue;
        var element = description.Element(propertyName);
        if (element is null)
        {
            // With no element form, the attribute's value is used, or null when it is blank.
            return simpleValue;
        }

        var alternative = ValueNodeOf(element).Element(RdfAltName);
        if (alternative is null)
        {
            // An element without rdf:Alt is read as a simple value, falling back to the attribute.
            return StrictElementValue(element) ?? simpleValue;
        }

        if (ListEntries(alternative).Any(item => item.Descendants(RdfNamespace + "value").Any(value => value.Ancestors(RdfNamespace + "value").Count() >= 8)))
        {
            // Over-nested alternatives yield null even when the attribute holds a value, mirroring
            // the refusal in ValidateOwnBlocks.
            return null;
        }

        var preferred = ListEntries(alternative).FirstOrDefault(IsDefaultAlternative);
        var defaultValue = StrictElementValue(preferred);
        if (preferred is not null && !strict)
        {
            // Outside strict mode, an x-default entry wins, falling back to the attribute when its
            // own value is blank.
            return defaultValue ?? simpleValue;
        }

        // In strict mode, or when there is no x-default, the first non-blank entry in document
        // order is taken. That entry can be a non-default language even when an x-default sits
        // later in the list.
        return ListEntries(alternative).Select(StrictElementValue).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? simpleValue;
    }

    /// <summary>
    /// Reads a node's own simple value and nothing else.
    /// </summary>
    private static string? StrictElementValue(XElement? element) => StrictElementValueAt(element, 0);

    /// <summary>
    /// Resolution order: an rdf:value child of the node's holder, recursing when it has children;
    /// the holder's rdf:value attribute when the holder is a different node; null for a structure;
    /// the element's text; and finally the element's own rdf:value attribute. Results are trimmed,
    /// and blank becomes null.
    /// </summary>
    private static string? StrictElementValueAt(XElement? element, int depth)
    {
        if (element is null)
        {
            return null;
        }

        var value = NodeHolder(element);
        var structured = value.Element(RdfNamespace + "value");
        if (structured is not null)
        {
            if (depth >= 8)
            {
                // Past eight levels of rdf:value the node reads as having no value, and no
                // exception is raised.
                return null;
            }

            if (structured.HasElements)
            {
                // A value node's body is structure, not a single value, so recurse into it rather than reading
                // it as text. Depth is capped so a deeply nested sidecar cannot exhaust the stack.
                return StrictElementValueAt(structured, depth + 1);
            }

            var text = structured.Value?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                // An empty rdf:value element can still carry its value as an rdf:value attribute.
                text = structured.Attribute(RdfNamespace + "value")?.Value?.Trim();
            }

            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return null;
        }

        if (!ReferenceEquals(value, element))
        {
            var attribute = value.Attribute(RdfNamespace + "value");
            if (attribute is not null)
            {
                // An attribute that is present but blank gives null without falling back to the
                // element's text.
                return string.IsNullOrWhiteSpace(attribute.Value) ? null : attribute.Value.Trim();
            }
        }

        if (IsStructureForm(element))
        {
            // A structure's element text is insignificant whitespace, not a field value.
            return null;
        }

        // Element text spans all descendant text, trimmed.
        var elementText = element.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(elementText))
        {
            return elementText;
        }

        var valueAttribute = element.Attribute(RdfNamespace + "value")?.Value?.Trim();
        return string.IsNullOrWhiteSpace(valueAttribute) ? null : valueAttribute;
    }

    private static IReadOnlyList<string> ReadXmpArrayValues(XElement description, XName propertyName)
    {
        // The element form wins whenever it yields at least one entry. Otherwise the attribute is
        // used, and when neither has a value the result is empty. The attribute is not split, so
        // "a, b" stays one entry.
        var fromElement = ReadXmpArrayElementValues(description.Element(propertyName));
        if (fromElement.Count > 0)
        {
            return fromElement;
        }

        var attributeValue = description.Attribute(propertyName)?.Value?.Trim();
        // A simple attribute value reads as an array of one.
        return string.IsNullOrWhiteSpace(attributeValue) ? [] : [attributeValue];
    }
}

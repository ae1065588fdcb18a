/*
 * Resolves search field codes to metadata field descriptors, and builds and reads back metadata
 * edit operation plans. MetadataFieldCodes keeps a curated table of codes. Each code is tied to a
 * storage tier (indexed column, full-text column or catalog JSON) and to its EXIF/IPTC source
 * tags. Lookups try curated codes, legacy keys or section-qualified codes such as "EXIF.Model",
 * and otherwise build a mechanical code from the tag name. MetadataOperationPlan turns file paths
 * and field updates into an OperationPlan: a single-field item stores its raw value, and a
 * multi-field item stores a JSON map keyed by tag key. The TryRead methods parse that layout back
 * using the ", " join that BuildItem writes into FieldKey.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace SytaRio.Core.Models;

/// <summary>
/// Every lookup table here is case-insensitive, and static fields initialise in textual order, so
/// the alias tables must stay above CuratedList or it would capture null aliases.
/// </summary>
public static class MetadataFieldCodes {
    private const string DateHint = "DD-MM-YYYY[ HH:MM:SS]";
    private const string NumberHint = "100";
    public const char SectionSeparator = '.';
    /// <summary>
    /// Maps a filter value to an interchangeable group of extensions: "jpg" and "jpeg" each expand
    /// to both spellings, and "raw" expands to the listed raw formats.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> FileTypeAliases =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
            ["raw"] = [
        "nef", "cr2", "cr3", "arw", "dng", "orf", "rw2", "raf", "pef", "sr2", "srw",
        "kdc", "x3f", "erf", "mos", "mrw", "3fr", "iiq", "mef", "rwl", "srf", "gpr"],
            ["jpeg"] = ["jpg", "jpeg"],
            ["jpg"] = ["jpg", "jpeg"]
        };
    /// <summary>
    /// Maps user-facing release words to stored status values, so "ready" matches either "attached"
    /// or "no_release_needed".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ReleaseAliases =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
            ["missing"] = ["required_missing"],
            ["ready"] = ["attached", "no_release_needed"],
            ["editorial"] = ["editorial_only"]
        };
    /// <summary>
    /// Order matters: ForTag and ForTagGroupedAlias return the first matching entry. Codes must be
    /// unique ignoring case, because the ToDictionary below throws on a duplicate and fails type
    /// initialisation.
    /// </summary>
    private static readonly IReadOnlyList<MetadataFieldCode> CuratedList = [
        Indexed("DATE", "date_taken", SearchFieldValueKind.DateTime, SearchComparison.Equals, DateHint,
            [Exif("DateTimeOriginal"), Exif("DateTimeDigitized"), Exif("DateTime"), Iptc("CreatedDateTime")]),
        Indexed("TYPE", "file_type", SearchFieldValueKind.Text, SearchComparison.Equals, "jpg", aliases: FileTypeAliases),
        Indexed("RELEASE", "release_status", SearchFieldValueKind.Text, SearchComparison.Equals, "ready", aliases: ReleaseAliases),
        Indexed("CAMERA", "camera_model", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty,
            [Exif("Model")]),
        Indexed("LENS", "lens_model", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty,
            [Exif("LensModel")]),
        Indexed("ISO", "iso", SearchFieldValueKind.Number, SearchComparison.Equals, NumberHint,
            [Exif("PhotographicSensitivity"), Exif("ISOSpeedRatings"), Exif("ISO")]),
        Indexed("FILENAME", "filename", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty),
        Indexed("PATH", "path", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty),
        Indexed("RELPATH", "relative_path", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty),
        Indexed("CATALOG", "catalog_id", SearchFieldValueKind.Text, SearchComparison.Equals, string.Empty),
        FullText("KEYWORDS", "keywords", Iptc("Keywords"), Exif("XPKeywords"), Iptc("SubjectReference"), Iptc("SupplementalCategories"), Iptc("Category")),
        FullText("DESCRIPTION", "description", Iptc("Caption"), Exif("ImageDescription"), Exif("UserComment"), Iptc("SpecialInstructions"), Iptc("Name")),
        Json("DATETIMEORIG", SearchFieldValueKind.DateTime, SearchComparison.Equals, DateHint, Exif("DateTimeOriginal")),
        Json("DATETIMEDIG", SearchFieldValueKind.DateTime, SearchComparison.Equals, DateHint, Exif("DateTimeDigitized")),
        Json("DATETIMEMOD", SearchFieldValueKind.DateTime, SearchComparison.Equals, DateHint, Exif("DateTime")),
        Json("CREATEDDATE", SearchFieldValueKind.DateTime, SearchComparison.Equals, DateHint, Iptc("CreatedDateTime")),
        Json("TITLE", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("Name")),
        Json("HEADLINE", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("Headline")),
        Json("CAPTION", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("Caption")),
        Json("CREATOR", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("Byline"), Exif("Artist")),
        Json("COPYRIGHT", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("CopyrightNotice"), Exif("Copyright")),
        Json("CITY", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("ImageCity")),
        Json("STATE", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("ImageProvinceState")),
        Json("COUNTRY", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("ImageCountry")),
        Json("LOCATION", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("SubLocation")),
        Json("CREDIT", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("Credit")),
        Json("SOURCE", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("Source")),
        Json("INSTRUCTIONS", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("SpecialInstructions")),
        Json("CATEGORY", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Iptc("Category")),
        Json("URGENCY", SearchFieldValueKind.Number, SearchComparison.Equals, NumberHint, Iptc("Urgency")),
        Json("GPS", SearchFieldValueKind.Text, SearchComparison.Contains, string.Empty, Exif("GPSLatitude"), Exif("GPSLongitude"))
    ];
    private static readonly IReadOnlyDictionary<string, MetadataFieldCode> Curated = CuratedList.ToDictionary(code => code.Code, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Old lowercase keys point at curated codes, with several spellings sharing one target
    /// ("relative" and "relpath" both give RELPATH). A target missing from Curated makes
    /// TryResolveLegacyKey return false.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        ["date"] = "DATE", ["release"] = "RELEASE", ["type"] = "TYPE", ["camera"] = "CAMERA",
        ["lens"] = "LENS", ["iso"] = "ISO", ["path"] = "PATH", ["relative"] = "RELPATH", ["relpath"] = "RELPATH",
        ["filename"] = "FILENAME", ["name"] = "FILENAME", ["keywords"] = "KEYWORDS", ["keyword"] = "KEYWORDS",
        ["description"] = "DESCRIPTION", ["desc"] = "DESCRIPTION", ["catalog"] = "CATALOG", ["catalog_id"] = "CATALOG"
    };
    /// <summary>
    /// These file-level bookkeeping tags are rejected both unqualified and with FILE, while
    /// EXIF.IndexedAt or IPTC.IndexedAt still resolve.
    /// </summary>
    private static readonly string[] UnsearchableFileTagKeys = ["IndexedAt", "SelectionCount", "SelectionTotalSize"];
    private static bool IsUnsearchable(MetadataFieldSection section, string tagKey) =>
        section is MetadataFieldSection.Any or MetadataFieldSection.File
        && UnsearchableFileTagKeys.Contains(tagKey, StringComparer.OrdinalIgnoreCase);
    public static IReadOnlyList<MetadataFieldCode> CuratedAll => CuratedList;
    public static IEnumerable<string> LegacyKeyNames => LegacyKeys.Keys;

    /// <summary>Resolve a filter word whose sole meaning is an interchangeable file-type group.
    /// This never applies to TYPE:value, so explicit jpg filters stay exact.</summary>
    public static bool TryResolveImplicitFileType(string? word, [NotNullWhen(true)] out MetadataFieldCode? code)
    {
        // Only a trimmed word that is itself an alias key ("raw", " JPEG ") yields the TYPE
        // descriptor; "png" or an empty word returns false with code null.
        code = null;
        return !string.IsNullOrWhiteSpace(word)
            && FileTypeAliases.ContainsKey(word.Trim())
            && Curated.TryGetValue("TYPE", out code);
    }
    /// <summary>
    /// Example traces: "exif.Model" gives a mechanical MODEL code qualified with Exif, never the
    /// curated CAMERA; "iso" gives curated ISO; "FocalLength" gives an unqualified mechanical
    /// FOCALLENGTH; ".Model" and "EXIF." fail.
    /// </summary>
    public static bool TryResolve(string? rawCode, [NotNullWhen(true)] out MetadataFieldCode? code) {
        code = null;
        if (string.IsNullOrWhiteSpace(rawCode)) return false;
        var text = rawCode.Trim();
        var separator = text.IndexOf(SectionSeparator);
        // Both the section prefix and the tag part must be non-empty for the qualified form.
        if (separator > 0 && separator < text.Length - 1) {
            if (!TryParseSection(text[..separator], out var section)) return false;
            var localText = text[(separator + 1)..];
            // A second dot fails IsValidCodeText, so only one level of section prefix is accepted.
            if (!IsValidCodeText(localText) || IsUnsearchable(section, localText)) return false;
            code = Mechanical(localText, section);
            return true;
        }
        // A leading or trailing dot reaches here and rejects the code instead of being treated as
        // a curated name.
        if (separator >= 0) return false;
        if (Curated.TryGetValue(text, out var curated)) {
            code = curated;
            return true;
        }
        // IsValidCodeText accepts any Unicode letter or digit, so a non-ASCII tag name becomes a
        // mechanical code with those characters left as they are.
        if (!IsValidCodeText(text) || IsUnsearchable(MetadataFieldSection.Any, text)) return false;
        code = Mechanical(text, MetadataFieldSection.Any);
        return true;
    }
    /// <summary>
    /// The tuple expression sets code to null and yields false in one step; for example "desc"
    /// resolves to the curated DESCRIPTION entry.
    /// </summary>
    public static bool TryResolveLegacyKey(string? key, [NotNullWhen(true)] out MetadataFieldCode? code)
        => string.IsNullOrWhiteSpace(key) || !LegacyKeys.TryGetValue(key.Trim(), out var codeText)
            ? (code = null, false).Item2
            : Curated.TryGetValue(codeText, out code);

    /// <summary>Returns the canonical metadata row for one native tag. Codes are
    /// hierarchical search paths, not a promise that tag names are globally unique.
    /// Unknown tags still resolve through the explicit section prefix.</summary>
    public static MetadataFieldCode? ForTag(string? section, string? tagKey) {
        // The section must parse as FILE, EXIF or IPTC, so a null or unknown section returns null
        // rather than matching any section.
        if (string.IsNullOrWhiteSpace(tagKey) || !TryParseSection(section, out var parsedSection))
            return null;
        if (IsUnsearchable(parsedSection, tagKey)) return null;
        if (!IsValidCodeText(tagKey))
            return null;
        // Only single-source curated codes match, so EXIF Model gives CAMERA and IPTC Name gives
        // TITLE. EXIF DateTimeOriginal gives DATETIMEORIG rather than the four-source DATE. EXIF
        // GPSLatitude falls through to a mechanical GPSLATITUDE qualified with Exif.
        return CuratedList.FirstOrDefault(candidate =>
            candidate.Sources.Count == 1
            && candidate.Sources[0].Section == parsedSection
            && string.Equals(candidate.Sources[0].TagKey, tagKey, StringComparison.OrdinalIgnoreCase))
            ?? Mechanical(tagKey, parsedSection);
    }

    /// <summary>Returns a curated code only when one source tag inside a grouped
    /// alias, such as DATE's DateTimeOriginal, is equivalent to this tag.</summary>
    public static MetadataFieldCode? ForTagGroupedAlias(string? section, string? tagKey) {
        // Unlike ForTag there is no mechanical fallback: EXIF DateTimeOriginal gives DATE, IPTC
        // Name gives DESCRIPTION, EXIF Artist gives CREATOR, and EXIF Model gives null.
        if (string.IsNullOrWhiteSpace(tagKey) || !TryParseSection(section, out var parsedSection))
            return null;
        if (IsUnsearchable(parsedSection, tagKey) || !IsValidCodeText(tagKey))
            return null;
        return CuratedList
            .Where(candidate => candidate.Sources.Count > 1)
            .FirstOrDefault(candidate => candidate.Sources.Any(source =>
                source.Section == parsedSection
                && string.Equals(source.TagKey, tagKey, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Qualified mechanical codes render as "EXIF.MODEL", and TryResolve turns that back into the
    /// same Code and section. Curated and unqualified codes render bare.
    /// </summary>
    public static string Render(MetadataFieldCode code) {
        ArgumentNullException.ThrowIfNull(code);
        return code.QualifiedSection is { } section ? $"{SectionName(section)}{SectionSeparator}{code.Code}" : code.Code;
    }

    /// <summary>Canonicalise mechanically with ASCII-only, locale-independent
    /// upper-casing, so that full Unicode case mapping never changes the code.</summary>
    private static MetadataFieldCode Mechanical(string tagKey, MetadataFieldSection section) => new() {
        Code = AsciiUpper(tagKey),
        Tier = MetadataFieldTier.CatalogJson,
        ValueKind = SearchFieldValueKind.Auto,
        Sources = [new MetadataFieldTagSource(section, tagKey)],
        QualifiedSection = section is MetadataFieldSection.Any ? null : section,
        DefaultComparison = SearchComparison.Contains,
        ValueHint = string.Empty
    };

    // Produce the ASCII-uppercased string directly in its final allocation via the
    // span String.Create factory, instead of building a char[], wrapping it in a
    // new System.String and then upper-casing that string into a second one.
    public static string AsciiUpper(string text) => string.Create(text.Length, text, (destination, source) => {
        // The source string arrives as the state argument, so the lambda captures nothing.
        for (var i = 0; i < source.Length; i++) {
            var ch = source[i];
            // Subtracting the fixed gap maps 'm' (0x6D) to 'M' (0x4D). All other characters are
            // copied unchanged, so the output length always equals the buffer length that
            // string.Create allocated.
            destination[i] = char.IsAsciiLetterLower(ch) ? (char)(ch - ('a' - 'A')) : ch;
        }
    });
    /// <summary>
    /// Allows letters, digits and underscores only, so "ISO_100" passes while "GPS-Lat", "Date
    /// Taken" or an empty string fail.
    /// </summary>
    private static bool IsValidCodeText(string text) =>
        text.Length > 0 && text.All(character => char.IsLetterOrDigit(character) || character == '_');
    /// <summary>
    /// Trims and upper-cases invariantly so " exif " parses. Null or any other text reports false
    /// and leaves section as Any.
    /// </summary>
    private static bool TryParseSection(string? text, out MetadataFieldSection section) {
        switch (text?.Trim().ToUpperInvariant()) {
            case "FILE": section = MetadataFieldSection.File; return true;
            case "EXIF": section = MetadataFieldSection.Exif; return true;
            case "IPTC": section = MetadataFieldSection.Iptc; return true;
            default: section = MetadataFieldSection.Any; return false;
        }
    }
    /// <summary>
    /// The Any branch is unreachable from Render, because Mechanical never stores Any as a
    /// qualified section.
    /// </summary>
    private static string SectionName(MetadataFieldSection section) => section switch {
        MetadataFieldSection.File => "FILE",
        MetadataFieldSection.Exif => "EXIF",
        MetadataFieldSection.Iptc => "IPTC",
        _ => string.Empty
    };
    private static MetadataFieldTagSource Exif(string tagKey) => new(MetadataFieldSection.Exif, tagKey);
    private static MetadataFieldTagSource Iptc(string tagKey) => new(MetadataFieldSection.Iptc, tagKey);
    /// <summary>
    /// With no sources given, TYPE, RELEASE, FILENAME, PATH, RELPATH and CATALOG get an empty
    /// source list, so tag-based lookups never return them.
    /// </summary>
    private static MetadataFieldCode Indexed(string code, string indexColumn, SearchFieldValueKind valueKind, SearchComparison defaultComparison, string valueHint, IReadOnlyList<MetadataFieldTagSource>? sources = null, IReadOnlyDictionary<string, string[]>? aliases = null)
        => new() { Code = code, Tier = MetadataFieldTier.IndexedScalar, ValueKind = valueKind, Sources = sources ?? Array.Empty<MetadataFieldTagSource>(), IndexColumn = indexColumn, DefaultComparison = defaultComparison, ValueHint = valueHint, ValueAliases = aliases };
    private static MetadataFieldCode FullText(string code, string ftsColumn, params MetadataFieldTagSource[] sources)
        => new() { Code = code, Tier = MetadataFieldTier.IndexedText, ValueKind = SearchFieldValueKind.Text, Sources = sources, FtsColumn = ftsColumn, DefaultComparison = SearchComparison.Contains, ValueHint = string.Empty };
    private static MetadataFieldCode Json(string code, SearchFieldValueKind valueKind, SearchComparison defaultComparison, string valueHint, params MetadataFieldTagSource[] sources)
        => new() { Code = code, Tier = MetadataFieldTier.CatalogJson, ValueKind = valueKind, Sources = sources, DefaultComparison = defaultComparison, ValueHint = valueHint };
}

public static class MetadataOperationPlan {
    public const string SingleFileKind = "MetadataEdit";
    public const string BatchKind = "MetadataBatchEdit";
    /// <summary>
    /// Shares its string with SingleFileKind, and the readers compare item kinds against it, so
    /// items from single and batch plans both qualify.
    /// </summary>
    public const string ItemChangeKind = "MetadataEdit";

    /// <summary>
    /// One file gives the single-file kind, and zero or several files give the batch kind. With no
    /// files and no scope root, ScopeRoot is null and Items is empty. Every item receives the same
    /// update list.
    /// </summary>
    public static OperationPlan ForFiles(
        IReadOnlyList<string> filePaths,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        string? scopeRoot = null,
        IReadOnlyDictionary<string, Guid>? fileIdsByPath = null) {
        ArgumentNullException.ThrowIfNull(filePaths);
        ArgumentNullException.ThrowIfNull(updates);
        return new OperationPlan {
            Kind = filePaths.Count == 1 ? SingleFileKind : BatchKind,
            Origin = OperationOrigin.User,
            ScopeRoot = scopeRoot ?? (filePaths.Count > 0 ? Path.GetDirectoryName(filePaths[0]) : null),
            Items = filePaths.Select(filePath => BuildItem(filePath, updates, fileIdsByPath)).ToList()
        };
    }

    /// <summary>
    /// A single update keeps raw section, key and values. Several updates, for example tags
    /// "Artist" and "Byline", give FieldKey "Artist, Byline" and NewValue {"Artist":…,"Byline":…}.
    /// A repeated tag appears twice in FieldKey, but its map keeps the last value. Zero updates
    /// give an empty FieldKey and "{}" maps.
    /// </summary>
    private static OperationItemPlan BuildItem(
        string filePath,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        IReadOnlyDictionary<string, Guid>? fileIdsByPath) {
        var singleUpdate = updates.Count == 1 ? updates[0] : null;
        // CatalogRoot and RelativePath are taken from each file's own directory, not from the
        // plan's ScopeRoot; FileId stays null when the path is absent from the optional map.
        var catalogRoot = Path.GetDirectoryName(filePath);
        return new OperationItemPlan {
            ChangeKind = ItemChangeKind,
            FileId = fileIdsByPath is not null && fileIdsByPath.TryGetValue(filePath, out var fileId)
                ? fileId
                : null,
            SourcePath = filePath,
            CatalogRoot = catalogRoot,
            RelativePath = Path.GetFileName(filePath),
            FieldSection = singleUpdate?.Field.Section
                ?? string.Join(", ", updates.Select(update => update.Field.Section).Distinct(StringComparer.Ordinal)),
            FieldKey = singleUpdate?.Field.TagKey
                ?? string.Join(", ", updates.Select(update => update.Field.TagKey)),
            OldValue = singleUpdate is not null
                ? singleUpdate.Field.Value
                : SerializeFieldValueMap(updates, update => update.Field.Value),
            NewValue = singleUpdate is not null
                ? singleUpdate.NewValue
                : SerializeFieldValueMap(updates, update => update.NewValue),
            NewValueSha256 = DigestPlannedValues(updates)
        };
    }

    /// <summary>
    /// Reverses BuildItem's value layout. It fails for other change kinds, truncated values or an
    /// empty key list, and the out dictionary is then empty, never null.
    /// </summary>
    public static bool TryReadPlannedValues(
        OperationItemRecord? item,
        out IReadOnlyDictionary<string, string> valuesByTagKey) {
        valuesByTagKey = new Dictionary<string, string>(StringComparer.Ordinal);
        if (item is null
            || !string.Equals(item.ChangeKind, ItemChangeKind, StringComparison.Ordinal)
            || item.NewValueTruncated
            || string.IsNullOrWhiteSpace(item.FieldKey)) return false;
        // The split count only chooses between the raw and JSON forms; the keys returned for
        // several tags come from the JSON map, not from this split.
        var tags = item.FieldKey
            .Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tags.Length == 0) return false;
        if (tags.Length == 1) {
            valuesByTagKey = new Dictionary<string, string>(StringComparer.Ordinal) { [tags[0]] = item.NewValue };
            return true;
        }
        try {
            // A null NewValue becomes an empty string, which the parser rejects with a
            // JsonException, so the method returns false.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(item.NewValue ?? string.Empty, ValueMapOptions);
            // A JSON "null" or "{}" payload counts as unreadable.
            if (values is null || values.Count == 0) return false;
            valuesByTagKey = values;
            return true;
        } catch (JsonException) {
            return false;
        }
    }


    /// <summary>Reports whether an interrupted operation's metadata contract is
    /// still readable. Large exact values are digest-backed; small strings keep
    /// the richer exact-value verification contract.</summary>
    public static bool TryReadForVerification(
        OperationItemRecord? item,
        out IReadOnlyDictionary<string, string> valuesByTagKey,
        out IReadOnlyDictionary<string, string> digestsByTagKey) {
        // Exact values win when readable. Digests are read only as a fallback, such as when the
        // value was truncated, so at most one out dictionary is filled.
        digestsByTagKey = new Dictionary<string, string>(StringComparer.Ordinal);
        if (TryReadPlannedValues(item, out valuesByTagKey)) return true;
        valuesByTagKey = new Dictionary<string, string>(StringComparer.Ordinal);
        return TryReadPlannedDigests(item, out digestsByTagKey);
    }

    /// <summary>Returns the exact metadata-value commitment recorded in a durable
    /// metadata plan. Plan-file checksums do not cover faulting item rows, so every
    /// metadata value must remain reconstructible from the locked plan alone.</summary>
    public static string DigestPlannedValues(IReadOnlyList<FileMetadataFieldUpdate> updates) {
        // One update gives the bare digest, or an empty string when DigestValue returns null.
        // Several give a JSON tag-to-digest object, the layout TryReadPlannedDigests parses;
        // duplicate tag keys keep the last digest.
        ArgumentNullException.ThrowIfNull(updates);
        if (updates.Count == 1) return OperationPlanSeal.DigestValue(updates[0].NewValue) ?? string.Empty;
        var digests = new Dictionary<string, string>(updates.Count, StringComparer.Ordinal);
        foreach (var update in updates)
            digests[update.Field.TagKey] = OperationPlanSeal.DigestValue(update.NewValue)!;
        return JsonSerializer.Serialize(digests, ValueMapOptions);
    }

    /// <summary>Reads the metadata value commitments from a metadata operation item.
    /// Single-field plans store the raw value digest in <c>NewValueSha256</c>;
    /// batch plans store a compact tag→digest object in the same column.</summary>
    public static bool TryReadPlannedDigests(
        OperationItemRecord? item,
        out IReadOnlyDictionary<string, string> digestsByTagKey) {
        // Mirrors TryReadPlannedValues but reads NewValueSha256 and ignores the truncation flag,
        // which is what lets it serve as the verification fallback.
        digestsByTagKey = new Dictionary<string, string>(StringComparer.Ordinal);
        if (item is null
            || !string.Equals(item.ChangeKind, ItemChangeKind, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(item.FieldKey)
            || string.IsNullOrWhiteSpace(item.NewValueSha256)) return false;
        var tags = item.FieldKey
            .Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tags.Length == 0) return false;
        if (tags.Length == 1) {
            digestsByTagKey = new Dictionary<string, string>(StringComparer.Ordinal) {
                [tags[0]] = item.NewValueSha256
            };
            return true;
        }
        try {
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(item.NewValueSha256, ValueMapOptions);
            if (values is null || values.Count == 0) return false;
            digestsByTagKey = values;
            return true;
        } catch (JsonException) {
            return false;
        }
    }

    /// <summary>
    /// Null values serialize as JSON null, and a repeated tag key keeps the value of its last
    /// update.
    /// </summary>
    private static string SerializeFieldValueMap(
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        Func<FileMetadataFieldUpdate, string?> selectValue) {
        var values = new Dictionary<string, string?>(updates.Count, StringComparer.Ordinal);
        foreach (var update in updates)
            values[update.Field.TagKey] = selectValue(update);
        return JsonSerializer.Serialize(values, ValueMapOptions);
    }

    // An all-Unicode JavaScriptEncoder: the plan and audit columns hold human
    // metadata values, and the default encoder would escape non-ASCII characters
    // to \uXXXX sequences. Allowing every Unicode range keeps them literal.
    private static readonly JsonSerializerOptions ValueMapOptions = new() {
        Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
    };
}

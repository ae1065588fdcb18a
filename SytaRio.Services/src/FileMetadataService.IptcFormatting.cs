/*
 * Turns IPTC values into display text and storage text and back again. When the IPTC creation date
 * is empty, it suggests the EXIF DateTimeOriginal value as placeholder text. It also converts
 * metadata field lists to and from JSON, and builds metadata documents and storage snapshots for
 * RAW, video and FITS files. The two date/time fields are stored as raw "date|time" text.
 * FormatStoredIptcValue later splits that text and formats it through TryFormatIptcDateTime, so
 * the display path and the stored path produce the same "dd.MM.yyyy HH:mm:ss" text. Video IPTC
 * values come from sidecar XMP, and FITS headers become read-only file fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Astro;
using SytaRio.Astro.Fits;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// Builds the text shown in the editor from a live IPTC profile. A date/time field whose date
    /// cannot be parsed shows as empty here, while FormatStoredIptcValue falls back to the raw
    /// stored text in the same case.
    /// </summary>
    private static string FormatIptcDisplayValue(IptcFieldDefinition definition, IptcProfile? profile)
    {
        switch (definition.Key)
        {
            case "CreatedDateTime":
            case "ReleaseDateTime":
                {
                    // Tags[0] is the date tag and must exist, or this throws. The optional second
                    // tag holds the time, so a definition with one tag formats its date at
                    // midnight.
                    var dateValue = GetIptcSingleValue(profile, definition.Tags[0]);
                    var timeValue = definition.Tags.Length > 1
                        ? GetIptcSingleValue(profile, definition.Tags[1])
                        : null;
                    return TryFormatIptcDateTime(dateValue, timeValue, out var formattedValue)
                        ? formattedValue
                        : string.Empty;
                }
            default:
                {
                    // Collects every non-blank value across all of the definition's tags, in tag
                    // order, and joins them with "; ". A null profile yields an empty string.
                    var values = definition.Tags
                        .SelectMany(tag => profile?.GetValues(tag) ?? [])
                        .Select(value => value.Value ?? string.Empty)
                        .Where(value => !string.IsNullOrWhiteSpace(value));

                    return string.Join("; ", values);
                }
        }
    }

    /// <summary>
    /// Keeps the unparsed date and time halves joined by '|', so nothing is lost even when they do
    /// not match any accepted pattern. A date with no time gives "date|", and a time with no date
    /// gives "|time".
    /// </summary>
    private static string FormatIptcStorageValue(IptcFieldDefinition definition, IptcProfile? profile)
    {
        switch (definition.Key)
        {
            case "CreatedDateTime":
            case "ReleaseDateTime":
                {
                    var dateValue = GetIptcSingleValue(profile, definition.Tags[0]);
                    var timeValue = definition.Tags.Length > 1
                        ? GetIptcSingleValue(profile, definition.Tags[1])
                        : null;
                    // Returns empty when both halves are blank, so SerializeFields drops the field
                    // instead of storing a bare "|".
                    if (string.IsNullOrWhiteSpace(dateValue) && string.IsNullOrWhiteSpace(timeValue))
                    {
                        return string.Empty;
                    }

                    return $"{dateValue}|{timeValue}";
                }
            default:
                {
                    var values = definition.Tags
                        .SelectMany(tag => profile?.GetValues(tag) ?? [])
                        .Select(value => value.Value ?? string.Empty)
                        .Where(value => !string.IsNullOrWhiteSpace(value));

                    return string.Join("; ", values);
                }
        }
    }

    /// <summary>
    /// Reverses FormatIptcStorageValue for stored fields: date/time values are split on '|' and
    /// reformatted, and every other key is returned as stored.
    /// </summary>
    private static string FormatStoredIptcValue(IptcFieldDefinition definition, string? storedValue)
    {
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return string.Empty;
        }

        switch (definition.Key)
        {
            case "CreatedDateTime":
            case "ReleaseDateTime":
                {
                    // Text without a '|' is treated as a date with no time. If the date half will
                    // not parse, the whole stored text is shown unchanged.
                    var parts = storedValue.Split('|');
                    var dateValue = parts.Length > 0 ? parts[0] : null;
                    var timeValue = parts.Length > 1 ? parts[1] : null;
                    return TryFormatIptcDateTime(dateValue, timeValue, out var formattedValue)
                        ? formattedValue
                        : storedValue;
                }
            default:
                return storedValue;
        }
    }

    /// <summary>
    /// Only an empty CreatedDateTime gets a placeholder. ReleaseDateTime and filled fields return
    /// null.
    /// </summary>
    private static string? GetIptcPlaceholderText(
        IptcFieldDefinition definition,
        string displayValue,
        IReadOnlyDictionary<string, IExifValue> exifValuesByTag)
    {
        if (definition.Key != "CreatedDateTime" || !string.IsNullOrWhiteSpace(displayValue))
        {
            return null;
        }

        return TryGetExifOriginalDateTimePlaceholder(exifValuesByTag, out var placeholder) ? placeholder : null;
    }

    /// <summary>
    /// Applies the same placeholder rule as GetIptcPlaceholderText to stored fields. A missing IPTC
    /// entry counts as empty, and the EXIF DateTimeOriginal text is formatted as the EXIF view
    /// would show it.
    /// </summary>
    private static string? GetStoredIptcPlaceholderText(
        IptcFieldDefinition definition,
        IReadOnlyDictionary<string, FileMetadataField> storedIptcFields,
        IReadOnlyDictionary<string, FileMetadataField> storedExifFields)
    {
        if (definition.Key != "CreatedDateTime")
        {
            return null;
        }

        if (storedIptcFields.TryGetValue(definition.Key, out var existing) && !string.IsNullOrWhiteSpace(existing.Value))
        {
            return null;
        }

        if (!storedExifFields.TryGetValue("DateTimeOriginal", out var exifDateTime) ||
            string.IsNullOrWhiteSpace(exifDateTime.Value))
        {
            return null;
        }

        // If no EXIF definition is named DateTimeOriginal, the stored text is used as it is.
        var exifDefinition = ExifDefinitions.FirstOrDefault(item => item.Name == "DateTimeOriginal");
        return exifDefinition is null ? exifDateTime.Value : FormatStoredExifValue(exifDefinition, exifDateTime.Value);
    }

    private static bool TryGetExifOriginalDateTimePlaceholder(
        IReadOnlyDictionary<string, IExifValue> exifValuesByTag,
        out string placeholderText)
    {
        // Cleared first so that every false return leaves an empty string.
        placeholderText = string.Empty;
        if (!exifValuesByTag.TryGetValue("DateTimeOriginal", out var exifValue))
        {
            return false;
        }

        var rawValue = GetExifRawValue(exifValue);
        if (rawValue is null)
        {
            return false;
        }

        placeholderText = FormatValue("DateTimeOriginal", rawValue);
        // Succeeds only when formatting gave non-blank text. A value that formats to whitespace
        // counts as having no placeholder.
        return !string.IsNullOrWhiteSpace(placeholderText);
    }

    /// <summary>
    /// Returns the first non-blank value of the tag, or null when the profile is null or has no
    /// such value.
    /// </summary>
    private static string? GetIptcSingleValue(IptcProfile? profile, IptcTag tag) =>
        profile?.GetValues(tag)
            .Select(value => value.Value)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static string GetIptcValueTypeName(IptcFieldDefinition definition) =>
        definition.Key is "CreatedDateTime" or "ReleaseDateTime" ? "DateTime" : "String";

    /// <summary>
    /// Accepts three date layouts, and a missing or unparsable time becomes midnight instead of
    /// failing. For example, time "143000" added to a parsed date gives "… 14:30:00" in the
    /// invariant day.month.year layout.
    /// </summary>
    private static bool TryFormatIptcDateTime(string? dateValue, string? timeValue, out string formattedValue)
    {
        formattedValue = string.Empty;
        if (string.IsNullOrWhiteSpace(dateValue))
        {
            return false;
        }

        if (!DateTime.TryParseExact(
                dateValue.Trim(),
                ["yyyyMMdd", "yyyy-MM-dd", "dd.MM.yyyy"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedDate))
        {
            return false;
        }

        if (!TryParseIptcTime(timeValue, out var parsedTime))
        {
            parsedTime = TimeSpan.Zero;
        }

        var combined = parsedDate.Date.Add(parsedTime);
        formattedValue = combined.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        return true;
    }

    private static bool TryParseIptcTime(string? timeValue, out TimeSpan parsedTime)
    {
        parsedTime = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(timeValue))
        {
            return false;
        }

        var trimmed = timeValue.Trim();
        // Cuts off a UTC offset by keeping the text before the first '+' or '-'. The offset is
        // dropped, not applied, so "143000-0500" parses as 14:30:00. A time that starts with a
        // sign leaves an empty part and fails.
        var timePart = trimmed.Split(['+', '-'])[0];
        // The layouts are six digits, "hh:mm:ss" and "hh:mm"; "1430" matches none of them and
        // falls back to midnight in TryFormatIptcDateTime.
        return TimeSpan.TryParseExact(timePart, ["hhmmss", @"hh\:mm\:ss", @"hh\:mm"], CultureInfo.InvariantCulture, out parsedTime);
    }

    /// <summary>
    /// Drops blank values, except that an empty ColorProfile is kept when includeEmptyColorProfile
    /// is set. Returns null rather than an empty JSON array when nothing remains.
    /// </summary>
    private static string? SerializeFields(IReadOnlyList<FileMetadataField> fields, bool includeEmptyColorProfile = false)
    {
        var serializableFields = fields
            .Where(field =>
                !string.IsNullOrWhiteSpace(field.Value) ||
                (includeEmptyColorProfile && field.TagKey == "ColorProfile"))
            .Select(field => new MetadataJsonField(
                field.TagKey,
                field.DisplayName,
                field.Value,
                field.ValueTypeName))
            .ToList();

        return serializableFields.Count == 0
            ? null
            : JsonSerializer.Serialize(serializableFields, MetadataJsonOptions);
    }

    private static Dictionary<string, IExifValue> BuildExifValueMap(ExifProfile? exifProfile)
    {
        if (exifProfile is null)
        {
            return new Dictionary<string, IExifValue>(StringComparer.Ordinal);
        }

        // Groups values by tag name and keeps the last one, so a repeated tag resolves to its
        // later value. Keys are compared ordinally.
        return exifProfile.Values
            .GroupBy(value => value.Tag.ToString())
            .Select(group => group.Last())
            .ToDictionary(value => value.Tag.ToString(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Same last-wins rule per TagKey, so duplicate fields cannot make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, FileMetadataField> BuildFieldMap(IReadOnlyList<FileMetadataField> fields)
    {
        return fields
            .GroupBy(field => field.TagKey, StringComparer.Ordinal)
            .Select(group => group.Last())
            .ToDictionary(field => field.TagKey, StringComparer.Ordinal);
    }

    /// <summary>
    /// Blank JSON gives an empty list. Every field read back is marked non-editable, with null
    /// Section or GroupName turned into empty strings.
    /// </summary>
    private static IReadOnlyList<FileMetadataField> DeserializeFields(string? json, bool strict = false)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<FileMetadataField>();
        }

        try
        {
            var fields = JsonSerializer.Deserialize<List<MetadataJsonField>>(json, MetadataJsonOptions);
            // A JSON literal null deserializes to null and becomes an empty list.
            return fields?
                .Select(field => new FileMetadataField
                {
                    Section = field.Section ?? string.Empty,
                    GroupName = field.GroupName ?? string.Empty,
                    TagKey = field.TagKey,
                    DisplayName = field.DisplayName,
                    Value = field.Value,
                    ValueTypeName = field.ValueTypeName,
                    IsEditable = false
                })
                .ToList() ?? [];
        }
        catch when (!strict)
        {
            return Array.Empty<FileMetadataField>();
        }
    }

    private async Task<FileMetadataStorageSnapshot?> CreateRawStorageSnapshotAsync(
        string filePath,
        RawImageDecoder.RawMetadataSnapshot? rawSnapshot,
        CancellationToken ct)
    {
        // The thumbnail is read on the thread pool and handed to the document builder. The token
        // can only stop the work before it starts.
        var embeddedThumbnailJpeg = await Task.Run(() => RawEmbeddedThumbnail.Get(filePath), ct).ConfigureAwait(false);
        var metadata = await BuildRawMetadataDocumentAsync(filePath, embeddedThumbnailJpeg, rawSnapshot, ct).ConfigureAwait(false);
        return CreateStorageSnapshotFromDocument(metadata);
    }

    /// <summary>
    /// A plain load passes no thumbnail and no decoder snapshot, so the builder works from the file
    /// path alone.
    /// </summary>
    private Task<FileMetadataDocument> LoadRawMetadataAsync(string filePath, CancellationToken ct) =>
        BuildRawMetadataDocumentAsync(filePath, null, null, ct);

    private async Task<FileMetadataDocument> LoadVideoMetadataAsync(
        string filePath,
        CancellationToken ct,
        CapturedSidecar? capturedSidecar = null)
    {
        var probe = await _videoMetadataProbeService.ProbeAsync(filePath, ct).ConfigureAwait(false);
        var sidecarState = LoadRawSidecarXmpState(filePath, capturedSidecar);
        // Video has no EXIF here, so an empty map is supplied wherever EXIF values are expected.
        var emptyExifValues = new Dictionary<string, IExifValue>(StringComparer.Ordinal);
        var iptcFields = IptcDefinitions
            .Select(definition => CreateIptcField(
                definition,
                null,
                sidecarState.IptcValues,
                emptyExifValues,
                canWrite: true))
            .ToList();
        // The document is writable because its edits target sidecar XMP, not the video file.
        var fileFields = BuildVideoFileFields(probe, null);
        return new FileMetadataDocument
        {
            FilePath = filePath,
            CanWrite = true,
            StatusMessage = "Video metadata is read from and written to sidecar XMP.",
            FileFields = fileFields,
            ExifFields = Array.Empty<FileMetadataField>(),
            IptcFields = iptcFields
        };
    }

    private async Task<FileMetadataDocument> LoadFitsMetadataAsync(string filePath, CancellationToken ct)
    {
        // Header parsing runs on the thread pool. A null result means ReadFitsMetadata hit a FITS,
        // I/O or access error.
        var metadata = await Task.Run(() => ReadFitsMetadata(filePath, ct), ct).ConfigureAwait(false);
        if (metadata is null)
        {
            // An unreadable header still yields a read-only document with zero size and no EXIF or
            // IPTC.
            return new FileMetadataDocument
            {
                FilePath = filePath,
                CanWrite = false,
                StatusMessage = "This file has no readable FITS header.",
                FileFields = BuildFileFields(0, 0, 0, null, null),
                ExifFields = Array.Empty<FileMetadataField>(),
                IptcFields = Array.Empty<FileMetadataField>()
            };
        }

        // FITS BITPIX is negative for floating-point data, so -32 reports a bit depth of 32.
        var fileFields = new List<FileMetadataField>(BuildFileFields(
            metadata.Width,
            metadata.Height,
            Math.Abs(metadata.BitPix),
            null, null));

        // Appends to fileFields and skips blank values, so header keywords that are absent produce
        // no row.
        void AddAppField(string key, string display, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            fileFields.Add(new FileMetadataField
            {
                Section = FileMetadataConstants.AppMetadataSection,
                GroupName = FileMetadataConstants.AppMetadataGroup,
                TagKey = key,
                DisplayName = display,
                Value = value,
                ValueTypeName = "String",
                IsEditable = false
            });
        }

        AddAppField(nameof(AstroFrameMetadata.Object), "Object", metadata.Object);
        AddAppField("DateObs", "Date observed", metadata.ObservedRaw);
        // "0.###" keeps at most three decimals with a '.' separator: 120.5 gives "120.5" and
        // 0.0004 gives "0".
        AddAppField("Exposure", "Exposure",
            metadata.ExposureSeconds?.ToString("0.###", CultureInfo.InvariantCulture));
        AddAppField(nameof(AstroFrameMetadata.Gain), "Gain",
            metadata.Gain?.ToString("0.###", CultureInfo.InvariantCulture));
        AddAppField(nameof(AstroFrameMetadata.Offset), "Offset",
            metadata.Offset?.ToString("0.###", CultureInfo.InvariantCulture));
        AddAppField("SensorTemperature", "Sensor temperature",
            metadata.SensorTemperatureC?.ToString("0.#", CultureInfo.InvariantCulture));
        AddAppField(nameof(AstroFrameMetadata.Filter), "Filter", metadata.Filter);
        AddAppField(nameof(AstroFrameMetadata.Instrument), "Instrument", metadata.Instrument);
        AddAppField(nameof(AstroFrameMetadata.Telescope), "Telescope", metadata.Telescope);
        AddAppField("FocalLength", "Focal length",
            metadata.FocalLengthMm?.ToString("0.#", CultureInfo.InvariantCulture));
        // Shown only when both axes are known, so 2 and 2 give "2x2".
        AddAppField("Binning", "Binning",
            metadata.BinningX is { } bx && metadata.BinningY is { } by ? $"{bx}x{by}" : null);
        AddAppField(nameof(AstroFrameMetadata.BayerPattern), "Bayer pattern", metadata.BayerPattern);
        AddAppField("FrameType", "Frame type", metadata.FrameTypeRaw);
        AddAppField("RightAscension", "Right ascension", metadata.RightAscensionRaw);
        AddAppField("Declination", "Declination", metadata.DeclinationRaw);
        // A single plane is omitted, and only counts above one are listed.
        AddAppField("Planes", "Planes",
            metadata.PlaneCount > 1 ? metadata.PlaneCount.ToString(CultureInfo.InvariantCulture) : null);
        // Always added, since even a count of 0 formats to non-blank "0".
        AddAppField("HeaderCards", "Header cards",
            metadata.HeaderCardCount.ToString(CultureInfo.InvariantCulture));

        // The remaining keywords are listed as recorded, with each card's comment used as its
        // placeholder text. An empty value still produces a row.
        foreach (var entry in metadata.OtherHeaders)
        {
            fileFields.Add(new FileMetadataField
            {
                Section = "File",
                GroupName = "FITS header",
                TagKey = entry.Keyword,
                DisplayName = entry.Keyword,
                Value = entry.Value ?? string.Empty,
                PlaceholderText = entry.Comment ?? string.Empty,
                ValueTypeName = "String",
                IsEditable = false
            });
        }

        return new FileMetadataDocument
        {
            FilePath = filePath,
            CanWrite = false,
            StatusMessage = "FITS headers are shown as recorded and are not edited by SytaRio.",
            FileFields = fileFields,
            ExifFields = Array.Empty<FileMetadataField>(),
            IptcFields = Array.Empty<FileMetadataField>()
        };
    }

    /// <summary>
    /// Prefers the primary image unit and falls back to the primary unit. Only FITS, I/O and access
    /// errors become null; any other exception propagates.
    /// </summary>
    private static AstroFrameMetadata? ReadFitsMetadata(string filePath, CancellationToken ct)
    {
        try
        {
            var fits = FitsHeaderReader.Read(filePath, ct: ct);
            return AstroKeywordMap.Map(fits.PrimaryImage ?? fits.Primary);
        }
        catch (Exception exception) when (
            exception is FitsException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the full document and keeps only its file fields as app metadata, because FITS files
    /// carry no EXIF or IPTC here.
    /// </summary>
    private async Task<FileMetadataStorageSnapshot?> CreateFitsStorageSnapshotAsync(string filePath, CancellationToken ct)
    {
        var metadata = await LoadFitsMetadataAsync(filePath, ct).ConfigureAwait(false);
        return new FileMetadataStorageSnapshot
        {
            ExifJson = null,
            IptcJson = null,
            AppMetadataJson = SerializeFileAppMetadata(metadata.FileFields)
        };
    }

    /// <summary>
    /// Mirrors LoadVideoMetadataAsync but builds storage-form IPTC fields, and reads the sidecar
    /// without a captured sidecar.
    /// </summary>
    private async Task<FileMetadataStorageSnapshot?> CreateVideoStorageSnapshotAsync(
        string filePath,
        CancellationToken ct)
    {
        var probe = await _videoMetadataProbeService.ProbeAsync(filePath, ct).ConfigureAwait(false);
        var sidecarState = LoadRawSidecarXmpState(filePath);
        var iptcFields = IptcDefinitions
            .Select(definition => CreateStorageIptcField(definition, null, sidecarState.IptcValues))
            .ToList();

        return new FileMetadataStorageSnapshot
        {
            ExifJson = null,
            IptcJson = SerializeFields(iptcFields),
            AppMetadataJson = SerializeFileAppMetadata(BuildVideoFileFields(probe, null))
        };
    }
}

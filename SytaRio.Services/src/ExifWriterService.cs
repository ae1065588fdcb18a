/*
 * Writes stock-export metadata into a media file's IPTC fields. It checks the request's file path,
 * loads the file's metadata document through the file metadata service, and builds field updates
 * only for editable IPTC fields that document exposes. It then passes those updates back to the
 * same service to be written. The helpers append to one shared list in a fixed order: text fields,
 * then location, editorial and date. Apart from a null request or payload, which throws, every
 * failure becomes an ExifWriteResult with Success false.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

internal sealed class ExifWriterService : IExifWriterService
{
    private readonly IFileMetadataService _fileMetadataService;
    private readonly ILogger<ExifWriterService> _logger;

    public ExifWriterService(
        IFileMetadataService fileMetadataService,
        ILogger<ExifWriterService> logger)
    {
        _fileMetadataService = fileMetadataService;
        _logger = logger;
    }

    public async Task<ExifWriteResult> WriteAsync(
        ExifWriteRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Payload);

        // A null path becomes empty after trimming, so null, empty and whitespace-only paths all
        // reach the same failure result.
        var filePath = request.Payload.FilePath?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new ExifWriteResult
            {
                Success = false,
                Message = "The export payload does not contain a valid file path."
            };
        }

        // File.Exists returns false for missing files and also for paths the process cannot
        // access, so both cases report "does not exist".
        if (!File.Exists(filePath))
        {
            return new ExifWriteResult
            {
                Success = false,
                Message = $"The source media file does not exist: {filePath}"
            };
        }

        // Any exception from loading or updating is logged and returned as a failed result
        // carrying ex.Message. This includes a cancellation raised through ct.
        try
        {
            var document = await _fileMetadataService.LoadAsync(filePath, ct).ConfigureAwait(false);
            if (!document.CanWrite)
            {
                return new ExifWriteResult
                {
                    Success = false,
                    Message = document.StatusMessage ?? "This media format is currently read-only for metadata writing."
                };
            }

            // The list is empty only when the document has none of the editable IPTC fields looked
            // up below. Fields with includeEmpty set are added even when their value is blank.
            var updates = BuildUpdates(document, request);
            if (updates.Count == 0)
            {
                return new ExifWriteResult
                {
                    Success = false,
                    Message = "No writable metadata fields were available for this file."
                };
            }

            var updated = await _fileMetadataService.UpdateFieldsAsync(filePath, updates, ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Wrote {FieldCount} metadata fields for {FilePath} via stock export writer",
                updated.Count,
                filePath);

            // The count comes from the service's returned collection, not from updates.Count.
            // PreferAtomicWrite only selects the wording of the message here.
            return new ExifWriteResult
            {
                Success = true,
                Message = request.PreferAtomicWrite
                    ? $"Metadata written successfully ({updated.Count} fields updated, atomic update when supported)."
                    : $"Metadata written successfully ({updated.Count} fields updated)."
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write stock metadata for {FilePath}", filePath);
            return new ExifWriteResult
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    private static List<FileMetadataFieldUpdate> BuildUpdates(
        FileMetadataDocument document,
        ExifWriteRequest request)
    {
        var payload = request.Payload;
        var metadata = payload.Metadata;
        var profile = request.Profile;
        var updates = new List<FileMetadataFieldUpdate>();

        var description = ResolveDescription(payload, profile);

        // With includeEmpty true, a null or blank title still produces an update with an empty
        // value, which clears the field in the file.
        AddIptcUpdate(updates, document, "Name", metadata.Title, includeEmpty: true);
        AddIptcUpdate(updates, document, "Headline", metadata.Headline, includeEmpty: true);
        AddIptcUpdate(updates, document, "Caption", description, includeEmpty: true);
        AddIptcUpdate(updates, document, "Category", metadata.PrimaryCategory, includeEmpty: true);
        // Blank entries are dropped and the rest are trimmed before joining. For example, [" News
        // ", "", "Sport"] becomes "News; Sport".
        AddIptcUpdate(
            updates,
            document,
            "SupplementalCategories",
            string.Join(
                "; ",
                metadata.SupplementalCategories.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())),
            includeEmpty: true);
        AddIptcUpdate(
            updates,
            document,
            "Keywords",
            string.Join(", ", metadata.Keywords.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())),
            includeEmpty: true);

        // A null profile counts as supporting location, so location fields are written unless a
        // profile explicitly sets SupportsLocation to false.
        if (profile?.SupportsLocation ?? true)
        {
            AddLocationUpdates(updates, document, payload);
        }

        AddEditorialUpdates(updates, document, payload, profile);
        AddDateUpdates(updates, document, payload);

        return updates;
    }

    private static void AddLocationUpdates(
        ICollection<FileMetadataFieldUpdate> updates,
        FileMetadataDocument document,
        StockMetadataPayload payload)
    {
        // The payload's Location takes priority over Metadata.Place. If both are blank, no
        // location fields are touched, and existing values stay in the file.
        var location = FirstNonEmpty(payload.Location, payload.Metadata.Place);
        if (string.IsNullOrWhiteSpace(location))
        {
            return;
        }

        var normalizedLocation = location.Trim();
        // SubLocation always receives the whole trimmed string. The split below only fills the
        // city, province and country fields.
        AddIptcUpdate(updates, document, "SubLocation", normalizedLocation, includeEmpty: false);

        var parts = normalizedLocation.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();

        // With three or more parts, the first part is the city, the second is the province and the
        // last is the country. For "A, B, C, D", the city is A, the province is B and the country
        // is D, so C is not written.
        if (parts.Length >= 3)
        {
            AddIptcUpdate(updates, document, "ImageCity", parts[0], includeEmpty: false);
            AddIptcUpdate(updates, document, "ImageProvinceState", parts[1], includeEmpty: false);
            AddIptcUpdate(updates, document, "ImageCountry", parts[^1], includeEmpty: false);
        }
        else if (parts.Length == 2)
        {
            AddIptcUpdate(updates, document, "ImageCity", parts[0], includeEmpty: false);
            AddIptcUpdate(updates, document, "ImageCountry", parts[1], includeEmpty: false);
        }
        else if (parts.Length == 1)
        {
            AddIptcUpdate(updates, document, "ImageCity", parts[0], includeEmpty: false);
        }
    }

    private static void AddEditorialUpdates(
        ICollection<FileMetadataFieldUpdate> updates,
        FileMetadataDocument document,
        StockMetadataPayload payload,
        StockProfile? profile)
    {
        // A null profile allows editorial fields. Only an explicit SupportsEditorial of false
        // suppresses them, which matches the condition in ResolveDescription.
        if (!payload.IsEditorial || profile?.SupportsEditorial == false)
        {
            return;
        }

        AddIptcUpdate(updates, document, "EditStatus", "Editorial", includeEmpty: false);

        var editorialInstructions = BuildEditorialInstructions(payload);
        // When both the caption and the release state are blank, the joined string is empty and
        // includeEmpty false skips the update.
        AddIptcUpdate(updates, document, "SpecialInstructions", editorialInstructions, includeEmpty: false);
    }

    private static void AddDateUpdates(
        ICollection<FileMetadataFieldUpdate> updates,
        FileMetadataDocument document,
        StockMetadataPayload payload)
    {
        if (!payload.EventDateUtc.HasValue)
        {
            return;
        }

        // The value is converted to UTC and formatted with the invariant culture as "yyyy-MM-dd
        // HH:mm:ss", so the digits and separators do not depend on the machine's locale.
        var createdDateTime = payload.EventDateUtc.Value
            .ToUniversalTime()
            .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        AddIptcUpdate(updates, document, "CreatedDateTime", createdDateTime, includeEmpty: false);
    }

    private static string BuildEditorialInstructions(StockMetadataPayload payload)
    {
        // Caption text comes first, then the release state. For example, the caption "Crowd" with
        // the code "R1" gives "Crowd | Release state: R1".
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(payload.EditorialCaption))
        {
            parts.Add(payload.EditorialCaption.Trim());
        }

        if (!string.IsNullOrWhiteSpace(payload.ReleaseStateCode))
        {
            parts.Add($"Release state: {payload.ReleaseStateCode.Trim()}");
        }

        return string.Join(" | ", parts);
    }

    private static string? ResolveDescription(StockMetadataPayload payload, StockProfile? profile)
    {
        // For editorial payloads whose profile allows it, the non-blank editorial caption replaces
        // the regular description in the Caption field.
        if (payload.IsEditorial &&
            profile?.SupportsEditorial != false &&
            !string.IsNullOrWhiteSpace(payload.EditorialCaption))
        {
            return payload.EditorialCaption.Trim();
        }

        return payload.Metadata.Description;
    }

    private static void AddIptcUpdate(
        ICollection<FileMetadataFieldUpdate> updates,
        FileMetadataDocument document,
        string tagKey,
        string? value,
        bool includeEmpty)
    {
        // A tag that is absent or not editable in this document is skipped silently, so the update
        // list can be shorter than the number of calls.
        var field = FindEditableIptcField(document, tagKey);
        if (field is null)
        {
            return;
        }

        // A null value becomes an empty string, so the stored update never carries null.
        var normalizedValue = value?.Trim() ?? string.Empty;
        if (!includeEmpty && string.IsNullOrWhiteSpace(normalizedValue))
        {
            return;
        }

        updates.Add(new FileMetadataFieldUpdate
        {
            Field = field,
            NewValue = normalizedValue
        });
    }

    /// <summary>
    /// The first editable field whose TagKey matches with ordinal, case-sensitive comparison is
    /// used. Later fields with the same key are ignored.
    /// </summary>
    private static FileMetadataField? FindEditableIptcField(FileMetadataDocument document, string tagKey)
        => document.IptcFields.FirstOrDefault(field =>
            field.IsEditable &&
            string.Equals(field.TagKey, tagKey, StringComparison.Ordinal));

    /// <summary>
    /// Returns null when every value is null or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}

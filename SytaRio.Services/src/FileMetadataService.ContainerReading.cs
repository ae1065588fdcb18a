/*
 * Reads what an image embeds (pixel size, bit depth, EXIF, IPTC, XMP and a colour-profile
 * description) and writes edited fields for video and RAW files into XMP sidecars. WebP, PNG and
 * GIF are followed by their own container readers in a lenient mode that keeps the dimensions and
 * shows the metadata empty when only the metadata fails. Other formats go through RasterImage
 * identification, and TIFF takes its profiles from a separate lenient reader. The path overloads
 * of the profile readers read strictly and report left-out editable EXIF tags as a caveat. Both
 * sidecar updates capture the sidecar first, compose against that snapshot and save against the
 * same snapshot.
 */
using System.Collections.Concurrent;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Icc;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Metadata.Gif;
using SytaRio.Services.Metadata.Png;
using SytaRio.Services.Metadata.Tiff;
using SytaRio.Services.Metadata.Webp;
using SytaRio.Services.Metadata;
using Serilog;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// The format is decided from filePath even when bytes is supplied, and WebP, PNG and GIF are
    /// checked in that order. These three never reach RasterImage: a null from their lenient reader
    /// means the container itself could not be followed, and it becomes an InvalidDataException
    /// naming only the file name.
    /// </summary>
    private static async Task<EmbeddedIdentity> IdentifyEmbeddedAsync(
        string filePath,
        Stream? bytes,
        CancellationToken ct)
    {
        if (IsWebP(filePath))
        {
            return ReadWebpLenient(filePath, bytes)
                ?? throw new InvalidDataException(
                    $"'{Path.GetFileName(filePath)}' is a WebP whose container cannot be followed, so it could not be identified.");
        }
        if (IsPng(filePath))
        {
            return ReadPngLenient(filePath, bytes)
                ?? throw new InvalidDataException(
                    $"'{Path.GetFileName(filePath)}' is a PNG whose chunks cannot be followed, so it could not be identified.");
        }
        if (IsGif(filePath))
        {
            return ReadGifLenient(filePath, bytes)
                ?? throw new InvalidDataException(
                    $"'{Path.GetFileName(filePath)}' is a GIF whose blocks cannot be followed, so it could not be identified.");
        }

        // Only the generic path rewinds here, because the caller's stream may already have been
        // read. Each of the three lenient readers rewinds for itself.
        if (bytes != null)
        {
            bytes.Position = 0;
        }
        var identified = bytes == null
            ? await RasterImage.IdentifyAsync(MetadataDecoderOptions, filePath, ct).ConfigureAwait(false)
            : await RasterImage.IdentifyAsync(MetadataDecoderOptions, bytes, ct).ConfigureAwait(false);
        var info = identified
            ?? throw new InvalidOperationException($"Failed to identify image metadata for '{filePath}'.");
        ExifProfile? exif;
        IptcProfile? iptc;
        XmpProfile? xmp;
        // For TIFF the profiles decoded by identification are replaced by those of
        // ReadTiffProfilesLenient. Width, height, bit depth and the ICC profile still come from
        // identification.
        if (!IsTiff(filePath))
        {
            exif = info.Metadata.ExifProfile;
            iptc = info.Metadata.IptcProfile;
            // XMP goes through FoldedXmp, while EXIF and IPTC are taken as decoded.
            xmp = FoldedXmp(info.Metadata.XmpProfile);
        }
        else
        {
            var profiles = bytes == null
                ? ReadTiffProfilesLenient(filePath)
                : ReadTiffProfilesLenient(bytes, filePath);
            exif = profiles.Item1;
            iptc = profiles.Item2;
            xmp = profiles.Item3;
        }
        // Falls back to the first frame's ICC profile when the image-level one is null. With
        // neither, the description stays null.
        var iccProfile = info.Metadata.IccProfile
            ?? info.FrameMetadataCollection.FirstOrDefault()?.IccProfile;
        var iccDescription = iccProfile == null
            ? null
            : EmbeddedColorProfile.Describe(iccProfile.ToByteArray());
        return new EmbeddedIdentity(
            info.Width,
            info.Height,
            info.PixelType.BitsPerPixel,
            exif,
            iptc,
            xmp,
            iccDescription);
    }

    /// <summary>
    /// The WebP path never yields IPTC, so the middle slot is always null. The canvas is an out
    /// value so the lenient reader can build an identity from it.
    /// </summary>
    private static (ExifProfile? Exif, IptcProfile? Iptc, XmpProfile? Xmp) ReadWebpProfiles(
        Stream stream,
        bool strict,
        out WebpCanvas canvas,
        out string? exifCaveat)
    {
        var metadata = WebpMetadataReader.Read(stream, strict, out _);
        canvas = metadata.Canvas;
        var exifProfile = ContainerExifProfile(metadata.ExifTiff, strict, out exifCaveat);
        return (
            exifProfile,
            null,
            metadata.Xmp == null ? null : new XmpProfile(metadata.Xmp));
    }

    // One embedded EXIF TIFF materialised as a profile; a strict read also names
    // the editable tags it had to leave out.
    private static ExifProfile? ContainerExifProfile(
        TiffEmbeddedMetadata? exifTiff,
        bool strict,
        out string? exifCaveat)
    {
        // A null exifTiff gives a null profile and a null caveat. Otherwise MaterialisedExif
        // returns the profile together with any malformed remainder.
        ExifProfile? profile = null;
        TiffEmbeddedMetadata? malformed = null;
        if (exifTiff != null)
        {
            (profile, malformed) = MaterialisedExif(exifTiff);
        }
        // The caveat is only built on a strict read that actually found something malformed. A
        // lenient read drops it even when parts were left out.
        exifCaveat = strict && malformed != null ? OmittedEditableTags(malformed) : null;
        return profile;
    }

    /// <summary>
    /// Path overload: opens the file for shared reading, reads strictly and discards the canvas.
    /// The stream is disposed when the method returns.
    /// </summary>
    private static (ExifProfile? Exif, IptcProfile? Iptc, XmpProfile? Xmp) ReadWebpProfiles(
        string filePath,
        out string? exifCaveat)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        return ReadWebpProfiles(stream, true, out _, out exifCaveat);
    }

    // Lenient read of a WebP: canvas and colour profile first, then the metadata,
    // both from the one stream.
    private static EmbeddedIdentity? ReadWebpLenient(string filePath, Stream? bytes)
    {
        // A FileStream is opened only when the caller gave no stream. Since using on a null
        // reference does nothing, the caller's stream is never disposed here, only the one opened
        // here.
        using var owned = bytes == null
            ? new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)
            : null;
        Stream stream = bytes ?? owned!;
        WebpCanvas canvas;
        WebpStructure structure;
        string? icc;
        // The first phase follows the container and reads the canvas. If that fails, null is
        // returned, which IdentifyEmbeddedAsync turns into an exception.
        try
        {
            stream.Position = 0;
            structure = WebpStructure.Read(stream, true);
            canvas = structure.ReadCanvas(stream);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Log.Warning(ex, "[WEBP-META] The container of '{FilePath}' could not be followed; its metadata is shown empty.", filePath);
            return null;
        }
        // The colour profile is read with the structure just parsed, outside both try blocks, so
        // its exceptions are not handled here.
        icc = WebpMetadataReader.ReadColorProfile(stream, structure);
        try
        {
            // Rewinds because reading the structure, canvas and colour profile moved the position.
            stream.Position = 0;
            // This second phase is lenient and drops the caveat. If it fails, the canvas and
            // colour profile already read are kept and only EXIF, IPTC and XMP come back null.
            var (exif, iptc, xmp) = ReadWebpProfiles(stream, false, out _, out _);
            return new EmbeddedIdentity(canvas.Width, canvas.Height, canvas.BitsPerPixel, exif, iptc, xmp, icc);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Log.Warning(ex, "[WEBP-META] The metadata of '{FilePath}' could not be read; it is shown empty.", filePath);
            return new EmbeddedIdentity(canvas.Width, canvas.Height, canvas.BitsPerPixel, null, null, null, icc);
        }
    }

    /// <summary>
    /// PNG is the one container here that can yield all three profiles, IPTC coming from the IIM
    /// block.
    /// </summary>
    private static (ExifProfile? Exif, IptcProfile? Iptc, XmpProfile? Xmp) ReadPngProfiles(
        Stream stream,
        bool strict,
        out PngHeader header,
        out string? exifCaveat)
    {
        var metadata = PngMetadataReader.Read(stream, strict, out _);
        header = metadata.Header;
        var exifProfile = ContainerExifProfile(metadata.ExifTiff, strict, out exifCaveat);
        return (
            exifProfile,
            metadata.IptcIim == null ? null : new IptcProfile(metadata.IptcIim),
            metadata.Xmp == null ? null : new XmpProfile(metadata.Xmp));
    }

    /// <summary>
    /// Strict path overload, like the WebP one; the header is discarded.
    /// </summary>
    private static (ExifProfile? Exif, IptcProfile? Iptc, XmpProfile? Xmp) ReadPngProfiles(
        string filePath,
        out string? exifCaveat)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        return ReadPngProfiles(stream, true, out _, out exifCaveat);
    }

    // Twin of ReadWebpLenient for the PNG container.
    private static EmbeddedIdentity? ReadPngLenient(string filePath, Stream? bytes)
    {
        // Same stream ownership as the WebP reader: only a FileStream opened here is disposed.
        using var owned = bytes == null
            ? new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)
            : null;
        Stream stream = bytes ?? owned!;
        PngHeader header;
        PngStructure structure;
        string? icc;
        try
        {
            stream.Position = 0;
            structure = PngStructure.Read(stream, true);
            header = structure.ReadHeader(stream);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Log.Warning(ex, "[PNG-META] The chunks of '{FilePath}' could not be followed; its metadata is shown empty.", filePath);
            return null;
        }
        // Read from the parsed chunk structure before rewinding for the profile pass.
        icc = PngMetadataReader.ReadColorProfile(stream, structure);
        try
        {
            stream.Position = 0;
            // Lenient read; on failure the header and ICC description survive with empty profiles.
            var (exif, iptc, xmp) = ReadPngProfiles(stream, false, out _, out _);
            return new EmbeddedIdentity(header.Width, header.Height, header.BitsPerPixel, exif, iptc, xmp, icc);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Log.Warning(ex, "[PNG-META] The metadata of '{FilePath}' could not be read; it is shown empty.", filePath);
            return new EmbeddedIdentity(header.Width, header.Height, header.BitsPerPixel, null, null, null, icc);
        }
    }

    private static (ExifProfile? Exif, IptcProfile? Iptc, XmpProfile? Xmp) ReadGifProfiles(
        Stream stream,
        bool strict,
        out GifScreen screen)
    {
        // Only the logical screen is passed out; the discarded out value is not used.
        var metadata = GifMetadataReader.Read(stream, strict, out _);
        screen = metadata.Screen;
        // GIF has no standardised EXIF block; XMP is the only container carrier.
        return (null, null, metadata.Xmp == null ? null : new XmpProfile(metadata.Xmp));
    }

    private static (ExifProfile? Exif, IptcProfile? Iptc, XmpProfile? Xmp) ReadGifProfiles(
        string filePath)
    {
        // Strict read of a GIF opened by path, keeping only the XMP slot.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        return ReadGifProfiles(stream, true, out _);
    }

    // Twin of ReadPngLenient for the GIF container.
    private static EmbeddedIdentity? ReadGifLenient(string filePath, Stream? bytes)
    {
        using var owned = bytes == null
            ? new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)
            : null;
        Stream stream = bytes ?? owned!;
        GifScreen screen;
        try
        {
            stream.Position = 0;
            // A GIF whose blocks cannot be followed gives null, which the caller turns into an
            // exception.
            screen = GifStructure.Read(stream, true).Screen;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Log.Warning(ex, "[GIF-META] The blocks of '{FilePath}' could not be followed; its metadata is shown empty.", filePath);
            return null;
        }
        try
        {
            stream.Position = 0;
            // Lenient second pass; EXIF and IPTC are null whether it succeeds or not.
            var (exif, iptc, xmp) = ReadGifProfiles(stream, false, out _);
            return new EmbeddedIdentity(screen.Width, screen.Height, screen.BitsPerPixel, exif, iptc, xmp, null);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Log.Warning(ex, "[GIF-META] The metadata of '{FilePath}' could not be read; it is shown empty.", filePath);
            return new EmbeddedIdentity(screen.Width, screen.Height, screen.BitsPerPixel, null, null, null, null);
        }
    }

    // Parses an EXIF block eagerly so that a malformed one surfaces as InvalidDataException.
    private static ExifProfile? ParsedExifProfile(byte[]? block)
    {
        // A missing block is not an error and yields no profile.
        if (block == null)
        {
            return null;
        }

        var profile = new ExifProfile(block);
        try
        {
            // Reading Values makes the profile parse now instead of at first use elsewhere. Any of
            // the listed exception types is rethrown as InvalidDataException with the original as
            // inner exception, so the InvalidDataException handlers in the lenient readers can
            // catch a bad block. Other exception types pass through unchanged.
            _ = profile.Values;  // force the value parse
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException
            or InvalidOperationException or NotSupportedException)
        {
            throw new InvalidDataException("The EXIF block cannot be parsed.", ex);
        }
        return profile;
    }

    /// <summary>
    /// Works in this order: resolve the sidecar path, capture the sidecar, load the video metadata
    /// against that capture, apply the updates to cloned fields, write them into the XMP
    /// description, then save against the same capture. An empty update list returns at once
    /// without touching the sidecar.
    /// </summary>
    private async Task<IReadOnlyList<FileMetadataField>> UpdateVideoSidecarFieldsAsync(
        string filePath,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        IFileWriteCustody custody,
        CancellationToken ct)
    {
        if (updates.Count == 0)
        {
            return Array.Empty<FileMetadataField>();
        }
        var xmpPath = ResolveWritableRawSidecarXmpPath(filePath);

        var captured = CaptureRawXmpSidecar(xmpPath);
        var document = captured.Document;
        // Test hook that runs right after the capture, before anything is composed from it.
        AfterSidecarComposedAgainstReadForTests?.Invoke(xmpPath);
        var metadata = await LoadVideoMetadataAsync(filePath, ct, captured).ConfigureAwait(false);
        // Fields are cloned so the edits do not change the loaded metadata. A repeated TagKey
        // makes ToDictionary throw.
        var fieldsByTag = metadata.IptcFields.ToDictionary(
            field => field.TagKey,
            field => CloneField(field),
            StringComparer.Ordinal);

        // Every update is checked before anything is written. A non-IPTC section or an unknown tag
        // throws and leaves the sidecar unchanged. A null NewValue is stored as an empty string.
        foreach (var update in updates)
        {
            if (!string.Equals(update.Field.Section, "IPTC", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Video metadata currently supports XMP/IPTC-style fields only.");
            }

            if (!fieldsByTag.TryGetValue(update.Field.TagKey, out var field))
            {
                throw new InvalidOperationException(
                    $"The field '{update.Field.DisplayName}' was not found for video sidecar update.");
            }

            field.Value = update.NewValue ?? string.Empty;
        }

        var descriptions = GetOrCreateRawXmpDescription(document);
        ValidateOwnBlocks(descriptions);
        // An empty EXIF map is passed, so only the IPTC fields are offered for mapping into
        // standard XMP properties.
        var emptyExifFieldsByTag = new Dictionary<string, FileMetadataField>(StringComparer.Ordinal);
        // The Iptc4xmpCore namespace is declared before the mapped IPTC fields are written.
        EnsureNamespaceDeclaration(descriptions, "Iptc4xmpCore", IptcCoreNamespace);
        WriteMappedRawXmpFields(descriptions, emptyExifFieldsByTag, fieldsByTag, EditedTagKeys(updates), null);
        SetRawXmpCustomJson(
            descriptions,
            SytaRioExifJsonName,
            CustomExifJsonKeeping(descriptions, EditedTagKeys(updates)));

        // The IPTC custom JSON is rebuilt from the current description, the edited fields and the
        // edited tag keys, then stored next to the EXIF JSON.
        var iptcJson = CustomIptcJsonKeeping(descriptions, fieldsByTag, EditedTagKeys(updates));
        SetRawXmpCustomJson(descriptions, SytaRioIptcJsonName, iptcJson);

        // Saved against the captured snapshot the compositions above were read from.
        await SaveRawXmpDocumentAsync(document, xmpPath, captured, custody, ct).ConfigureAwait(false);

        // The result is built from the updates, not from the dictionary. Each field keeps its
        // descriptive data, and its value is the new value or an empty string.
        return updates
            .Select(update => new FileMetadataField
            {
                Section = update.Field.Section,
                GroupName = update.Field.GroupName,
                TagKey = update.Field.TagKey,
                DisplayName = update.Field.DisplayName,
                Value = update.NewValue ?? string.Empty,
                PlaceholderText = update.Field.PlaceholderText,
                ValueTypeName = update.Field.ValueTypeName,
                IsEditable = update.Field.IsEditable,
                HasMultipleValues = update.Field.HasMultipleValues
            })
            .ToList();
    }

    /// <summary>
    /// The RAW counterpart of the video update, in the same capture, compose and save order, but
    /// covering EXIF as well as IPTC. Any section other than "EXIF" is looked up among the IPTC
    /// fields, and an unknown tag throws before the sidecar is written.
    /// </summary>
    private async Task<IReadOnlyList<FileMetadataField>> UpdateRawSidecarFieldsAsync(
        string filePath,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        IFileWriteCustody custody,
        CancellationToken ct)
    {
        if (updates.Count == 0)
        {
            return Array.Empty<FileMetadataField>();
        }
        var xmpPath = ResolveWritableRawSidecarXmpPath(filePath);

        var captured = CaptureRawXmpSidecar(xmpPath);
        var document = captured.Document;
        AfterSidecarComposedAgainstReadForTests?.Invoke(xmpPath);
        // Builds the metadata from the RAW file alone, with no preview bytes or raw snapshot,
        // against the captured sidecar.
        var metadataDocument = await BuildRawMetadataDocumentAsync(
            filePath,
            previewBytes: null,
            rawSnapshot: null,
            ct,
            captured).ConfigureAwait(false);
        var exifFieldsByTag = metadataDocument.ExifFields.ToDictionary(
            field => field.TagKey,
            field => CloneField(field),
            StringComparer.Ordinal);
        var iptcFieldsByTag = metadataDocument.IptcFields.ToDictionary(
            field => field.TagKey,
            field => CloneField(field),
            StringComparer.Ordinal);

        foreach (var update in updates)
        {
            var lookup = string.Equals(update.Field.Section, "EXIF", StringComparison.Ordinal)
                ? exifFieldsByTag
                : iptcFieldsByTag;
            if (!lookup.TryGetValue(update.Field.TagKey, out var field))
            {
                throw new InvalidOperationException(
                    $"The field '{update.Field.DisplayName}' was not found for RAW sidecar update.");
            }

            field.Value = update.NewValue ?? string.Empty;
        }

        // ExpandAliasedUpdates is given the requested updates. Skipping the first updates.Count
        // entries leaves only the extra alias updates, because the requested ones were already
        // applied above. The indexer throws if an alias names a tag missing from its map.
        foreach (var updatedAlias in ExpandAliasedUpdates(
            updates,
            exifFieldsByTag,
            iptcFieldsByTag,
            null,
            null).Skip(updates.Count))
        {
            var lookup = string.Equals(updatedAlias.Field.Section, "EXIF", StringComparison.Ordinal)
                ? exifFieldsByTag
                : iptcFieldsByTag;
            lookup[updatedAlias.Field.TagKey].Value = updatedAlias.NewValue ?? string.Empty;
        }

        var descriptions = GetOrCreateRawXmpDescription(document);
        ValidateOwnBlocks(descriptions);
        WriteMappedRawXmpFields(descriptions, exifFieldsByTag, iptcFieldsByTag, EditedTagKeys(updates), null);
        // The custom JSON keeps only editable keys that have no standard XMP mapping, since mapped
        // keys were already written by WriteMappedRawXmpFields. A tag in both RawEditableExifKeys
        // and RawStandardMappedExifKeys is therefore left out of the JSON.
        var exifJson = SerializeFields(
            exifFieldsByTag.Values
                .Where(field => RawEditableExifKeys.Contains(field.TagKey)
                    && !RawStandardMappedExifKeys.Contains(field.TagKey)).ToList());
        var iptcJson = SerializeFields(
            iptcFieldsByTag.Values
                .Where(field => RawEditableIptcKeys.Contains(field.TagKey)
                    && !XmpMappedIptcKeys.Contains(field.TagKey)).ToList());

        SetRawXmpCustomJson(descriptions, SytaRioExifJsonName, exifJson);
        SetRawXmpCustomJson(descriptions, SytaRioIptcJsonName, iptcJson);
        // Saved against the captured snapshot the compositions above were read from.
        await SaveRawXmpDocumentAsync(document, xmpPath, captured, custody, ct).ConfigureAwait(false);

        // Each result is a clone of the stored field, so it carries any change that an alias
        // update made after the requested value was set.
        return updates
            .Select(update =>
            {
                var lookup = string.Equals(update.Field.Section, "EXIF", StringComparison.Ordinal)
                    ? exifFieldsByTag
                    : iptcFieldsByTag;
                return CloneField(lookup[update.Field.TagKey]);
            })
            .ToList();
    }

    private static bool CanWriteMetadata(string filePath)
    {
        // RAW files, or any extension in the writable set.
        return RawImageDecoder.IsRawFile(filePath) || WritableExtensions.Contains(Path.GetExtension(filePath));
    }
}

/*
 * Routes a metadata edit for one file to a writer chosen by file type. RAW and video files go to
 * sidecar updaters, TIFF is patched inside its own structure, WebP, PNG and GIF go through
 * container editors, and other writable raster files are decoded, recomposed and saved either as a
 * JPEG metadata-only rewrite or as a full re-encode. ComposeEmbeddedMetadata is the shared core:
 * it builds EXIF and IPTC field maps from the image, spreads each edit to its aliased fields,
 * applies them, and regenerates the IPTC profile and XMP packet from those maps.
 * WriteThroughGuardedStageAsync runs an edit on a scratch copy and publishes it only through a
 * guarded move tied to the hash it measured. The TIFF and raster paths return the requested fields
 * echoed with their new values rather than values read back from disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core;
using SytaRio.Core.Exceptions;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Metadata.Jpeg;
using SytaRio.Services.Metadata.Tiff;
using SytaRio.Services.Metadata.Xmp;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.Services;

/// <summary>
/// EXIF and IPTC metadata support for the versions writable here.
/// </summary>
public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// The tests run in order and the first match wins, so a RAW or video path goes to its sidecar
    /// writer even if it would also pass a later container test.
    /// </summary>
    private async Task<IReadOnlyList<FileMetadataField>> UpdateFieldsCoreAsync(
        string filePath,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        IFileWriteCustody? custody,
        bool safeWrites,
        CancellationToken ct)
    {
        if (RawImageDecoder.IsRawFile(filePath))
        {
            return await UpdateRawSidecarFieldsAsync(filePath, updates, custody, ct);
        }

        if (MediaFileSupport.IsVideoPath(filePath))
        {
            return await UpdateVideoSidecarFieldsAsync(filePath, updates, custody, ct);
        }

        if (IsTiff(filePath))
        {
            return await UpdateTiffFieldsAsync(filePath, updates, custody, safeWrites, ct).ConfigureAwait(false);
        }

        if (IsWebP(filePath))
        {
            return await UpdateContainerFieldsAsync(
                    filePath, updates, ApplyWebpEditAsync, "The WebP writer", custody, safeWrites, ct)
                .ConfigureAwait(false);
        }

        if (IsPng(filePath))
        {
            return await UpdateContainerFieldsAsync(
                    filePath, updates, ApplyPngEditAsync, "The PNG writer", custody, safeWrites, ct)
                .ConfigureAwait(false);
        }

        if (IsGif(filePath))
        {
            return await UpdateContainerFieldsAsync(
                    filePath, updates, ApplyGifEditAsync, "The GIF writer", custody, safeWrites, ct)
                .ConfigureAwait(false);
        }

        // Only after every named format has been ruled out is the extension list consulted; an
        // unlisted extension throws before any bytes are read.
        if (!WritableExtensions.Contains(Path.GetExtension(filePath)))
        {
            throw new InvalidOperationException("This file format is currently read-only for metadata editing.");
        }

        // The bytes are read once, and the same buffer feeds both decoding and the JPEG
        // metadata-only rewrite, so that rewrite works from exactly the revision that was decoded.
        var (originalBytes, capturedProtections) = await StandInFiles.ReadCaptureAsync(filePath, ct).ConfigureAwait(false);
        // Optional callback, invoked only if set, between reading the bytes and composing the
        // edit.
        AfterEmbeddedComposedAgainstReadForTests?.Invoke(filePath);
        using var image = RasterImage.Load(originalBytes);

        // The XMP profile is replaced with FoldedXmp's result before any field maps are built from
        // it, so composition reads that form.
        image.Metadata.XmpProfile = FoldedXmp(image.Metadata.XmpProfile);

        // Captured before ComposeEmbeddedMetadata rewrites the IPTC profile, so the serializer and
        // the JPEG copy check can compare against what was on file.
        var oldPhysicalCaption = image.Metadata.IptcProfile?.Data;
        var expandedUpdates = ComposeEmbeddedMetadata(image, updates);
        // Decided from the caller's updates, not the alias-expanded ones.
        bool canRewriteMetadataWithoutReencoding = CanRewriteJpegMetadataWithoutReencoding(filePath, updates);
        // When a re-encode is needed this is always true, so the IPTC profile is always
        // reserialized; on a metadata-only rewrite it is true only if some expanded update targets
        // IPTC, which includes an IPTC alias added for an EXIF edit.
        bool editsIptc = !canRewriteMetadataWithoutReencoding
            || expandedUpdates.Any(update =>
                string.Equals(update.Field.Section, "IPTC", StringComparison.Ordinal));
        var editedIimDatasets = EditedIimDatasets(expandedUpdates);
        // Null here means the IPTC block is left untouched by the metadata-only rewrite.
        byte[]? iptcProfileBytes = editsIptc
            ? SerializeIptcKeeping(image.Metadata.IptcProfile, oldPhysicalCaption, editedIimDatasets, "JPEG")
            : null;
        // Runs before either save, so if it throws, nothing has been written to the file.
        if (editsIptc && IsJpegExtension(filePath))
        {
            JpegIptcCopies.RequireRewritable(
                originalBytes, oldPhysicalCaption, iptcProfileBytes!, editedIimDatasets);
        }

        // The metadata-only branch hands over the recomposed profiles and the captured
        // protections; the other branch re-encodes the whole image through SaveInPlaceAsync.
        if (canRewriteMetadataWithoutReencoding)
        {
            await SaveJpegMetadataOnlyInPlaceAsync(
                filePath,
                originalBytes,
                capturedProtections,
                iptcProfileBytes,
                image.Metadata.XmpProfile,
                image.Metadata.ExifProfile,
                editsIptc,
                custody,
                safeWrites,
                ct);
        }
        else
        {
            await SaveInPlaceAsync(image, filePath, custody, safeWrites, ct);
        }

        // Only the caller's own updates are echoed; alias fields written alongside them are not
        // reported, and Value is NewValue as given, null included.
        return updates
            .Select(update => new FileMetadataField
            {
                Section = update.Field.Section,
                GroupName = update.Field.GroupName,
                TagKey = update.Field.TagKey,
                DisplayName = update.Field.DisplayName,
                Value = update.NewValue,
                PlaceholderText = update.Field.PlaceholderText,
                ValueTypeName = update.Field.ValueTypeName,
                IsEditable = update.Field.IsEditable,
                HasMultipleValues = update.Field.HasMultipleValues
            })
            .ToList();
    }

    /// <summary>
    /// Finds the first alias group holding an IPTC member with this key and returns that group's
    /// first EXIF member that does not apply only when present; null when no group matches or no
    /// such member exists.
    /// </summary>
    internal static string? ExifAliasOf(string iptcKey)
    {
        var group = AliasedFields.FirstOrDefault(aliasGroup
            => aliasGroup.Any(member => member.Section == "IPTC" && member.Key == iptcKey));
        return group?.FirstOrDefault(member => member.Section == "EXIF" && !member.OnlyWhenPresent)?.Key;
    }

    /// <summary>
    /// A blank planned value holds only if the stored value is also blank. CreatedDateTime is
    /// compared through its canonical forms; any other key compares trimmed text ordinally, so
    /// stored " Sunset " and planned "Sunset" hold, while "sunset" does not.
    /// </summary>
    internal static bool ExifAliasHolds(
        string iptcKey,
        string? stored,
        string? planned)
    {
        if (string.IsNullOrWhiteSpace(planned))
            return string.IsNullOrWhiteSpace(stored);

        if (iptcKey == "CreatedDateTime")
            return CanonicalEquals(iptcKey, CanonicalFieldValue(iptcKey, stored), CanonicalPlannedFieldValue(iptcKey, planned));

        return string.Equals(stored?.Trim(), planned.Trim(), StringComparison.Ordinal);
    }
    /// <summary>
    /// For each alias group, the first member in group order that the caller edited becomes the
    /// source, and its value is carried to every other member that was not edited directly. A
    /// member that applies only when present is paired only if its tag is stored in the EXIF or
    /// listed as present but unread; if such a member has no field in the maps, a non-editable EXIF
    /// field is created for it.
    /// </summary>
    private static IReadOnlyList<FileMetadataFieldUpdate> ExpandAliasedUpdates(
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        IReadOnlyDictionary<string, FileMetadataField> exifFieldsByTag,
        IReadOnlyDictionary<string, FileMetadataField> iptcFieldsByTag,
        IReadOnlyDictionary<string, IExifValue> physicalExif,
        IReadOnlySet<string>? presentButUnread = null)
    {
        // The caller's updates come first and keep their order; carried aliases are appended after
        // them.
        var expandedUpdates = new List<FileMetadataFieldUpdate>(updates);

        foreach (var aliasGroup in AliasedFields)
        {
            // When several members of one group are edited, only the first in group order acts as
            // the source; the others keep their own values through the skip below.
            var edit = aliasGroup
                .Select(member => (Member: member, Update: updates.FirstOrDefault(update =>
                    string.Equals(update.Field.Section, member.Section, StringComparison.Ordinal)
                    && string.Equals(update.Field.TagKey, member.Key, StringComparison.Ordinal))))
                .FirstOrDefault(pair => pair.Update != null);
            if (edit.Update == null)
                continue;

            bool isDateGroup = aliasGroup.Any(member => member.Key == "DateTimeOriginal");
            foreach (var member in aliasGroup)
            {
                // A member the caller edited directly is never overwritten by a carried value.
                if (updates.Any(update =>
                        string.Equals(update.Field.Section, member.Section, StringComparison.Ordinal)
                        && string.Equals(update.Field.TagKey, member.Key, StringComparison.Ordinal)))
                    continue;
                if (member.OnlyWhenPresent
                    && !(physicalExif?.ContainsKey(member.Key) == true
                        || presentButUnread?.Contains(member.Key) == true))
                    continue;

                var sourceField = member.Section == "EXIF"
                    ? exifFieldsByTag
                    : iptcFieldsByTag;
                // A member that applies regardless of presence but has no field in its section's
                // map is dropped rather than created.
                if (!sourceField.TryGetValue(member.Key, out var field))
                {
                    if (member.OnlyWhenPresent)
                    {
                        field = new FileMetadataField
                        {
                            Section = "EXIF",
                            GroupName = "Image",
                            TagKey = member.Key,
                            DisplayName = member.Key,
                            Value = string.Empty,
                            ValueTypeName = "String",
                            IsEditable = false
                        };
                    }
                    else
                    {
                        continue;
                    }
                }

                // A parsed date is written back as year:month:day for EXIF and as day.month.year
                // for IPTC, both with 24-hour time.
                string dateFormat = member.Section == "EXIF"
                    ? "yyyy:MM:dd HH:mm:ss"
                    : "dd.MM.yyyy HH:mm:ss";
                // An unreadable date skips only this member; the source edit itself and any other
                // members still go through.
                if (!TryCarryAliasedValue(edit.Update.NewValue, isDateGroup, dateFormat, out var carried))
                    continue;

                expandedUpdates.Add(new FileMetadataFieldUpdate
                {
                    Field = field,
                    NewValue = carried
                });
            }
        }

        return expandedUpdates;
    }
    private static string? Shared(
        IReadOnlySet<string>? edited,
        params (string Key, string? Value)[] sources)
    {
        // When an edit settled what the copy should say, that says it, empty as null;
        // otherwise the first non-empty source wins.
        if (edited != null)
        {
            // Sources are checked in the order given, so if several were edited, the first listed
            // decides; whitespace-only counts as empty.
            foreach (var (key, value) in sources)
            {
                if (edited.Contains(key))
                    return string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
            }
        }

        return FirstNonEmpty(sources.Select(source => source.Value).ToArray());
    }
    /// <summary>
    /// The input is trimmed and must match one of AcceptedDateInputs exactly under the invariant
    /// culture.
    /// </summary>
    private static bool TryParseAcceptedDate(string value, out DateTime parsed)
    {
        // No format carries a zone, so the parsed value's kind stays Unspecified.
        return DateTime.TryParseExact(
            value.Trim(),
            AcceptedDateInputs,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out parsed);
    }
    /// <summary>
    /// Returns true with the value unchanged for non-date groups and for blank values, so a cleared
    /// source also clears its aliases; only a date that fails to parse returns false.
    /// </summary>
    private static bool TryCarryAliasedValue(
        string? value,
        bool isDate,
        string dateFormat,
        out string? carried)
    {
        carried = value;
        if (!isDate || string.IsNullOrWhiteSpace(value))
            return true;

        // A value this parser cannot read is left where it is rather than translated into
        // a wrong one.
        if (!TryParseAcceptedDate(value!.Trim(), out var parsed))
            return false;

        // The parsed moment is reformatted in the target section's pattern, so the same instant
        // reads correctly in both EXIF and IPTC.
        carried = parsed.ToString(dateFormat, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// <paramref name="presentButUnread"/> names fields whose stored value exists but could
    /// not be read here, so aliases that apply only when present are still paired.
    /// Null outside write planning.
    /// </summary>
    private static IReadOnlyList<FileMetadataFieldUpdate> ComposeEmbeddedMetadata(
        RasterImage image,
        IReadOnlyList<FileMetadataFieldUpdate> requested,
        IReadOnlySet<string>? presentButUnread = null)
    {
        // PreferEmbeddedModifyDate adjusts the XMP state using the EXIF values, so it must run
        // after the EXIF map is built and before any fields are created from that state.
        var xmpState = LoadEmbeddedXmpState(image.Metadata.XmpProfile, false);
        var exifValuesByTag = BuildExifValueMap(image.Metadata.ExifProfile);
        xmpState = PreferEmbeddedModifyDate(xmpState, image.Metadata.XmpProfile, exifValuesByTag);
        // ToDictionary throws on a repeated key, so each definition list must hold unique tag
        // keys.
        var exifFieldsByTag = ExifDefinitions
            .Select(definition => CreateExifField(definition, exifValuesByTag, xmpState.ExifValues, true))
            .ToDictionary(field => field.TagKey, field => field, StringComparer.Ordinal);
        var iptcFieldsByTag = IptcDefinitions
            .Select(definition => CreateIptcField(definition, image.Metadata.IptcProfile, xmpState.IptcValues, exifValuesByTag, true))
            .ToDictionary(field => field.TagKey, field => field, StringComparer.Ordinal);
        var expandedUpdates = ExpandAliasedUpdates(requested, exifFieldsByTag, iptcFieldsByTag, exifValuesByTag, presentButUnread);

        // EXIF updates are written into the image at once and mirrored into the map; IPTC updates
        // change only the map and reach the profile through the bulk rewrite below. An unknown
        // section throws midway, leaving earlier EXIF writes applied to the in-memory image only.
        foreach (var update in expandedUpdates)
        {
            switch (update.Field.Section)
            {
                case "EXIF":
                    UpdateExifField(image, update.Field, update.NewValue);
                    // An EXIF tag missing from the map, such as a created present-only alias, is
                    // still written to the image but not mirrored.
                    if (exifFieldsByTag.TryGetValue(update.Field.TagKey, out var exifEditedField))
                        exifEditedField.Value = update.NewValue ?? string.Empty;
                    break;

                case "IPTC":
                    if (!iptcFieldsByTag.TryGetValue(update.Field.TagKey, out var iptcEditedField))
                        throw new InvalidOperationException($"The IPTC field '{update.Field.DisplayName}' is not recognized.");

                    iptcEditedField.Value = update.NewValue ?? string.Empty;
                    break;

                default:
                    throw new InvalidOperationException($"Unknown metadata section '{update.Field.Section}'.");
            }
        }

        // Creates an empty profile when the file had none, so the rewrite always has a target.
        image.Metadata.IptcProfile ??= new IptcProfile();
        RewriteLegacyCompatibleIptcProfile(image.Metadata.IptcProfile, iptcFieldsByTag, EditedTagKeys(expandedUpdates));

        var document = LoadOrCreateEmbeddedXmpDocument(image.Metadata.XmpProfile);
        var description = GetOrCreateRawXmpDescription(document);
        // Checked before any mapped field or custom block is written into the description.
        ValidateOwnBlocks(description);
        EnsureNamespaceDeclaration(description, "Iptc4xmpCore", IptcCoreNamespace);
        // This write receives only the keys the caller asked for, while the custom JSON blocks
        // below receive the expanded set that includes alias partners.
        WriteMappedRawXmpFields(
            description,
            exifFieldsByTag,
            iptcFieldsByTag,
            EditedTagKeys(requested),
            StoredIimEntries(image.Metadata.IptcProfile));
        SetRawXmpCustomJson(description, SytaRioExifJsonName, CustomExifJsonKeeping(
            description, EditedTagKeys(expandedUpdates)));
        string iptcJsonKeeping = CustomIptcJsonKeeping(
            description, iptcFieldsByTag, EditedTagKeys(expandedUpdates));
        SetRawXmpCustomJson(description, SytaRioIptcJsonName, iptcJsonKeeping);

        // The depth ceiling is enforced where the image is rebuilt, so it holds for
        // every caller.
        XmpNesting.RefuseToWrite(document);
        // The profile is rebuilt only after the depth check has passed, and normalization runs
        // last so it sees the final EXIF, IPTC and XMP profiles together.
        image.Metadata.XmpProfile = BuildEmbeddedXmpProfile(document);
        NormalizeMetadataProfiles(image);
        return expandedUpdates;
    }

    private async Task WriteThroughGuardedStageAsync(
        string filePath,
        Func<string, CancellationToken, Task> editStage,
        string writerName,
        IFileWriteCustody? custody,
        bool safeWrites,
        CancellationToken ct)
    {
        // The stage path is derived from the target path; the original is not touched until
        // publication.
        string stagePath = SafeWriteScratch.CreateWritePath(filePath);
        string? custodyPath = null;
        // Set only once the move has succeeded, so every failure before then is handled as nothing
        // published.
        bool published = false;
        // A move that reports failure may still have retired the only remaining path before
        // failing; cleanup then preserves the exact-name stage for custody repair/recovery.
        bool moveMayHaveRun = false;
        StandInFiles.FileProtections capturedProtections = StandInFiles.FileProtections.None;
        try
        {
            // Length, hash and protections come from one copy, so all three describe the same
            // bytes the edit starts from.
            var (capturedLength, capturedSha256, protections) =
                await StandInFiles.CopyCapturingHashAsync(filePath, stagePath, ct).ConfigureAwait(false);
            capturedProtections = protections;
            if (safeWrites)
            {
                SafeWriteScratch.TryHide(stagePath);
            }
            AfterStageComposedAgainstReadForTests?.Invoke(filePath, stagePath);

            if (custody != null)
            {
                // The custody may return null, in which case no custody copy is made and neither
                // the restore nor the refusal below applies.
                custodyPath = await custody.RequestGuardedCustodyPathAsync(filePath, capturedLength, capturedSha256, ct)
                    .ConfigureAwait(false);
                if (custodyPath != null)
                {
                    // The stage is copied to the custody path and its hash compared,
                    // case-insensitively, with the first capture; a mismatch means the stage
                    // changed in between, and the edit is refused before it runs.
                    if (!string.Equals(
                            (await StandInFiles.CopyCapturingHashAsync(stagePath, custodyPath, ct).ConfigureAwait(false)).Item2,
                            capturedSha256,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            $"The revision captured of '{Path.GetFileName(filePath)}' changed after it was measured, so the edit was not published.");
                }
            }

            // The edit works only on the stage, so a failing writer leaves the original file as it
            // was.
            await editStage(stagePath, ct).ConfigureAwait(false);

            var stagedInfo = new FileInfo(stagePath);
            // A zero-length result is refused here so it can never replace the file.
            if (stagedInfo.Length == 0)
            {
                throw new InvalidOperationException(
                    $"{writerName} produced an empty file for '{Path.GetFileName(filePath)}'; nothing was published.");
            }

            // Protections captured from the original are put back on the stage before the move, so
            // the published file keeps them.
            StandInFiles.CarryProtectionsAgainOrThrow(stagePath, capturedProtections);
            AfterStageWrittenForTests?.Invoke(filePath, stagePath);

            PublicationReceipt receipt;
            try
            {
                // The hash captured at staging is handed to the publication step together with the
                // stage and target paths.
                receipt = await GuardedPublication.PublishAsync(
                    stagePath,
                    filePath,
                    capturedSha256,
                    null,
                    true,
                    ct).ConfigureAwait(false);
            }
            catch (PublicationMoveException)
            {
                moveMayHaveRun = true; // cleanup must keep exact-name repair bytes
                throw;
            }

            // Set before confirmation, so a failure while confirming custody neither restores the
            // file nor records a refusal.
            published = true;
            if (custody != null)
            {
                await custody.ConfirmCustodyAsync(filePath, receipt, capturedSha256, ct).ConfigureAwait(false);
            }
        }
        catch (Exception failure)
        {
            // Only after a move that may have run is the custody copy restored, and only without
            // overwriting whatever now sits at the target.
            if (!published && custodyPath != null && moveMayHaveRun)
                TryRestoreWithoutOverwriting(custodyPath, filePath);

            if (!published && custodyPath != null && !moveMayHaveRun)
            {
                try
                {
                    // CancellationToken.None lets the refusal be recorded even when the caller's
                    // token caused the failure.
                    await custody!.RefusePublicationAsync(
                        filePath, failure.Message, true, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception reportFailure)
                {
                    // Recording the refusal must not replace the original failure.
                    Log.Warning(reportFailure,
                        "[{Writer}] The metadata write to '{FilePath}' published nothing, and recording that failed.",
                        writerName, filePath);
                }
            }

            // The original exception propagates unchanged after restore or refusal handling.
            throw;
        }
        finally
        {
            // Runs on every exit; when the move may have run, the stage may be the only copy left,
            // so it is kept for repair.
            StandInFiles.TryDeleteScratchUnlessItMayBeTheLastCopy(stagePath, moveMayHaveRun, filePath, capturedProtections);
        }
    }

    private async Task<IReadOnlyList<FileMetadataField>> UpdateTiffFieldsAsync(
        string filePath,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        IFileWriteCustody? custody,
        bool safeWrites,
        CancellationToken ct)
    {
        // No updates returns an empty list without opening the file.
        if (updates.Count == 0)
            return [];

        // Either custody or safe writes routes the edit through a staged copy; otherwise the file
        // itself is patched directly.
        if (custody != null || safeWrites)
        {
            await WriteThroughGuardedStageAsync(
                    filePath,
                    (stagePath, token) => ApplyTiffEditAsync(stagePath, updates, token),
                    "The TIFF writer",
                    custody,
                    safeWrites,
                    ct)
                .ConfigureAwait(false);
        }
        else
        {
            await ApplyTiffEditAsync(filePath, updates, ct).ConfigureAwait(false);
        }

        return updates
            .Select(update => new FileMetadataField
            {
                Section = update.Field.Section,
                GroupName = update.Field.GroupName,
                TagKey = update.Field.TagKey,
                DisplayName = update.Field.DisplayName,
                Value = update.NewValue,
                PlaceholderText = update.Field.PlaceholderText,
                ValueTypeName = update.Field.ValueTypeName,
                IsEditable = update.Field.IsEditable,
                HasMultipleValues = update.Field.HasMultipleValues
            })
            .ToList();
    }

    /// <summary>
    /// Runs on the thread pool and holds the file open for exclusive read and write from the first
    /// read to the last patch, so nothing else can change it in between. It reads the TIFF
    /// structure, refuses unreadable Photoshop or XMP data, composes the edit against a placeholder
    /// image, and patches only what the plan lists.
    /// </summary>
    private static Task ApplyTiffEditAsync(
        string path,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        CancellationToken ct)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 65536);
            var embedded = TiffMetadataReader.Read(stream, out var structure);
            if (!embedded.PhotoshopIrbComplete)
            {
                // Every save rewrites the whole IRB from whatever is on
                // file, so an interior truncation would delete the metadata it dropped.
                throw new System.IO.InvalidDataException(
                    $"The Photoshop resource block in '{Path.GetFileName(path)}' is truncated, " +
                    "so its metadata was not changed rather than rewritten around it.");
            }
            // A packet that will not parse is refused, so this writer never publishes over a
            // packet it could not read as though there were none.
            var priorXmpProfile = embedded.Xmp == null
                ? null
                : new XmpProfile(embedded.Xmp);
            if (priorXmpProfile != null && !XmpParses(priorXmpProfile))
            {
                throw new System.IO.InvalidDataException(
                    $"The XMP packet in '{Path.GetFileName(path)}' cannot be read, so its metadata was not changed rather than replaced.");
            }
            // The one-pixel image only carries metadata profiles through ComposeEmbeddedMetadata;
            // its pixels are never written to the file.
            using var image = new RasterImage<Rgb24>(1, 1);
            var (exifProfile, exifReading) = MaterialisedExif(embedded);

            image.Metadata.ExifProfile = exifProfile;
            image.Metadata.IptcProfile = embedded.IptcIim == null ? null : new IptcProfile(embedded.IptcIim);
            image.Metadata.XmpProfile = priorXmpProfile;
            // Exactly the definitions whose tags this file's reader could not make sense of.
            var quotedTagDefinitions = ExifDefinitions
                .Concat(XpStorageDefinitions)
                .Where(definition => definition.Tag is ExifTag tag
                    && exifReading.OmittedTags.Contains((ushort)tag))
                .Select(definition => definition.Name)
                .ToHashSet(StringComparer.Ordinal);
            var composed = ComposeEmbeddedMetadata(image, updates, quotedTagDefinitions);
            // An edit to a tag whose value this reader could not read refuses the whole save
            // before the structure is rebuilt.
            var overflowableEdits = EditedExifTagIds(composed)
                .Intersect(exifReading.OmittedTags)
                .ToList();
            if (overflowableEdits.Count > 0)
            {
                throw new System.IO.InvalidDataException(
                    $"TIFF: tag {string.Join(", ", overflowableEdits)} holds a value this writer does not read, so it cannot be changed here; nothing was written.");
            }

            var plan = BuildTiffPatchPlan(embedded, composed, image.Metadata.ExifProfile, image.Metadata.IptcProfile, image.Metadata.XmpProfile);
            AfterTiffPlanBuiltForTests?.Invoke(path, plan);
            // An empty plan leaves the file byte-for-byte unchanged and logs nothing.
            if (plan.IsEmpty)
                return;

            // Last cancellation point; once patching starts it runs to completion regardless of
            // the token.
            ct.ThrowIfCancellationRequested();
            var result = TiffMetadataPatcher.Apply(stream, plan, structure);
            Log.Information(
                "[TIFF-META] Patched '{FilePath}': {Appended} bytes appended, directories rebuilt: {Directories}.",
                path, result.BytesAppended, string.Join(", ", result.DirectoriesRebuilt));
        }, ct);
    }
}

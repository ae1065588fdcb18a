using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Icc;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Metadata.Gif;
using SytaRio.Services.Metadata.Iptc;
using SytaRio.Services.Metadata.Png;
using SytaRio.Services.Metadata.Tiff;
using SytaRio.Services.Metadata.Webp;
using SytaRio.Services.MetadataBlocks;
using Serilog;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    private async Task<IReadOnlyList<FileMetadataField>> UpdateContainerFieldsAsync(string filePath,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        Func<string, IReadOnlyList<FileMetadataFieldUpdate>, CancellationToken, Task> apply,
        string writerName, IFileWriteCustody? custody, bool safeWrites, CancellationToken ct)
    {
        // An empty update list returns before any file is opened or staged, so it never touches
        // the file.
        if (updates.Count == 0)
        {
            return Array.Empty<FileMetadataField>();
        }

        // A test hook may swap in its own editor for this path. When it returns null, the editor
        // passed in is used.
        apply = StageEditorForTests?.Invoke(filePath) ?? apply;

        // With custody or safe writes, the editor runs on a staged copy that the guarded stage
        // owns. Otherwise it rewrites the file itself, and a failure part-way leaves whatever the
        // editor got to.
        if (custody is not null || safeWrites)
        {
            await WriteThroughGuardedStageAsync(filePath, (stagePath, token) => apply(stagePath, updates, token),
                writerName, custody, safeWrites, ct).ConfigureAwait(false);
        }
        else
        {
            await apply(filePath, updates, ct).ConfigureAwait(false);
        }

        // The fields handed back echo each update's new value over its original field description;
        // they are not read back from the written file.
        return updates.Select(update => new FileMetadataField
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
        }).ToList();
    }

    // WebP is a RIFF container: its chunks carry one EXIF profile - the same
    // byte patch used for JPEG and TIFF, applied to the chunk's payload - and
    // one XMP packet. Both live inside the file, which is rewritten in place
    // through WebpMetadataWriter; the container is never re-encoded, so the
    // image data untouched inside it is unchanged.
    private static Task ApplyWebpEditAsync(string path, IReadOnlyList<FileMetadataFieldUpdate> updates, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The stream stays open, unshared, from the read through to the write, so the
            // structure offsets the reader records still describe the bytes the writer patches.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024);

            // The writer reads the chunks it moves before it rewrites the tail of the stream
            // they came from.
            var embeddedMetadata = WebpMetadataReader.Read(stream, strict: true, out var structure);
            // A packet that does not parse is refused rather than replaced: writing
            // back a rebuilt empty packet would silently discard every XMP field of
            // the file, which was declared but unreadable.
            var parsedXmp = embeddedMetadata.Xmp is null ? null : new XmpProfile(embeddedMetadata.Xmp);
            if (parsedXmp is not null && !XmpParses(parsedXmp))
            {
                throw new InvalidDataException(
                    $"The XMP packet in '{Path.GetFileName(path)}' cannot be read, so its metadata was not changed " +
                    "rather than replaced.");
            }

            // The EXIF block is read as TIFF, and its structure is handed down to the
            // patching writer.
            TiffEmbeddedMetadata? exifTiff = null;
            TiffStructure? exifStructure = null;
            if (embeddedMetadata.ExifBlock is not null)
            {
                exifTiff = TiffMetadataReader.Read(
                    new MemoryStream(embeddedMetadata.ExifBlock, writable: false),
                    out exifStructure);
            }

            // The 1x1 image only carries the profiles that ComposeEmbeddedMetadata edits; its
            // pixels are never written anywhere.
            using var rasterImage = new RasterImage<Rgb24>(1, 1);
            if (exifTiff is not null)
            {
                // exifTiff is swapped for the followable form, so the omitted-tag checks below and
                // in ComposeContainerExif see the tags that form leaves out.
                var (exif, followable) = MaterialisedExif(exifTiff);
                rasterImage.Metadata.ExifProfile = exif;
                exifTiff = followable;
            }
            rasterImage.Metadata.XmpProfile = parsedXmp;

            // Names the EXIF and XP fields whose tags the reader omitted, so composing the updates
            // knows those values were not read back.
            var reReadExif = exifTiff is null
                ? new HashSet<string>(StringComparer.Ordinal)
                : ExifDefinitions.Concat(XpStorageDefinitions)
                    .Where(definition => definition.Tag is ExifTag tag && exifTiff.OmittedTags.Contains((ushort)tag))
                    .Select(definition => definition.Name)
                    .ToHashSet(StringComparer.Ordinal);
            var composedUpdates = ComposeEmbeddedMetadata(rasterImage, updates, reReadExif);

            var newExifBlock = ComposeContainerExif("WebP", embeddedMetadata.ExifBlock, embeddedMetadata.ExifHadApp1Header,
                exifTiff, exifStructure, rasterImage.Metadata.ExifProfile, EditedExifTagIds(composedUpdates),
                data => WebpMetadataReader.RequireFollowableTiff(data));

            var exifChange = newExifBlock is null
                ? WebpChunkChange.Keep
                : WebpChunkChange.Set(newExifBlock);

            var xmpPacket = rasterImage.Metadata.XmpProfile is null
                ? null
                : SerializeXmpApp1Packet(rasterImage.Metadata.XmpProfile);
            // An empty or absent packet removes the chunk. A packet byte-identical to the file's
            // own keeps the chunk, so an unchanged XMP is not rewritten.
            var xmpChange = xmpPacket is not { Length: > 0 }
                ? WebpChunkChange.Remove
                : embeddedMetadata.Xmp is not null && embeddedMetadata.Xmp.AsSpan().SequenceEqual(xmpPacket)
                    ? WebpChunkChange.Keep
                    : WebpChunkChange.Set(xmpPacket);

            // This is the last cancellation point; once the writer starts, this code no longer
            // checks the token.
            ct.ThrowIfCancellationRequested();
            var writeResult = WebpMetadataWriter.Apply(stream, structure, exifChange, xmpChange);
            Log.Information(
                "[WEBP-META] Rewrote '{FilePath}' from byte {From}: {OldLength} -> {NewLength} bytes{Vp8x}.",
                path, writeResult.RewrittenFrom, writeResult.OldLength, writeResult.NewLength,
                writeResult.CreatedVp8x ? ", VP8X added" : string.Empty);
        }, ct);
    }

    /// <summary>
    /// The EXIF segment payload after an edit is handed back to the container.
    /// The existing payload is patched in place, and the result is re-read before
    /// it is returned, so an edit this application could not read back is refused.
    /// Returns <see langword="null"/> when the segment is untouched.
    /// </summary>
    private static byte[]? ComposeContainerExif(string format, byte[]? exifBlock, bool hadApp1Header,
        TiffEmbeddedMetadata? exifTiff, TiffStructure? exifStructure, ExifProfile? composed,
        IReadOnlySet<ushort> editedExif, Func<byte[], TiffEmbeddedMetadata> requireFollowable)
    {
        // The edit set holds only tags with an EXIF definition, so edits to fields without one
        // also leave the segment as found.
        if (editedExif.Count == 0)
        {
            // Nothing this application edits changed - the profile it read back is
            // the file's own, so rewriting the segment from it risks nothing and
            // buys nothing: the bytes stay exactly as found.
            return null;
        }

        byte[] blockWithSegmentHeader;
        if (exifTiff is null)
        {
            // There was no EXIF and the edit made one - a fresh block.
            var fresh = composed?.ToByteArray();
            // A composed profile that serialises to nothing adds no segment.
            if (fresh is not { Length: > 0 })
            {
                return null;
            }

            blockWithSegmentHeader = fresh;
        }
        else
        {
            // Only tags that are both edited and omitted on read are refused. An omitted tag
            // nobody edits is patched around and kept.
            var omitted = editedExif.Intersect(exifTiff.OmittedTags).ToList();
            if (omitted.Count > 0)
            {
                // Carrying on at this point would write the segment and leave the
                // edited field holding the file's own old value. The refusal is at
                // the edit, with the tags named.
                throw new InvalidDataException(
                    $"{format}: EXIF tag {string.Join(", ", omitted)} holds a value this writer does not read, " +
                    "so it cannot be changed here; nothing was written.");
            }

            var plan = new TiffPatchPlan();
            TiffExifBlockDiff.AddTo(plan, exifTiff.ExifBlock, composed?.ToByteArray(), editedExif);
            // The diff covers only the edited tags, so reserialising differences in other tags
            // never reach the file.
            if (plan.IsEmpty)
            {
                // Nothing the edited fields carry changed what will be read back, so
                // the segment - and the rest of its payload - stays exactly as found.
                return null;
            }

            // The patch is applied to the payload held in a scratch stream; what
            // comes back is still the whole payload.
            using var scratch = new MemoryStream();
            // exifBlock cannot be null here, because exifTiff is only ever read from it.
            scratch.Write(exifBlock!);
            TiffMetadataPatcher.Apply(scratch, plan, exifStructure);
            var patched = scratch.ToArray();
            // The "Exif\0\0" prefix is put back only when the stored block had it, so the
            // container keeps its own framing. That prefix is six bytes, which is the slice taken
            // off before the re-read.
            blockWithSegmentHeader = !hadApp1Header ? patched : [.. "Exif\0\0"u8.ToArray(), .. patched];
        }

        // The signature is this container's own framing (APP1 EXIF, PNG eXIf has
        // none), so the TIFF the reader hands on starts past it.
        var tiffBytes = blockWithSegmentHeader.AsSpan().StartsWith("Exif\0\0"u8)
            ? blockWithSegmentHeader[6..]
            : blockWithSegmentHeader;
        TiffEmbeddedMetadata reRead;
        try
        {
            // The check goes through the container's own reader, so the rules are those used when
            // the file is opened again.
            reRead = requireFollowable(tiffBytes);
        }
        catch (InvalidDataException rejected)
        {
            // The file the edit produced is one this application would not open
            // again: refused at the edit, before the container is touched.
            throw new InvalidDataException(
                $"{format}: the EXIF this edit would write is more than this application reads back; nothing was written.",
                rejected);
        }

        // The re-read is the check that matters: a field written larger than the
        // edit would read back is refused at the edit rather than written quietly.
        var reReadMetadata = MaterialisedExif(reRead).Item2;
        // This second check catches a value that became too large through the patch, where the
        // first check only caught tags already omitted before it.
        var tooLarge = editedExif.Intersect(reReadMetadata.OmittedTags).ToList();
        if (tooLarge.Count > 0)
        {
            throw new InvalidDataException(
                $"{format}: EXIF tag {string.Join(", ", tooLarge)} would be written larger than " +
                "this application reads back; nothing was written.");
        }

        return blockWithSegmentHeader;
    }

    // PNG stores its metadata in chunks rewritten through PngMetadataWriter: the
    // EXIF block goes out as an `eXIf` chunk, the XMP as an iTXt keyword and the
    // IPTC+IRB block as the classic `Raw profile type iptc` zTXt keyword. Pixel
    // data is never touched.
    private static Task ApplyPngEditAsync(string path, IReadOnlyList<FileMetadataFieldUpdate> updates, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024);

            var embeddedMetadata = PngMetadataReader.Read(stream, strict: true, out var structure);
            var parsedXmp = embeddedMetadata.Xmp is null ? null : new XmpProfile(embeddedMetadata.Xmp);
            if (parsedXmp is not null && !XmpParses(parsedXmp))
            {
                throw new InvalidDataException(
                    $"The XMP packet in '{Path.GetFileName(path)}' cannot be read, so its metadata was not changed " +
                    "rather than replaced.");
            }

            // A resource block too damaged to rewrite is named before a byte is
            // written, rather than writing the file without it.
            List<PhotoshopResourceBlock>? irbBlocks = null;
            var irb = embeddedMetadata.PhotoshopIrb;
            if (irb is not null)
            {
                // A null from the parser means the block cannot be rewritten, so it is refused
                // rather than dropped.
                irbBlocks = ParseIrbForRewrite(irb)
                    ?? throw new InvalidDataException(
                        "PNG: the Photoshop resource block in the IPTC raw profile is one this writer cannot " +
                        "rewrite, so the edit was not made rather than leaving that copy behind.");
            }

            TiffEmbeddedMetadata? exifTiff = null;
            TiffStructure? exifStructure = null;
            if (embeddedMetadata.ExifBlock is not null)
            {
                exifTiff = TiffMetadataReader.Read(
                    new MemoryStream(embeddedMetadata.ExifBlock, writable: false),
                    out exifStructure);
            }

            using var rasterImage = new RasterImage<Rgb24>(1, 1);
            if (exifTiff is not null)
            {
                var (exif, followable) = MaterialisedExif(exifTiff);
                rasterImage.Metadata.ExifProfile = exif;
                exifTiff = followable;
            }
            rasterImage.Metadata.IptcProfile = embeddedMetadata.IptcIim is null ? null : new IptcProfile(embeddedMetadata.IptcIim);
            rasterImage.Metadata.XmpProfile = parsedXmp;

            var reReadExif = exifTiff is null
                ? new HashSet<string>(StringComparer.Ordinal)
                : ExifDefinitions.Concat(XpStorageDefinitions)
                    .Where(definition => definition.Tag is ExifTag tag && exifTiff.OmittedTags.Contains((ushort)tag))
                    .Select(definition => definition.Name)
                    .ToHashSet(StringComparer.Ordinal);
            var composedUpdates = ComposeEmbeddedMetadata(rasterImage, updates, reReadExif);

            var editedExif = EditedExifTagIds(composedUpdates);
            // The refusal applies only when an EXIF tag is actually edited. A legacy raw-profile
            // EXIF with no edit is kept as it is.
            if (editedExif.Count > 0 && embeddedMetadata.ExifSource == PngExifSource.LegacyRawProfile)
            {
                // An edit to EXIF kept in the deprecated `Raw profile type exif`
                // keyword is refused: this writer does not write that keyword.
                throw new InvalidDataException(
                    "PNG: its EXIF is kept in a deprecated raw profile, which this writer does not write, " +
                    "so the edit was not made; nothing was written.");
            }

            var newExifBlock = ComposeContainerExif("PNG", embeddedMetadata.ExifBlock,
                embeddedMetadata.ExifHadApp1Header, exifTiff, exifStructure, rasterImage.Metadata.ExifProfile, editedExif,
                data => PngMetadataReader.RequireFollowableTiff(data));

            var exifChange = newExifBlock is null
                ? PngStoreChange.Keep
                : PngStoreChange.Set(newExifBlock);

            var xmpPacket = rasterImage.Metadata.XmpProfile is null
                ? null
                : SerializeXmpApp1Packet(rasterImage.Metadata.XmpProfile);
            var xmpChange = xmpPacket is not { Length: > 0 }
                ? PngStoreChange.Remove
                : embeddedMetadata.Xmp is not null && embeddedMetadata.Xmp.AsSpan().SequenceEqual(xmpPacket)
                    ? PngStoreChange.Keep
                    : PngStoreChange.Set(PngTextChunk.BuildInternationalText("XML:com.adobe.xmp", xmpPacket));

            var editedIptcDatasets = EditedIimDatasets(composedUpdates);
            var iptcPayload = SerializeIptcKeeping(rasterImage.Metadata.IptcProfile, embeddedMetadata.IptcIim, editedIptcDatasets, "PNG");
            byte[]? irbBytes;
            byte[]? irbBefore;
            if (irbBlocks is not null)
            {
                // The IPTC resource replaces the old one in the existing resource
                // blocks, or is added when there was none.
                using var irbStream = new MemoryStream();
                // The false argument is passed unchanged to ReplaceIptcPhotoshopResource.
                foreach (var block in ReplaceIptcPhotoshopResource(irbBlocks, iptcPayload, false))
                {
                    WritePhotoshopResourceBlock(irbStream, block);
                }

                // When no resource block remains, irbBytes is null, which leads to the IPTC store
                // being removed below.
                irbBytes = irbStream.Length == 0 ? null : irbStream.ToArray();
                irbBefore = embeddedMetadata.PhotoshopIrb;
            }
            else if (embeddedMetadata.IptcIim is not null)
            {
                // A keyword whose payload is exactly the bare IIM is kept that way:
                // the IIM replaces it and no resource block is manufactured.
                irbBytes = iptcPayload;
                irbBefore = embeddedMetadata.IptcIim;
            }
            else
            {
                using var irbStream = new MemoryStream();
                // With neither a resource block nor a bare IIM, a new resource block is built
                // around the IIM payload, if there is one.
                foreach (var block in ReplaceIptcPhotoshopResource([], iptcPayload, false))
                {
                    WritePhotoshopResourceBlock(irbStream, block);
                }

                irbBytes = irbStream.Length == 0 ? null : irbStream.ToArray();
                irbBefore = null;
            }

            // Without any IPTC update, the store is kept even if reserialising would change its
            // bytes. When the rebuilt bytes equal the stored ones, the store is also kept.
            var iptcChange = !composedUpdates.Any(update => string.Equals(update.Field.Section, "IPTC", StringComparison.Ordinal))
                ? PngStoreChange.Keep
                : irbBytes is null
                    ? PngStoreChange.Remove
                    : irbBefore is not null && irbBefore.AsSpan().SequenceEqual(irbBytes)
                        ? PngStoreChange.Keep
                        : PngStoreChange.Set(PngTextChunk.BuildCompressedText(
                            "Raw profile type iptc", PngTextChunk.EncodeRawProfile("IPTC profile", irbBytes)));

            // The rewritability check runs only when the store is actually changing and the file
            // already held IIM. An empty array stands in for a payload that serialised to nothing.
            if (iptcChange.Action != PngStoreChange.Kind.Keep && embeddedMetadata.IptcIim is not null)
            {
                IimRecord.RequireRewritable(embeddedMetadata.IptcIim, iptcPayload ?? [], editedIptcDatasets, "PNG");
            }

            // Each store is re-read from what it would be written as, held to the
            // reader's ceiling - so an edit never writes a container this
            // application would not open.
            try
            {
                // The reader's ceiling is 32 MiB, that is 32 * 1024 * 1024 = 33,554,432 bytes,
                // applied to the block with its header.
                if (newExifBlock is not null && newExifBlock.Length > 32 * 1024 * 1024)
                {
                    throw new InvalidDataException("PNG: the EXIF is larger than this application reads back.");
                }

                if (xmpChange.Action == PngStoreChange.Kind.Set)
                {
                    // The iTXt chunk is read back the way the reader would read it, so an oversize
                    // packet fails here instead of in a later open.
                    PngTextChunk.ReadText("iTXt", xmpChange.Data!, 32 * 1024 * 1024);
                }

                if (iptcChange.Action == PngStoreChange.Kind.Set)
                {
                    // The decompressed zTXt text is allowed 96 MiB, and the raw profile decoded
                    // from it is allowed 32 MiB, matching the reader's two limits.
                    PngTextChunk.DecodeRawProfile(PngTextChunk.ReadText("zTXt", iptcChange.Data!,
                        96 * 1024 * 1024), 32 * 1024 * 1024);
                }
            }
            catch (InvalidDataException rejected)
            {
                // Any ceiling breach from the three checks is reported as one refusal, with the
                // cause kept as the inner exception.
                throw new InvalidDataException(
                    "PNG: a store this edit would write is more than this application reads back; nothing was written.",
                    rejected);
            }

            // This is the last cancellation point before the chunks are rewritten.
            ct.ThrowIfCancellationRequested();
            var writeResult = PngMetadataWriter.Apply(stream, structure, exifChange, xmpChange, iptcChange);
            Log.Information(
                "[PNG-META] Rewrote '{FilePath}' from byte {From}: {OldLength} -> {NewLength} bytes.",
                path, writeResult.RewrittenFrom, writeResult.OldLength, writeResult.NewLength);
        }, ct);
    }

    // GIF's only field is the single XMP application extension: GIF carries no
    // EXIF or IPTC, so the file is rewritten through GifMetadataWriter with just
    // that block changed.
    private static Task ApplyGifEditAsync(string path, IReadOnlyList<FileMetadataFieldUpdate> updates, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024);

            var embeddedMetadata = GifMetadataReader.Read(stream, strict: true, out var structure);
            var parsedXmp = embeddedMetadata.Xmp is null ? null : new XmpProfile(embeddedMetadata.Xmp);
            if (parsedXmp is not null && !XmpParses(parsedXmp))
            {
                throw new InvalidDataException(
                    $"The XMP packet in '{Path.GetFileName(path)}' cannot be read, so its metadata was not changed " +
                    "rather than replaced.");
            }

            using var rasterImage = new RasterImage<Rgb24>(1, 1);
            rasterImage.Metadata.XmpProfile = parsedXmp;

            // ComposeEmbeddedMetadata also applies the XMP-side updates to the profile. Its result
            // is only used to find the fields that have no place in a GIF. No omitted-tag set is
            // passed, since a GIF has no EXIF to omit from.
            if (FieldsAGifCannotHold(ComposeEmbeddedMetadata(rasterImage, updates, null)) is { Count: > 0 } dropped)
            {
                // Refused at the edit with the fields named, rather than written with
                // those fields dropped quietly: GIF keeps XMP alone.
                throw new InvalidDataException(
                    $"GIF: {string.Join(", ", dropped)} has no place in a GIF, which keeps XMP alone, " +
                    "so the edit was not made; nothing was written.");
            }

            var xmpPacket = rasterImage.Metadata.XmpProfile is null
                ? null
                : SerializeXmpApp1Packet(rasterImage.Metadata.XmpProfile);
            var xmpChange = xmpPacket is not { Length: > 0 }
                ? GifXmpChange.Remove
                : embeddedMetadata.Xmp is not null && embeddedMetadata.Xmp.AsSpan().SequenceEqual(xmpPacket)
                    ? GifXmpChange.Keep
                    : GifXmpChange.Set(xmpPacket);

            // The size is checked after the change is chosen but before the stream is written, so
            // a refusal leaves the file as found.
            if (xmpPacket is { Length: > 32 * 1024 * 1024 })
            {
                throw new InvalidDataException(
                    "GIF: the XMP this edit would write is more than this application reads back; nothing was written.");
            }

            ct.ThrowIfCancellationRequested();
            // The writer may raise the header version to GIF89a, which is what the log reports.
            var writeResult = GifMetadataWriter.Apply(stream, structure, xmpChange);
            Log.Information(
                "[GIF-META] Rewrote '{FilePath}' from byte {From}: {OldLength} -> {NewLength} bytes{Upgraded}.",
                path, writeResult.RewrittenFrom, writeResult.OldLength, writeResult.NewLength,
                writeResult.UpgradedVersion ? ", now GIF89a" : string.Empty);
        }, ct);
    }

    /// <summary>
    /// Whether an XMP packet alone can hold the field: every field outside EXIF,
    /// and those EXIF fields a packet carries.
    /// </summary>
    private static bool APacketAloneHolds(string section, string tagKey) =>
        !string.Equals(section, "EXIF", StringComparison.Ordinal) || ExifFieldsAPacketCarries.Contains(tagKey);

    /// <summary>
    /// Distinct keeps a field edited more than once to a single name in the refusal message.
    /// </summary>
    private static List<string> FieldsAGifCannotHold(IReadOnlyList<FileMetadataFieldUpdate> updates) =>
        updates.Where(update => !APacketAloneHolds(update.Field.Section, update.Field.TagKey))
            .Select(update => $"{update.Field.Section}/{update.Field.TagKey}")
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Any exception from the reader counts as unparseable, and so does a null document.
    /// </summary>
    private static bool XmpParses(XmpProfile profile)
    {
        try
        {
            return XmpDocumentOf(profile) is not null;
        }
        catch (Exception)
        {
            // A packet the reader gives up on is one this writer cannot carry on from.
            return false;
        }
    }

    /// <summary>
    /// Updates outside the EXIF section, or whose key has no ExifTag definition, add nothing. An
    /// edit set built only from them is empty, and ComposeContainerExif then keeps the segment
    /// untouched.
    /// </summary>
    private static HashSet<byte> EditedIimDatasets(IReadOnlyList<FileMetadataFieldUpdate> updates)
    {
        var datasets = new HashSet<byte>();
        foreach (var update in updates)
        {
            if (!string.Equals(update.Field.Section, "IPTC", StringComparison.Ordinal))
            {
                continue;
            }

            var definition = IptcDefinitions.FirstOrDefault(item => string.Equals(item.Key, update.Field.TagKey, StringComparison.Ordinal));
            foreach (var tag in definition?.Tags ?? [])
            {
                datasets.Add((byte)tag);
            }
        }

        return datasets;
    }

    private static IReadOnlySet<ushort> EditedExifTagIds(IReadOnlyList<FileMetadataFieldUpdate> updates)
    {
        var tags = new HashSet<ushort>();
        foreach (var update in updates)
        {
            if (!string.Equals(update.Field.Section, "EXIF", StringComparison.Ordinal))
            {
                continue;
            }

            if (FindExifDefinition(update.Field.TagKey) is { Tag: ExifTag tag })
            {
                tags.Add((ushort)tag);
            }
        }

        return tags;
    }
}

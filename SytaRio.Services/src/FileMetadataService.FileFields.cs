/*
 * Builds the "File" section fields (image size, color depth, color profile, video properties,
 * indexed-at time) and the RAW-image metadata document for the metadata service. For RAW files,
 * BuildRawMetadataDocumentAsync runs preview extraction, the RAW snapshot, sidecar XMP loading and
 * field building on a thread-pool task, checking the token between stages. It races that task
 * against the caller's token, so a cancelled caller returns at once while the load finishes
 * detached and any fault is still logged. File fields come from stored app fields, from a direct
 * read of the file, or from a RAW snapshot plus preview bytes. Empty input and read failures fall
 * back to a list holding at most the IndexedAt entry. Small formatters turn times, bit depths,
 * durations and bit rates into invariant-culture display strings.
 */
using System.Diagnostics;
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Imaging.PixelFormats;
using OpenCvSharp;
using Serilog;
using Image = SytaRio.Services.Imaging.RasterImage;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// Preview bytes and snapshot are optional; when null or empty they are read from the file
    /// inside the worker task. The result has editable EXIF and IPTC fields backed by sidecar XMP.
    /// A cancelled caller always gets OperationCanceledException, never the cancelled placeholder
    /// document.
    /// </summary>
    private async Task<FileMetadataDocument> BuildRawMetadataDocumentAsync(
        string filePath,
        byte[]? previewBytes,
        RawImageDecoder.RawMetadataSnapshot? rawSnapshot,
        CancellationToken ct,
        CapturedSidecar? capturedSidecar = null)
    {
        // Throws before any logging or task start if the caller is already cancelled.
        ct.ThrowIfCancellationRequested();
        var startedAt = Stopwatch.GetTimestamp();
        Log.Information(
            "[RAW-META][Direct] BuildRawMetadataDocument started. File='{FilePath}' PreviewProvided={PreviewProvided} SnapshotProvided={SnapshotProvided}",
            filePath,
            previewBytes is { Length: > 0 },
            rawSnapshot != null);

        // CancellationToken.None makes Task.Run always start the delegate; cancellation is polled
        // between stages instead. The placeholder returned at each check only lets detached work
        // stop early, because the caller's path throws at the race or at the re-check after
        // awaiting.
        var rawLoadTask = Task.Run(() =>
        {
            if (ct.IsCancellationRequested)
            {
                Log.Information("[RAW-META][Direct] BuildRawMetadataDocument cancelled before decode. File='{FilePath}'", filePath);
                return CreateCanceledRawMetadataDocument(filePath);
            }

            var previewSw = Stopwatch.StartNew();
            // A provided preview is used only when it has at least one byte; otherwise the
            // embedded thumbnail is read, and that may still be null or empty.
            var rawPreview = previewBytes is { Length: > 0 } ? previewBytes : RawEmbeddedThumbnail.Get(filePath);
            previewSw.Stop();
            Log.Information(
                "[RAW-META][Direct] Preview decode completed. File='{FilePath}' UsedProvidedPreview={UsedProvidedPreview} PreviewBytes={PreviewBytes} ElapsedMs={ElapsedMs}",
                filePath,
                previewBytes is { Length: > 0 },
                rawPreview?.Length ?? 0,
                previewSw.Elapsed.TotalMilliseconds);

            if (ct.IsCancellationRequested)
            {
                Log.Information("[RAW-META][Direct] BuildRawMetadataDocument cancelled after preview decode. File='{FilePath}'", filePath);
                return CreateCanceledRawMetadataDocument(filePath);
            }

            var snapshotSw = Stopwatch.StartNew();
            // A caller-supplied snapshot skips the second read of the RAW file.
            var effectiveRawSnapshot = rawSnapshot ?? RawImageDecoder.GetMetadataSnapshot(filePath);
            snapshotSw.Stop();
            Log.Information(
                "[RAW-META][Direct] Raw metadata snapshot completed. File='{FilePath}' UsedProvidedSnapshot={UsedProvidedSnapshot} ElapsedMs={ElapsedMs}",
                filePath,
                rawSnapshot != null,
                snapshotSw.Elapsed.TotalMilliseconds);

            if (ct.IsCancellationRequested)
            {
                Log.Information("[RAW-META][Direct] BuildRawMetadataDocument cancelled after raw snapshot. File='{FilePath}'", filePath);
                return CreateCanceledRawMetadataDocument(filePath);
            }

            var sidecarLoadSw = Stopwatch.StartNew();
            // SidecarExists is used below: when it is true, managed fields absent from the sidecar
            // are blanked instead of keeping preview values.
            var sidecarState = LoadRawSidecarXmpState(filePath, capturedSidecar);
            sidecarLoadSw.Stop();
            Log.Information(
                "[RAW-META][Direct] RAW sidecar state loaded. File='{FilePath}' SidecarExists={SidecarExists} ElapsedMs={ElapsedMs}",
                filePath,
                sidecarState.SidecarExists,
                sidecarLoadSw.Elapsed.TotalMilliseconds);

            if (ct.IsCancellationRequested)
            {
                Log.Information("[RAW-META][Direct] BuildRawMetadataDocument cancelled after sidecar load. File='{FilePath}'", filePath);
                return CreateCanceledRawMetadataDocument(filePath);
            }

            ExifProfile? exif = null;
            IptcProfile? iptcProfile = null;

            // EXIF and IPTC come only from the preview image. The profiles are taken through
            // DeepClone before `loaded` is disposed at the end of this block. Without a preview
            // both stay null and every field starts empty, unless it is overridden.
            if (rawPreview is { Length: > 0 })
            {
                using var loaded = Image.Load(rawPreview);
                exif = loaded.Metadata.ExifProfile?.DeepClone();
                iptcProfile = loaded.Metadata.IptcProfile?.DeepClone();
            }

            // indexedAt is null, so the RAW document's file fields never carry an IndexedAt entry.
            var fileFields = BuildRawFileFields(effectiveRawSnapshot, rawPreview, indexedAt: null);
            var exifValuesByTag = BuildExifValueMap(exif);
            // Values from the RAW snapshot win over the preview's EXIF in CreateRawExifField for
            // every tag they contain.
            var rawExifOverrides = BuildRawExifOverrides(effectiveRawSnapshot);
            var exifFields = ExifDefinitions
                .Select(definition => CreateRawExifField(definition, exifValuesByTag, rawExifOverrides))
                .ToList();
            // One IPTC field is built per definition, in definition order, even when the preview
            // has no IPTC profile.
            var iptcFields = IptcDefinitions
                .Select(definition => CreateIptcField(definition, iptcProfile, EmptyStringValueMap, exifValuesByTag, true))
                .ToList();

            // Sidecar values are layered last, so they win over both preview EXIF and snapshot
            // overrides. IPTC passes a predicate that always returns true, so every managed IPTC
            // key becomes editable.
            exifFields = ApplyRawSidecarValues(exifFields, sidecarState.ExifValues, RawEditableExifKeys, CanEditRawExifField, sidecarState.SidecarExists);
            iptcFields = ApplyRawSidecarValues(iptcFields, sidecarState.IptcValues, RawEditableIptcKeys, _ => true, sidecarState.SidecarExists);

            // CanWrite is true with or without a preview, since writes go to the sidecar and not
            // into the RAW file.
            var document = new FileMetadataDocument
            {
                FilePath = filePath,
                CanWrite = true,
                StatusMessage = rawPreview is { Length: > 0 }
                    ? "RAW metadata is read from sidecar XMP when present and written to sidecar XMP."
                    : "RAW metadata preview is not available, but metadata is read from and written to sidecar XMP.",
                FileFields = fileFields,
                ExifFields = exifFields,
                IptcFields = iptcFields
            };

            Log.Information(
                "[RAW-META][Direct] BuildRawMetadataDocument completed. File='{FilePath}' FileFields={FileFields} ExifFields={ExifFields} IptcFields={IptcFields}",
                filePath,
                document.FileFields.Count,
                document.ExifFields.Count,
                document.IptcFields.Count);
            return document;
        }, CancellationToken.None);

        // The infinite delay completes only when ct is cancelled, so it serves as a cancellation
        // signal for WhenAny. WhenAny itself does not throw for a cancelled or faulted task.
        var cancellationTask = Task.Delay(Timeout.InfiniteTimeSpan, ct);
        var completedTask = await Task.WhenAny(rawLoadTask, cancellationTask).ConfigureAwait(false);
        // Cancellation won the race, and the worker keeps running with no way to stop it from
        // here.
        if (!ReferenceEquals(completedTask, rawLoadTask))
        {
            // Attached before throwing, so a later fault of the abandoned task is logged instead
            // of going unobserved.
            ObserveDetachedRawMetadataLoad(rawLoadTask, filePath);
            Log.Information(
                "[RAW-META][Direct] BuildRawMetadataDocument cancelled while detached RAW load continues. File='{FilePath}' ElapsedMs={ElapsedMs}",
                filePath,
                Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
            throw new OperationCanceledException(ct);
        }

        // Awaiting here rethrows any exception the worker threw, such as a failed image load.
        var result = await rawLoadTask.ConfigureAwait(false);
        // ct can be cancelled after the worker won the race, or the worker may have returned the
        // cancelled placeholder. This keeps both cases an exception and not a placeholder result.
        ct.ThrowIfCancellationRequested();
        Log.Information(
            "[RAW-META][Direct] BuildRawMetadataDocument returned. File='{FilePath}' ElapsedMs={ElapsedMs}",
            filePath,
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
        return result;
    }

    /// <summary>
    /// Empty field lists with CanWrite still true; reaches only the detached continuation, never a
    /// caller, because the caller throws on cancellation.
    /// </summary>
    private static FileMetadataDocument CreateCanceledRawMetadataDocument(string filePath)
    {
        return new FileMetadataDocument
        {
            FilePath = filePath,
            CanWrite = true,
            StatusMessage = "RAW metadata loading was cancelled.",
            FileFields = Array.Empty<FileMetadataField>(),
            ExifFields = Array.Empty<FileMetadataField>(),
            IptcFields = Array.Empty<FileMetadataField>()
        };
    }

    /// <summary>
    /// NotOnRanToCompletion together with NotOnCanceled leaves only the Faulted state, so the
    /// continuation runs just for faults. Reading task.Exception marks the exception as observed.
    /// The returned task is discarded on purpose, and nothing waits for it.
    /// </summary>
    private static void ObserveDetachedRawMetadataLoad(Task<FileMetadataDocument> rawLoadTask, string filePath)
    {
        _ = rawLoadTask.ContinueWith(
            task =>
            {
                // GetBaseException unwraps the AggregateException down to the first real cause for
                // the log.
                var exception = task.Exception?.GetBaseException();
                if (exception is not null)
                {
                    Log.Warning(
                        exception,
                        "Detached RAW metadata load faulted after cancellation for {FilePath}",
                        filePath);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// An embedded profile name always wins. Otherwise, for a non-PNG file, the EXIF ColorSpace tag
    /// is mapped: 1 and 2 get names and any other value stays unresolved. The field is returned
    /// even when nothing resolves, with an empty value.
    /// </summary>
    private static FileMetadataField CreateColorProfileField(
        string filePath,
        string? embeddedName,
        ExifProfile? exif)
    {
        var resolvedName = embeddedName;

        if (resolvedName is null
            && !IsPng(filePath)
            && exif is not null
            && exif.TryGetValue(ExifTag.ColorSpace, out var colorSpaceExif))
        {
            // Example: a non-PNG file with no embedded name and ColorSpace 2 gets "Adobe RGB
            // (EXIF)"; ColorSpace 3 leaves the value empty.
            resolvedName = colorSpaceExif.Value switch
            {
                1 => "sRGB (EXIF)",
                2 => "Adobe RGB (EXIF)",
                _ => null
            };
        }

        return new FileMetadataField
        {
            Section = "File",
            GroupName = "File",
            TagKey = "ColorProfile",
            DisplayName = "Color Profile",
            Value = resolvedName ?? string.Empty,
            ValueTypeName = "String",
            IsEditable = false
        };
    }

    /// <summary>
    /// Always returns ImageSize and BitsPerPixel first, even when both are unknown and their values
    /// empty. Then the optional color profile and IndexedAt follow in that order. Callers that read
    /// from files here pass no color profile.
    /// </summary>
    private static IReadOnlyList<FileMetadataField> BuildFileFields(
        int width,
        int height,
        int bitsPerPixel,
        string? indexedAt = null,
        FileMetadataField? colorProfile = null)
    {
        var fields = new List<FileMetadataField>
        {
            new()
            {
                // Example: 6000 by 4000 gives "6000*4000"; if either side is 0 or negative the
                // value is empty. A depth of 24 gives "24 bpp" below.
                Section = "File",
                GroupName = "File",
                TagKey = "ImageSize",
                DisplayName = "Image Size",
                Value = width > 0 && height > 0 ? $"{width}*{height}" : string.Empty,
                ValueTypeName = "String",
                IsEditable = false
            },
            new()
            {
                Section = "File",
                GroupName = "File",
                TagKey = "BitsPerPixel",
                DisplayName = "Color Depth",
                Value = bitsPerPixel > 0 ? $"{bitsPerPixel.ToString(CultureInfo.InvariantCulture)} bpp" : string.Empty,
                ValueTypeName = "Integer",
                IsEditable = false
            }
        };

        if (colorProfile is not null)
        {
            fields.Add(colorProfile);
        }

        // A null, empty or whitespace indexedAt adds no entry.
        if (!string.IsNullOrWhiteSpace(indexedAt))
        {
            fields.Add(new FileMetadataField
            {
                Section = "File",
                GroupName = "File",
                TagKey = "IndexedAt",
                DisplayName = "Indexed At",
                Value = FormatIndexedAt(indexedAt),
                ValueTypeName = "DateTime",
                IsEditable = false
            });
        }

        return fields;
    }

    /// <summary>
    /// MediaKind "Video" is always the first entry. With a null snapshot the list holds only that
    /// and an optional IndexedAt. Each other property is added only when present and positive or
    /// non-blank, so the count varies per file.
    /// </summary>
    private static IReadOnlyList<FileMetadataField> BuildVideoFileFields(
        VideoMetadataSnapshot? snapshot,
        string? indexedAt = null)
    {
        var fields = new List<FileMetadataField>
        {
            new()
            {
                Section = "File",
                GroupName = "File",
                TagKey = "MediaKind",
                DisplayName = "Media Type",
                Value = "Video",
                ValueTypeName = "String",
                IsEditable = false
            }
        };

        if (snapshot is not null)
        {
            // Uses the same TagKey as still images, "ImageSize", with a different display name, so
            // stored and serialized fields share one key.
            if (snapshot.Width > 0 && snapshot.Height > 0)
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "ImageSize",
                    DisplayName = "Frame Size",
                    Value = $"{snapshot.Width}*{snapshot.Height}",
                    ValueTypeName = "String",
                    IsEditable = false
                });
            }

            if (snapshot.Duration is { } duration && duration > TimeSpan.Zero)
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "Duration",
                    DisplayName = "Duration",
                    Value = FormatDuration(duration),
                    ValueTypeName = "TimeSpan",
                    IsEditable = false
                });
            }

            // "0.###" keeps at most three decimals and drops trailing zeros: 29.97002997 gives
            // "29.97 fps", and 25 gives "25 fps".
            if (snapshot.FrameRate is { } frameRate && frameRate > 0)
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "FrameRate",
                    DisplayName = "Frame Rate",
                    Value = frameRate.ToString("0.###", CultureInfo.InvariantCulture) + " fps",
                    ValueTypeName = "Double",
                    IsEditable = false
                });
            }

            // Codec, pixel format and container strings are trimmed; blank ones are left out
            // entirely.
            if (!string.IsNullOrWhiteSpace(snapshot.VideoCodec))
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "VideoCodec",
                    DisplayName = "Video Codec",
                    Value = snapshot.VideoCodec.Trim(),
                    ValueTypeName = "String",
                    IsEditable = false
                });
            }

            if (!string.IsNullOrWhiteSpace(snapshot.AudioCodec))
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "AudioCodec",
                    DisplayName = "Audio Codec",
                    Value = snapshot.AudioCodec.Trim(),
                    ValueTypeName = "String",
                    IsEditable = false
                });
            }

            if (snapshot.BitRate is { } bitRate && bitRate > 0)
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "BitRate",
                    DisplayName = "Bit Rate",
                    Value = FormatBitRate(bitRate),
                    ValueTypeName = "Int64",
                    IsEditable = false
                });
            }

            if (!string.IsNullOrWhiteSpace(snapshot.PixelFormat))
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "PixelFormat",
                    DisplayName = "Pixel Format",
                    Value = snapshot.PixelFormat.Trim(),
                    ValueTypeName = "String",
                    IsEditable = false
                });
            }

            // Unlike the other numeric values, rotation is added whenever it is present, including
            // 0 and negative values, for example "0 deg".
            if (snapshot.Rotation is { } rotation)
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "Rotation",
                    DisplayName = "Rotation",
                    Value = rotation.ToString(CultureInfo.InvariantCulture) + " deg",
                    ValueTypeName = "Int32",
                    IsEditable = false
                });
            }

            if (!string.IsNullOrWhiteSpace(snapshot.ContainerName))
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "Container",
                    DisplayName = "Container",
                    Value = snapshot.ContainerName.Trim(),
                    ValueTypeName = "String",
                    IsEditable = false
                });
            }
        }

        // Added last, after all video properties, matching the order BuildFileFields uses.
        if (!string.IsNullOrWhiteSpace(indexedAt))
        {
            fields.Add(new FileMetadataField
            {
                Section = "File",
                GroupName = "File",
                TagKey = "IndexedAt",
                DisplayName = "Indexed At",
                Value = FormatIndexedAt(indexedAt),
                ValueTypeName = "DateTime",
                IsEditable = false
            });
        }

        return fields;
    }

    /// <summary>
    /// Keeps only "File" section fields and drops IndexedAt, so the indexed time is not stored with
    /// the app metadata. BuildFileFieldsFromStorage re-creates it from its indexedAt argument.
    /// </summary>
    private static string? SerializeFileAppMetadata(IReadOnlyList<FileMetadataField> fileFields)
    {
        return SerializeFields(
            fileFields
                .Where(field =>
                    string.Equals(field.Section, "File", StringComparison.Ordinal)
                    && !string.Equals(field.TagKey, "IndexedAt", StringComparison.Ordinal))
                .ToList(),
            includeEmptyColorProfile: true);
    }

    /// <summary>
    /// Stored fields with a blank or "File" section are kept. Any stored IndexedAt is dropped and
    /// rebuilt from the indexedAt argument, and BitsPerPixel values are normalized through
    /// FormatBitsPerPixel. Every returned field is read-only. When no stored field survives, the
    /// file is read or only IndexedAt is returned, depending on allowFileFallback.
    /// </summary>
    private IReadOnlyList<FileMetadataField> BuildFileFieldsFromStorage(
        string filePath,
        IReadOnlyList<FileMetadataField> storedAppFields,
        string? indexedAt,
        bool allowFileFallback = true)
    {
        var fields = storedAppFields
            .Where(field =>
                (string.IsNullOrWhiteSpace(field.Section) || string.Equals(field.Section, "File", StringComparison.Ordinal))
                && !string.Equals(field.TagKey, "IndexedAt", StringComparison.Ordinal))
            .Select(field => new FileMetadataField
            {
                Section = "File",
                GroupName = string.IsNullOrWhiteSpace(field.GroupName) ? "File" : field.GroupName,
                TagKey = field.TagKey,
                DisplayName = field.DisplayName,
                Value = field.TagKey == "BitsPerPixel" ? FormatBitsPerPixel(field.Value) : field.Value,
                PlaceholderText = field.PlaceholderText,
                ValueTypeName = field.ValueTypeName,
                IsEditable = false,
                HasMultipleValues = field.HasMultipleValues
            })
            .ToList();

        // IndexedAt is appended here only when stored fields exist; the fallbacks below add it
        // themselves.
        if (fields.Count > 0)
        {
            if (!string.IsNullOrWhiteSpace(indexedAt) && !fields.Any(field => string.Equals(field.TagKey, "IndexedAt", StringComparison.Ordinal)))
            {
                fields.Add(new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "IndexedAt",
                    DisplayName = "Indexed At",
                    Value = FormatIndexedAt(indexedAt),
                    ValueTypeName = "DateTime",
                    IsEditable = false
                });
            }

            return fields;
        }

        // With allowFileFallback false the file is not opened at all, and the result is at most
        // the IndexedAt entry.
        return allowFileFallback
            ? BuildFileFieldsFromFile(filePath, indexedAt)
            : BuildIndexedAtOnlyFileFields(indexedAt);
    }

    /// <summary>
    /// Chooses a reader by file kind: RAW files go through a decoded JPEG, video through the probe
    /// service, and everything else through a full image load. Any exception on any path collapses
    /// to the IndexedAt-only list.
    /// </summary>
    private IReadOnlyList<FileMetadataField> BuildFileFieldsFromFile(string filePath, string? indexedAt = null)
    {
        try
        {
            if (RawImageDecoder.IsRawFile(filePath))
            {
                // The preview JPEG is tried first and the thumbnail decode only when it returns
                // null. Size and depth then come from that JPEG, not from a RAW snapshot as in
                // BuildRawFileFields.
                var rawBytes = RawImageDecoder.DecodePreviewJpeg(filePath)
                    ?? RawImageDecoder.DecodeThumbnailJpeg(filePath, 1600, 90);
                return BuildFileFieldsFromPreviewBytes(rawBytes, indexedAt);
            }

            if (MediaFileSupport.IsVideoPath(filePath))
            {
                // Blocks the calling thread on the async probe; GetResult rethrows the original
                // exception, which the catch below absorbs.
                var snapshot = _videoMetadataProbeService.ProbeAsync(filePath).AsTask().GetAwaiter().GetResult();
                return BuildVideoFileFields(snapshot, indexedAt);
            }

            // Only Width, Height and bit depth are read from the loaded image, and no color
            // profile field is added on this path.
            using var loaded = Image.Load(filePath);
            return BuildFileFields(loaded.Width, loaded.Height, loaded.PixelType.BitsPerPixel, indexedAt);
        }
        catch
        {
            return BuildIndexedAtOnlyFileFields(indexedAt);
        }
    }

    /// <summary>
    /// Dimensions come from the snapshot only when it has both Width and Height; otherwise the
    /// whole list comes from the preview image. Example: a 6000 by 4000 snapshot with no readable
    /// preview gives "6000*4000" and "24 bpp".
    /// </summary>
    private static IReadOnlyList<FileMetadataField> BuildRawFileFields(
        RawImageDecoder.RawMetadataSnapshot? rawSnapshot,
        byte[]? previewBytes,
        string? indexedAt = null)
    {
        // If rawSnapshot is null the first test is already true, so the Height access is never
        // reached on a null snapshot.
        if (rawSnapshot?.Width is not int width || rawSnapshot.Height is not int height)
        {
            return BuildFileFieldsFromPreviewBytes(previewBytes, indexedAt);
        }

        // 24 is the fallback depth when the preview is missing or cannot be decoded.
        var bitsPerPixel = ReadPreviewBitsPerPixel(previewBytes) ?? 24;
        return BuildFileFields(width, height, bitsPerPixel, indexedAt);
    }

    /// <summary>
    /// Returns null for null or empty bytes and for any decode failure, so callers can apply their
    /// own default.
    /// </summary>
    private static int? ReadPreviewBitsPerPixel(byte[]? previewBytes)
    {
        if (previewBytes is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            using var loaded = Image.Load(previewBytes);
            return loaded.PixelType.BitsPerPixel;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Empty or missing bytes and undecodable bytes both end in the IndexedAt-only result, which is
    /// an empty array when indexedAt is blank.
    /// </summary>
    private static IReadOnlyList<FileMetadataField> BuildFileFieldsFromPreviewBytes(byte[]? previewBytes, string? indexedAt = null)
    {
        if (previewBytes is not { Length: > 0 })
        {
            return string.IsNullOrWhiteSpace(indexedAt)
                ? Array.Empty<FileMetadataField>()
                :
                [
                    new FileMetadataField
                    {
                        Section = "File",
                        GroupName = "File",
                        TagKey = "IndexedAt",
                        DisplayName = "Indexed At",
                        Value = FormatIndexedAt(indexedAt),
                        ValueTypeName = "DateTime",
                        IsEditable = false
                    }
                ];
        }

        try
        {
            using var loaded = Image.Load(previewBytes);
            return BuildFileFields(loaded.Width, loaded.Height, loaded.PixelType.BitsPerPixel, indexedAt);
        }
        catch
        {
            return BuildIndexedAtOnlyFileFields(indexedAt);
        }
    }

    private static IReadOnlyList<FileMetadataField> BuildIndexedAtOnlyFileFields(string? indexedAt)
    {
        return string.IsNullOrWhiteSpace(indexedAt)
            ? Array.Empty<FileMetadataField>()
            :
            [
                new FileMetadataField
                {
                    Section = "File",
                    GroupName = "File",
                    TagKey = "IndexedAt",
                    DisplayName = "Indexed At",
                    Value = FormatIndexedAt(indexedAt),
                    ValueTypeName = "DateTime",
                    IsEditable = false
                }
            ];
    }

    /// <summary>
    /// RoundtripKind keeps the kind written in the string. A trailing "Z" parses as UTC and is
    /// converted to local time, and a string without an offset is treated as UTC by ToLocalTime.
    /// The output is day.month.year with 24-hour time; unparseable input is returned unchanged.
    /// </summary>
    private static string FormatIndexedAt(string indexedAt)
    {
        return DateTime.TryParse(
            indexedAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)
            : indexedAt;
    }

    /// <summary>
    /// Accepts values with or without a "bpp" suffix in any case. "24bpp", " 24 " and "24 BPP" all
    /// become "24 bpp". A blank value becomes empty, and non-numeric text is returned as given,
    /// untrimmed.
    /// </summary>
    private static string FormatBitsPerPixel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.EndsWith("bpp", StringComparison.OrdinalIgnoreCase)
            ? value[..^3].Trim()
            : value.Trim();

        return int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bits)
            ? bits.ToString(CultureInfo.InvariantCulture) + " bpp"
            : value;
    }

    /// <summary>
    /// Hours are shown only from one hour up. 95.25 seconds gives "1:35.250", and 1 h 2 min 3.5 s
    /// gives "1:02:03.500".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        return duration.TotalHours >= 1
            ? duration.ToString(@"h\:mm\:ss\.fff", CultureInfo.InvariantCulture)
            : duration.ToString(@"m\:ss\.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Thresholds are decimal, not powers of 1024. 4_500_000 gives "4.5 Mbps", 128_000 gives "128
    /// kbps", and 999 gives "999 bps".
    /// </summary>
    private static string FormatBitRate(long bitsPerSecond)
    {
        if (bitsPerSecond >= 1_000_000)
        {
            return (bitsPerSecond / 1_000_000d).ToString("0.##", CultureInfo.InvariantCulture) + " Mbps";
        }

        if (bitsPerSecond >= 1_000)
        {
            return (bitsPerSecond / 1_000d).ToString("0.##", CultureInfo.InvariantCulture) + " kbps";
        }

        return bitsPerSecond.ToString(CultureInfo.InvariantCulture) + " bps";
    }

    /// <summary>
    /// A RAW override wins even over a present EXIF value; with neither, the value is empty. The
    /// field is always read-only here, and ApplyRawSidecarValues decides editability afterwards.
    /// </summary>
    private static FileMetadataField CreateRawExifField(
        ExifFieldDefinition definition,
        IReadOnlyDictionary<string, IExifValue> valuesByTag,
        IReadOnlyDictionary<string, string> rawOverrides)
    {
        valuesByTag.TryGetValue(definition.Name, out var exifValue);
        var value = rawOverrides.TryGetValue(definition.Name, out var overriddenValue)
            ? overriddenValue
            : exifValue is null
                ? string.Empty
                : FormatValue(definition.Name, GetExifRawValue(exifValue));

        return new FileMetadataField
        {
            Section = "EXIF",
            GroupName = GetExifGroupName(definition.Name),
            TagKey = definition.Name,
            DisplayName = GetExifDisplayName(definition.Name),
            Value = value,
            ValueTypeName = GetFriendlyTypeName(definition.ValueType),
            IsEditable = false
        };
    }

    /// <summary>
    /// Returns new field objects and leaves baseFields untouched. For a managed key, a sidecar
    /// value always wins. If the sidecar exists but lacks the key, the value and placeholder are
    /// cleared so preview data is not shown as if it were saved. With no sidecar, the preview value
    /// stays. Unmanaged fields keep their values and are never editable.
    /// </summary>
    private static List<FileMetadataField> ApplyRawSidecarValues(
        IReadOnlyList<FileMetadataField> baseFields,
        IReadOnlyDictionary<string, string> sidecarValues,
        IReadOnlySet<string> managedTagKeys,
        Func<string, bool> canEditField,
        bool sidecarExists)
    {
        return baseFields.Select(field =>
        {
            var managed = managedTagKeys.Contains(field.TagKey);
            var value = field.Value;
            var placeholderText = field.PlaceholderText;

            if (managed)
            {
                if (sidecarValues.TryGetValue(field.TagKey, out var sidecarValue))
                {
                    value = sidecarValue;
                }
                else if (sidecarExists)
                {
                    value = string.Empty;
                    placeholderText = null;
                }
            }

            return new FileMetadataField
            {
                Section = field.Section,
                GroupName = field.GroupName,
                TagKey = field.TagKey,
                DisplayName = field.DisplayName,
                Value = value,
                PlaceholderText = placeholderText,
                ValueTypeName = field.ValueTypeName,
                IsEditable = managed && canEditField(field.TagKey),
                HasMultipleValues = field.HasMultipleValues
            };
        }).ToList();
    }

    /// <summary>
    /// Checks the same set that is passed as the managed EXIF keys, so every managed EXIF field is
    /// editable.
    /// </summary>
    private static bool CanEditRawExifField(string tagKey)
    {
        return RawEditableExifKeys.Contains(tagKey);
    }

}

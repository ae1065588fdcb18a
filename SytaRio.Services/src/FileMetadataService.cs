using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Metadata.Tiff;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Engine;

namespace SytaRio.Services;

/// <summary>
/// Reads and writes embedded image metadata.
/// </summary>
public sealed partial class FileMetadataService : IFileMetadataService
{
    private const byte JpegMarkerPrefix = 0xFF;
    private const byte JpegMarkerApp1 = 0xE1;
    private const byte JpegMarkerApp13 = 0xED;
    private const byte JpegMarkerSoi = 0xD8;
    private const byte JpegMarkerSos = 0xDA;
    private const byte JpegMarkerEoi = 0xD9;
    private const ushort PhotoshopIptcResourceId = 0x0404;

    private readonly IVideoMetadataProbeService _videoMetadataProbeService;
    private readonly IOperationGate? _operationGate;
    private readonly ISafeWritePolicy? _safeWritePolicy;
    internal static Func<string, Func<string, IReadOnlyList<FileMetadataFieldUpdate>, CancellationToken, Task>>? StageEditorForTests;
    internal static Action<string, TiffPatchPlan>? AfterTiffPlanBuiltForTests;
    private const int MaxValueDepth = 8;

    internal const string XmpSubjectCodeKey = "Iptc4xmpCore:SubjectCode";
    internal static Action<string>? AfterSidecarComposedAgainstReadForTests;
    internal static Action<string>? AfterEmbeddedComposedAgainstReadForTests;
    /// <summary>Test seam that can alter a staged JPEG payload.</summary>
    internal static Action<string, byte[]>? CorruptJpegStageForTests;
    /// <summary>Runs after a planned rewrite has been composed against the current bytes, before that file is staged.</summary>
    internal static Action<string, string>? AfterStageComposedAgainstReadForTests;
    /// <summary>Runs after a planned rewrite has written its stage file, before that file becomes live on disk.</summary>
    internal static Action<string, string>? AfterStageWrittenForTests;
    /// <summary>Runs after a JPEG rewrite has written its stage file, before it becomes live on disk.</summary>
    internal static Action<string, string>? AfterJpegStageWrittenForTests;

    internal static Action<string>? BeforeSidecarTempWriteForTests;
    internal const int CanonVersion = 1;

#if SYTARIO_SUPERSEDED_DEFINITION_TABLES
    // An older version of the four definition tables; FileMetadataService.Tables.cs holds the current ones.
    /// <summary>
    /// The order here is the order of IPTC fields in documents and snapshots. Every entry is
    /// created with the editable flag set.
    /// </summary>
    private static readonly IReadOnlyList<IptcFieldDefinition> IptcDefinitions =
    [
        new("Caption", IptcValueID.Caption, "Text", true),
        new("Keywords", IptcValueID.Keywords, "Keywords", true),
        new("Headline", IptcValueID.Headline, "Text", true),
        new("Source", IptcValueID.Source, "Text", true),
        new("CopyrightNotice", IptcValueID.CopyrightNotice, "Text", true),
        new("Byline", IptcValueID.ByLine, "Creator", true),
        new("BylineTitle", IptcValueID.ByLineTitle, "Text", true),
        new("City", IptcValueID.City, "Text", true),
        new("State", IptcValueID.ProvinceState, "Text", true),
        new("Country", IptcValueID.CountryPrimaryLocationName, "Text", true),
        new("OriginalTransmissionReference", IptcValueID.OriginalTransmissionRef, "Text", true),
        new("Instructions", IptcValueID.SpecialInstructions, "Text", true),
        new("Category", IptcValueID.Category, "Text", true),
        new("Credit", IptcValueID.Credit, "Text", true),
        new("Urgency", IptcValueID.Urgency, "Text", true)
    ];

    /// <summary>
    /// Names are compared ordinally, so case must match the definition names exactly.
    /// </summary>
    private static readonly HashSet<string> EditableExifTags = new(EditableExifTagSet.Tags, StringComparer.Ordinal);

    /// <summary>
    /// The order here is the order of EXIF fields in every document and snapshot. Names are matched
    /// ordinally against stored EXIF JSON, so renaming one stops older stored values from being
    /// found.
    /// </summary>
    private static readonly IReadOnlyList<ExifFieldDefinition> ExifDefinitions =
    [
        new("Make", ExifTag.Make, ExifValueType.String),
        new("Model", ExifTag.Model, ExifValueType.String),
        new("DateTime", ExifTag.DateTime, ExifValueType.String),
        new("DateTimeOriginal", ExifTag.DateTimeOriginal, ExifValueType.String),
        new("DateTimeDigitized", ExifTag.DateTimeDigitized, ExifValueType.String),
        new("SubSecTime", ExifTag.SubSecTime, ExifValueType.String),
        new("SubSecTimeOriginal", ExifTag.SubSecTimeOriginal, ExifValueType.String),
        new("SubSecTimeDigitized", ExifTag.SubSecTimeDigitized, ExifValueType.String),
        new("TimeZoneOffset", ExifTag.TimeZoneOffset, ExifValueType.StringArray),
        new("OffsetTime", ExifTag.OffsetTime, ExifValueType.String),
        new("OffsetTimeOriginal", ExifTag.OffsetTimeOriginal, ExifValueType.String),
        new("OffsetTimeDigitized", ExifTag.OffsetTimeDigitized, ExifValueType.String),
        new("Artist", ExifTag.Artist, ExifValueType.String),
        new("HostComputer", ExifTag.HostComputer, ExifValueType.String),
        new("Software", ExifTag.Software, ExifValueType.String),
        new("Copyright", ExifTag.Copyright, ExifValueType.String),
        new("ImageDescription", ExifTag.ImageDescription, ExifValueType.String),
        new("Orientation", ExifTag.Orientation, ExifValueType.Short),
        new("ResolutionUnit", ExifTag.ResolutionUnit, ExifValueType.Short),
        new("XResolution", ExifTag.XResolution, ExifValueType.Rational),
        new("YResolution", ExifTag.YResolution, ExifValueType.Rational),
        new("YCbCrPositioning", ExifTag.YCbCrPositioning, ExifValueType.Short),
        new("YCbCrSubsampling", ExifTag.YCbCrSubsampling, ExifValueType.Short),
        new("ExposureTime", ExifTag.ExposureTime, ExifValueType.Rational),
        new("FNumber", ExifTag.FNumber, ExifValueType.Rational),
        new("ExposureProgram", ExifTag.ExposureProgram, ExifValueType.Short),
        new("PhotographicSensitivity", ExifTag.PhotographicSensitivity, ExifValueType.Short),
        new("SensitivityType", ExifTag.SensitivityType, ExifValueType.Short),
        new("SensitivityTypes", ExifTag.SensitivityTypes, ExifValueType.Short),
        new("OffsetSensitivityISOSpeed", ExifTag.OffsetSensitivityISOSpeed, ExifValueType.Long),
        new("SensitivityISOSpeed", ExifTag.SensitivityISOSpeed, ExifValueType.Long),
        new("ManufacturerMakerNotes", ExifTag.MakerNote, ExifValueType.Unknown),
        new("HumanReadableMakerNotes", ExifTag.HumanReadableMakerNote, ExifValueType.String),
        new("ISOSpeed", ExifTag.ISOSpeed, ExifValueType.Long),
        new("ISOSpeedRatings", ExifTag.ISOSpeedRatings, ExifValueType.Short),
        new("MeteringMode", ExifTag.MeteringMode, ExifValueType.Short),
        new("DigitalZoomRatio", ExifTag.DigitalZoomRatio, ExifValueType.Rational),
        new("MaxApertureValue", ExifTag.MaxApertureValue, ExifValueType.Rational),
        new("Flash", ExifTag.Flash, ExifValueType.Short),
        new("FocalLength", ExifTag.FocalLength, ExifValueType.Rational),
        new("FocalLengthIn35mmFilm", ExifTag.FocalLengthIn35mmFilm, ExifValueType.Short),
        new("CompressedBitsPerPixel", ExifTag.CompressedBitsPerPixel, ExifValueType.Rational)
    ];

    /// <summary>
    /// These fields are not listed in documents or snapshots. They are reachable only through
    /// FindExifDefinition.
    /// </summary>
    private static readonly IReadOnlyList<ExifFieldDefinition> XpStorageDefinitions =
    [
        new("XPTitle", ExifTag.WindowsTitle, ExifValueType.StringArray),
        new("XPComment", ExifTag.WindowsComment, ExifValueType.StringArray),
        new("XPAuthor", ExifTag.WindowsAuthor, ExifValueType.StringArray),
        new("XPKeywords", ExifTag.WindowsKeywords, ExifValueType.StringArray),
        new("XPSubject", ExifTag.WindowsSubject, ExifValueType.StringArray)
    ];
#endif

    /// <summary>
    /// Matching is ordinal. The main EXIF list is searched before the XP list, and null is returned
    /// when neither has the name.
    /// </summary>
    private static ExifFieldDefinition? FindExifDefinition(string tagKey)
    {
        return ExifDefinitions.FirstOrDefault(d =>
                   string.Equals(d.Name, tagKey, StringComparison.Ordinal))
               ?? XpStorageDefinitions.FirstOrDefault(d =>
                   string.Equals(d.Name, tagKey, StringComparison.Ordinal));
    }

    public FileMetadataService(
        IVideoMetadataProbeService videoMetadataProbeService,
        IOperationGate? operationGate = null,
        ISafeWritePolicy? safeWritePolicy = null)
    {
        _videoMetadataProbeService = videoMetadataProbeService;
        _operationGate = operationGate;
        _safeWritePolicy = safeWritePolicy;
    }

    /// <summary>
    /// Format checks look only at the extension, ignoring case. File contents are not inspected.
    /// </summary>
    private static bool IsTiff(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return string.Equals(extension, ".tif", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".tiff", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWebP(string filePath)
    {
        return string.Equals(Path.GetExtension(filePath), ".webp", StringComparison.OrdinalIgnoreCase);
    }

    private bool CanEditMetadataNow(string filePath)
    {
        return CanWriteMetadata(filePath);
    }

    private static bool IsPng(string filePath)
    {
        return string.Equals(Path.GetExtension(filePath), ".png", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGif(string filePath)
    {
        return string.Equals(Path.GetExtension(filePath), ".gif", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<(int Width, int Height)?> GetImageDimensionsAsync(string filePath, CancellationToken ct = default)
    {
        // Any failure, including cancellation, yields null rather than an exception.
        try
        {
            using var image = await ImageSharpDecoder.DecodeImageAsync(filePath, ct).ConfigureAwait(false);
            // The reported size comes from the image metadata via GetDisplayDimensions, not
            // straight from the decoded width and height.
            return ImageSharpImaging.GetDisplayDimensions(image.Width, image.Height, image.Metadata);
        }
        catch
        {
            return null;
        }
    }

    public Task<FileMetadataField?> ReadColorProfileFieldAsync(string filePath, CancellationToken ct = default)
    {
        // These kinds are never decoded here, so they never report a colour profile.
        if (RawImageDecoder.IsRawFile(filePath)
            || MediaFileSupport.IsVideoPath(filePath)
            || MediaFileSupport.IsAstroPath(filePath))
        {
            return Task.FromResult<FileMetadataField?>(null);
        }

        // The decode runs off the caller's thread. Any failure except cancellation yields null,
        // while cancellation still propagates.
        return Task.Run<FileMetadataField?>(async () =>
        {
            try
            {
                var (_, _, _, exifProfile, _, _, colorProfile) = await IdentifyEmbeddedAsync(filePath, null, ct).ConfigureAwait(false);
                return CreateColorProfileField(filePath, colorProfile, exifProfile);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }, ct);
    }

    public Task<FileMetadataDocument> LoadAsync(string filePath, CancellationToken ct = default)
    {
        // A blank path throws at call time, before any task is started. A missing file is reported
        // later, through the returned task.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        return Task.Run(() => LoadCoreAsync(filePath, ct), ct);
    }

    private async Task<FileMetadataDocument> LoadCoreAsync(string filePath, CancellationToken ct)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Metadata file was not found.", filePath);
        }

        // The first matching kind wins: RAW, then video, then astro. Any other file is read from
        // its embedded profiles.
        if (RawImageDecoder.IsRawFile(filePath))
        {
            Serilog.Log.Information("[RAW-META][Direct] LoadAsync started. File='{FilePath}'", filePath);
            return await LoadRawMetadataAsync(filePath, ct);
        }

        if (MediaFileSupport.IsVideoPath(filePath))
        {
            return await LoadVideoMetadataAsync(filePath, ct);
        }

        if (MediaFileSupport.IsAstroPath(filePath))
        {
            return await LoadFitsMetadataAsync(filePath, ct).ConfigureAwait(false);
        }

        var (width, height, bitsPerPixel, exifProfile, iptcProfile, xmpProfile, colorProfile) = await IdentifyEmbeddedAsync(filePath, null, ct).ConfigureAwait(false);
        var fileFields = BuildFileFields(width, height, bitsPerPixel, null, CreateColorProfileField(filePath, colorProfile, exifProfile));
        var canWrite = CanEditMetadataNow(filePath);
        var xmpState = LoadEmbeddedXmpState(xmpProfile, strict: false);
        var exifValuesByTag = BuildExifValueMap(exifProfile);

        // This needs the EXIF value map, so it runs after BuildExifValueMap.
        // GetStorageSnapshotAsync follows the same order, so a live load and a stored snapshot
        // resolve the same dates.
        xmpState = PreferEmbeddedModifyDate(xmpState, xmpProfile, exifValuesByTag);
        var exifFields = ExifDefinitions.Select(definition =>
            CreateExifField(
                definition,
                exifValuesByTag,
                xmpState.ExifValues,
                canWrite && (!IsGif(filePath) || APacketAloneHolds("EXIF", definition.Name)))).ToList();
        var iptcFields = IptcDefinitions.Select(definition =>
            CreateIptcField(definition, iptcProfile, xmpState.IptcValues, exifValuesByTag, canWrite)).ToList();
        return new FileMetadataDocument
        {
            FilePath = filePath,
            CanWrite = canWrite,
            StatusMessage = canWrite ? null : "This file format is currently opened in read-only metadata mode.",
            FileFields = fileFields,
            ExifFields = exifFields,
            IptcFields = iptcFields
        };
    }

    public async Task<FileMetadataStorageSnapshot> GetStorageSnapshotAsync(string filePath, CancellationToken ct = default)
    {
        if (RawImageDecoder.IsRawFile(filePath))
        {
            return await CreateRawStorageSnapshotAsync(filePath, null, ct);
        }

        if (MediaFileSupport.IsVideoPath(filePath))
        {
            return await CreateVideoStorageSnapshotAsync(filePath, ct);
        }

        if (MediaFileSupport.IsAstroPath(filePath))
        {
            return await CreateFitsStorageSnapshotAsync(filePath, ct).ConfigureAwait(false);
        }

        var (width, height, bitsPerPixel, exifProfile, iptcProfile, xmpProfile, colorProfile) = await IdentifyEmbeddedAsync(filePath, null, ct).ConfigureAwait(false);
        var xmpState = LoadEmbeddedXmpState(xmpProfile, strict: false);
        var exifValuesByTag = BuildExifValueMap(exifProfile);
        // Keep this order the same as in LoadCoreAsync, or stored snapshots will disagree with
        // live loads.
        xmpState = PreferEmbeddedModifyDate(xmpState, xmpProfile, exifValuesByTag);
        var fileFields = BuildFileFields(width, height, bitsPerPixel, null, CreateColorProfileField(filePath, colorProfile, exifProfile));
        var exifFields = ExifDefinitions.Select(definition =>
            CreateStorageExifField(definition, exifValuesByTag, xmpState.ExifValues)).ToList();
        var iptcFields = IptcDefinitions.Select(definition =>
            CreateStorageIptcField(definition, iptcProfile, xmpState.IptcValues)).ToList();

        return new FileMetadataStorageSnapshot
        {
            ExifJson = SerializeFields(exifFields),
            IptcJson = SerializeFields(iptcFields),
            AppMetadataJson = SerializeFileAppMetadata(fileFields)
        };
    }

    /// <summary>
    /// Only RAW files use the supplied bytes. Video is probed from the path, and every other file
    /// is read again from disk.
    /// </summary>
    public async Task<FileMetadataStorageSnapshot> GetStorageSnapshotAsync(string filePath, byte[] fileBytes, CancellationToken ct = default)
    {
        if (RawImageDecoder.IsRawFile(filePath))
        {
            var snapshot = RawImageDecoder.GetMetadataSnapshot(fileBytes);
            return await CreateRawStorageSnapshotAsync(filePath, snapshot, ct);
        }

        if (MediaFileSupport.IsVideoPath(filePath))
        {
            return await CreateVideoStorageSnapshotAsync(filePath, ct);
        }

        return await GetStorageSnapshotAsync(filePath, ct);
    }

    /// <summary>
    /// Behaves like the two-argument overload.
    /// </summary>
    public async Task<FileMetadataStorageSnapshot> GetStorageSnapshotAsync(string filePath, byte[] fileBytes, byte[] previewBytes, CancellationToken ct = default)
    {
        if (RawImageDecoder.IsRawFile(filePath))
        {
            var snapshot = RawImageDecoder.GetMetadataSnapshot(fileBytes);
            return await CreateRawStorageSnapshotAsync(filePath, snapshot, ct);
        }

        if (MediaFileSupport.IsVideoPath(filePath))
        {
            return await CreateVideoStorageSnapshotAsync(filePath, ct);
        }

        return await GetStorageSnapshotAsync(filePath, fileBytes, ct);
    }

    public FileMetadataDocument CreateDocumentFromStorage(
        string filePath,
        string? exifJson,
        string? iptcJson,
        string? appMetadataJson,
        string? indexedAt = null,
        FileMetadataSections sections = FileMetadataSections.All)
    {
        var isRawFile = RawImageDecoder.IsRawFile(filePath);
        var isVideoFile = MediaFileSupport.IsVideoPath(filePath);
        // Video files are always writable because their metadata goes to sidecar XMP, whatever
        // CanEditMetadataNow says.
        var canWrite = isVideoFile || CanEditMetadataNow(filePath);
        var wantCommon = sections.HasFlag(FileMetadataSections.Common);
        var wantExif = sections.HasFlag(FileMetadataSections.Exif);
        var wantIptc = sections.HasFlag(FileMetadataSections.Iptc);
        // Sections that are not requested come back as empty collections, and their JSON is not
        // parsed.
        var fileFieldModels = wantCommon
            ? DeserializeFields(appMetadataJson)
            : Array.Empty<FileMetadataField>();
        var fileFields = wantCommon
            ? BuildFileFieldsFromStorage(filePath, fileFieldModels, indexedAt, !isRawFile)
            : Array.Empty<FileMetadataField>();
        // EXIF stored fields are also parsed when only IPTC is requested, because IPTC placeholder
        // text falls back to stored EXIF values.
        var storedExifFields = wantExif || wantIptc
            ? BuildFieldMap(DeserializeFields(exifJson))
            : new Dictionary<string, FileMetadataField>(StringComparer.Ordinal);
        var storedIptcFields = wantIptc
            ? BuildFieldMap(DeserializeFields(iptcJson))
            : new Dictionary<string, FileMetadataField>(StringComparer.Ordinal);

        // Video documents have no EXIF section. IPTC fields carry no placeholder, and their
        // editability ignores canWrite.
        if (isVideoFile)
        {
            var videoIptcFields = wantIptc
                ? IptcDefinitions.Select(definition =>
                {
                    storedIptcFields.TryGetValue(definition.Key, out var storedField);

                    return new FileMetadataField
                    {
                        Section = "IPTC",
                        GroupName = definition.GroupName,
                        TagKey = definition.Key,
                        DisplayName = definition.DisplayName,
                        Value = FormatStoredIptcValue(definition, storedField?.Value),
                        PlaceholderText = null,
                        StoredValue = storedField?.Value,
                        ValueTypeName = storedField?.ValueTypeName ?? GetIptcValueTypeName(definition),
                        IsEditable = definition.IsEditable
                    };
                }).ToList()
                : new List<FileMetadataField>();

            return new FileMetadataDocument
            {
                FilePath = filePath,
                CanWrite = true,
                StatusMessage = "Video metadata is read from and written to sidecar XMP.",
                FileFields = fileFields,
                ExifFields = Array.Empty<FileMetadataField>(),
                IptcFields = videoIptcFields
            };
        }

        var exifFields = wantExif
            ? ExifDefinitions.Select(definition =>
            {
                storedExifFields.TryGetValue(definition.Name, out var storedField);

                return new FileMetadataField
                {
                    Section = "EXIF",
                    GroupName = GetExifGroupName(definition.Name),
                    TagKey = definition.Name,
                    DisplayName = GetExifDisplayName(definition.Name),
                    Value = FormatStoredExifValue(definition, storedField?.Value),
                    StoredValue = storedField?.Value,
                    PlaceholderText = null,
                    ValueTypeName = storedField?.ValueTypeName ?? GetFriendlyTypeName(definition.ValueType),
                    IsEditable = isRawFile
                        ? CanEditRawExifField(definition.Name)
                        : canWrite
                          && EditableExifTags.Contains(definition.Name)
                          && IsEditableValueType(definition.ValueType)
                          && (!IsGif(filePath) || APacketAloneHolds("EXIF", definition.Name))
                };
            }).ToList()
            : new List<FileMetadataField>();

        var iptcFields = wantIptc
            ? IptcDefinitions.Select(definition =>
            {
                storedIptcFields.TryGetValue(definition.Key, out var storedField);
                var placeholder = GetStoredIptcPlaceholderText(definition, storedIptcFields, storedExifFields);

                return new FileMetadataField
                {
                    Section = "IPTC",
                    GroupName = definition.GroupName,
                    TagKey = definition.Key,
                    DisplayName = definition.DisplayName,
                    Value = FormatStoredIptcValue(definition, storedField?.Value),
                    PlaceholderText = placeholder,
                    StoredValue = storedField?.Value,
                    ValueTypeName = storedField?.ValueTypeName ?? GetIptcValueTypeName(definition),
                    IsEditable = canWrite && definition.IsEditable
                };
            }).ToList()
            : new List<FileMetadataField>();

        return new FileMetadataDocument
        {
            FilePath = filePath,
            CanWrite = canWrite,
            StatusMessage = canWrite
                ? (isRawFile ? "RAW metadata is read from sidecar XMP when present and written to sidecar XMP." : null)
                : "This file format is currently opened in read-only metadata mode.",
            FileFields = fileFields,
            ExifFields = exifFields,
            IptcFields = iptcFields
        };
    }

    public FileMetadataStorageSnapshot CreateStorageSnapshotFromDocument(FileMetadataDocument document)
    {
        // A null document throws before any serialization.
        ArgumentNullException.ThrowIfNull(document);

        return new FileMetadataStorageSnapshot
        {
            ExifJson = SerializeFields(document.ExifFields),
            IptcJson = SerializeFields(document.IptcFields),
            AppMetadataJson = SerializeFileAppMetadata(document.FileFields)
        };
    }

    public string ComputeStorageHash(string? exifJson, string? iptcJson, string? appMetadataJson)
    {
        // Null and empty inputs hash the same, and the parts are joined with '|' before hashing.
        // For example ("a", null, "b") hashes the string "a||b". MD5 gives 16 bytes, so the result
        // is always 32 uppercase hex characters.
        var combined = $"{exifJson ?? ""}|{iptcJson ?? ""}|{appMetadataJson ?? ""}";
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(combined));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// A single edit goes through the same validation, access and journal path as a batch.
    /// </summary>
    public async Task<FileMetadataField> UpdateFieldAsync(string filePath, FileMetadataField field, string newValue, CancellationToken ct = default)
    {
        var updates = await UpdateFieldsAsync(
            filePath,
            new[]
            {
                new FileMetadataFieldUpdate
                {
                    Field = field,
                    NewValue = newValue
                }
            },
            ct);

        // Holds the field returned for the one update submitted.
        return updates[0];
    }

    public async Task<IReadOnlyList<FileMetadataField>> UpdateFieldsAsync(
        string filePath,
        IReadOnlyList<FileMetadataFieldUpdate> updates,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(updates);

        // An empty batch returns before any file access or journal entry, so it leaves no trace in
        // the journal.
        if (updates.Count == 0)
        {
            return Array.Empty<FileMetadataField>();
        }

        // Every update is checked before file access is taken or a journal entry is opened. One
        // null entry or one read-only field rejects the whole batch with nothing written.
        foreach (var update in updates)
        {
            if (update?.Field is null)
            {
                throw new ArgumentException("All metadata updates must include a field.", nameof(updates));
            }

            if (!update.Field.IsEditable)
            {
                throw new InvalidOperationException($"The field '{update.Field.DisplayName}' is read-only.");
            }
        }

        // File access is held for the rest of the method. The finally block below runs inside this
        // scope, so the journal entry is disposed while access is still held.
        await using var access = await CatalogWorkAccess.AcquireFilesAsync(new[] { filePath }, ct).ConfigureAwait(false);
        var catalogFolderPath = Path.GetDirectoryName(filePath);
        // Safe writes need a policy and a catalog folder. When either is missing,
        // EnsureDecidedAsync is never called and safeWrites stays false.
        var safeWrites = _safeWritePolicy is not null
                         && !string.IsNullOrWhiteSpace(catalogFolderPath)
                         && await _safeWritePolicy.EnsureDecidedAsync(catalogFolderPath, ct).ConfigureAwait(false);
        // With no directory part there is no catalog folder, so no gate is used and the journal is
        // OperationJournalEntry.None. This also means the null-forgiving folder path below is only
        // reached when it is non-empty.
        var operationGate = string.IsNullOrWhiteSpace(catalogFolderPath) ? null : _operationGate;
        var journalEntry = operationGate is null
            ? OperationJournalEntry.None
            : await OperationJournalEntry.OpenAsync(
                operationGate,
                catalogFolderPath!,
                MetadataOperationPlan.ForFiles(
                    new[] { filePath },
                    updates,
                    null,
                    null),
                claimPath: filePath,
                ct).ConfigureAwait(false);

        try
        {
        // The journal's custody is passed down so the write runs under the same entry that was
        // opened above.
        var updatedFields = await UpdateFieldsCoreAsync(filePath, updates, journalEntry.Custody, safeWrites, ct).ConfigureAwait(false);
        // The entry is marked applied only after every field has been written. A failure in the
        // core write skips this and goes to FailedAsync.
        await journalEntry.AppliedAsync(ct).ConfigureAwait(false);
        return updatedFields;
        }
        catch (Exception ex)
        {
            // The failure is recorded first, and the original exception is then rethrown with its
            // stack intact. Cancellation takes this path too.
            await journalEntry.FailedAsync(ex.Message, ct).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // The journal entry is disposed even when the write fails.
            if (journalEntry is not null) await journalEntry.DisposeAsync();
        }
    }

}

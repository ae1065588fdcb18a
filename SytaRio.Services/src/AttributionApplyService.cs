/*
 * Applies a drafted set of IPTC attribution values (title, headline, caption, category,
 * supplemental categories and keywords) to one catalog item. It can write them into the media file
 * and copy the file's new metadata back into the catalog, or it can change only the catalog's
 * stored metadata. ApplyAsync reads the item's row from the catalog SQLite database and rebuilds a
 * metadata document from the stored EXIF, IPTC and app JSON. It then resolves target values
 * against the existing ones under the skip and overwrite settings, and writes. The result is a
 * Held, Skipped, Failed or Completed outcome. ShouldSkipAsync runs the same "already filled" test
 * without writing anything.
 */
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

internal sealed class AttributionApplyService
{
    public const string HeldUntilNoticeMessage =
        "Held for review: SytaRio has not yet shown you the notice about changing originals. Apply from the moderation window to continue.";

    private readonly IFileMetadataService _fileMetadataService;
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// Optional. When null, the originals-notice gate in ApplyAsync is not evaluated at all, so
    /// file writes go ahead without it.
    /// </summary>
    private readonly OriginalsChangeNoticeState? _originalsNotice;
    private readonly ILogger<AttributionApplyService> _logger;
    /// <summary>
    /// Optional entitlement gate, passed as-is to AiTaggingEntitlementDeniedException.ThrowIfDenied
    /// before any work and again just before each write.
    /// </summary>
    private readonly ITrialFeatureGate? _featureGate;

    public AttributionApplyService(
        IFileMetadataService fileMetadataService,
        ILibraryService libraryService,
        ILogger<AttributionApplyService> logger,
        OriginalsChangeNoticeState? originalsNotice = null,
        ITrialFeatureGate? featureGate = null)
    {
        _fileMetadataService = fileMetadataService;
        _libraryService = libraryService;
        _logger = logger;
        _originalsNotice = originalsNotice;
        _featureGate = featureGate;
    }

    /// <summary>
    /// Returns true only when SkipAlreadyFilledFiles is set and at least one of the six IPTC fields
    /// holds non-whitespace text. A missing catalog row returns false, so the item reaches
    /// ApplyAsync, which then reports it as Failed.
    /// </summary>
    public async Task<bool> ShouldSkipAsync(
        AttributionItemRecord item,
        AttributionJobSettings settings,
        CancellationToken ct)
    {
        var file = await LoadMetadataRowAsync(item.CatalogDatabasePath, item.RelativePath, ct).ConfigureAwait(false);
        if (file == null)
            return false;

        var document = _fileMetadataService.CreateDocumentFromStorage(
            item.FilePath,
            file.ExifJson,
            file.IptcJson,
            file.AppMetadataJson,
            file.IndexedAt,
            FileMetadataSections.Exif | FileMetadataSections.Iptc | FileMetadataSections.AppMetadata);

        // The row is loaded and parsed before the setting is tested. With SkipAlreadyFilledFiles
        // off, the result is false whatever the metadata holds.
        return settings.Execution.SkipAlreadyFilledFiles && HasAnyExistingAttribution(document);
    }

    /// <summary>
    /// Checks run in this order: entitlement, the originals notice, catalog row lookup, value
    /// resolution, skip and no-change tests, format and file existence, then the write. Every check
    /// that can stop the item comes before any file or catalog change.
    /// </summary>
    public async Task<AttributionApplyOutcome> ApplyAsync(
        AttributionItemRecord item,
        AttributionMetadataDraft draft,
        AttributionJobSettings settings,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(settings);

        // Entitlement check per media file. Raised through the outcome taxonomy
        // rather than caught by the broad inner catch below.
        AiTaggingEntitlementDeniedException.ThrowIfDenied(_featureGate);

        // A write to the ORIGINAL file is gated on the originals notice being
        // acknowledged. Check BEFORE any file I/O so a not-yet-acknowledged run
        // writes nothing and is HELD -- recorded and re-checkable after the
        // notice is acknowledged, not a terminal failure. Fail closed: an
        // unreadable value counts as not acknowledged.
        if (settings.Execution.WriteToFile && _originalsNotice != null &&
            !await IsOriginalsNoticeAcknowledgedAsync(ct).ConfigureAwait(false))
        {
            // Held is returned before the catalog is even read, so a held item has touched neither
            // the file nor the database.
            return new AttributionApplyOutcome
            {
                FinalStatus = AttributionItemStatus.Held,
                Message = HeldUntilNoticeMessage
            };
        }

        // The row is read again here instead of reusing what ShouldSkipAsync saw, so the decision
        // uses the catalog's current state.
        var file = await LoadMetadataRowAsync(item.CatalogDatabasePath, item.RelativePath, ct).ConfigureAwait(false);
        if (file == null)
        {
            return new AttributionApplyOutcome
            {
                FinalStatus = AttributionItemStatus.Failed,
                Message = "The file is no longer present in the catalog database."
            };
        }

        var document = _fileMetadataService.CreateDocumentFromStorage(
            item.FilePath,
            file.ExifJson,
            file.IptcJson,
            file.AppMetadataJson,
            file.IndexedAt,
            FileMetadataSections.Exif | FileMetadataSections.Iptc | FileMetadataSections.AppMetadata);

        // Resolution works on trimmed copies of the existing values. A skip result is checked
        // first, because it also carries the existing values unchanged.
        var resolved = ResolveTargetValues(document, draft, settings);
        if (resolved.ShouldSkip)
        {
            return new AttributionApplyOutcome
            {
                FinalStatus = AttributionItemStatus.Skipped,
                Message = resolved.SkipReason ?? "Skipped."
            };
        }

        // Example: the existing title is "Sunset" and the draft title is " Sunset ", with every
        // other field empty in both. The trimmed values match ordinally, so the item is skipped
        // with no file or database write.
        if (resolved.ValuesUnchanged)
        {
            return new AttributionApplyOutcome
            {
                FinalStatus = AttributionItemStatus.Skipped,
                Message = "No metadata changes were required."
            };
        }

        try
        {
            if (settings.Execution.WriteToFile)
            {
                // The document reports whether its format supports writing metadata. A read-only
                // format fails here instead of inside the write call.
                if (!document.CanWrite)
                {
                    return new AttributionApplyOutcome
                    {
                        FinalStatus = AttributionItemStatus.Failed,
                        Message = "This file format is read-only for metadata writing."
                    };
                }

                // The catalog row can outlive the media file. This test turns a deleted file into
                // a clear message instead of an I/O exception.
                if (!File.Exists(item.FilePath))
                {
                    return new AttributionApplyOutcome
                    {
                        FinalStatus = AttributionItemStatus.Failed,
                        Message = "The source media file no longer exists."
                    };
                }

                // Entitlement is checked again right before the file write, after the catalog read
                // and value resolution that came after the first check.
                AiTaggingEntitlementDeniedException.ThrowIfDenied(_featureGate);
                await WriteToFileAsync(item.FilePath, document, resolved, ct).ConfigureAwait(false);
                // The snapshot is re-read from the file after writing, so the catalog stores what
                // the file actually contains, not the values that were requested.
                var snapshot = await _fileMetadataService.GetStorageSnapshotAsync(item.FilePath, ct).ConfigureAwait(false);
                await UpdateCatalogMetadataAsync(
                    item.CatalogDatabasePath,
                    item.RelativePath,
                    File.GetLastWriteTimeUtc(item.FilePath).ToString("O"),
                    snapshot,
                    ct).ConfigureAwait(false);
            }
            else
            {
                AiTaggingEntitlementDeniedException.ThrowIfDenied(_featureGate);
                // Catalog-only mode changes the in-memory document and takes its snapshot from
                // that, leaving the media file untouched.
                ApplyToDocument(document, resolved);
                var snapshot = _fileMetadataService.CreateStorageSnapshotFromDocument(document);
                await UpdateCatalogMetadataAsync(
                    item.CatalogDatabasePath,
                    item.RelativePath,
                    file.Modified,
                    snapshot,
                    ct).ConfigureAwait(false);
            }

            // Runs after the catalog row is updated, marking the catalog's search index stale so
            // the changed metadata is picked up again. If this call throws, the catch below
            // reports Failed even though the row has already been written.
            await _libraryService.SetCatalogSearchStateAsync(
                    item.CatalogId,
                    CatalogSearchIndexState.IndexedStale,
                    ct: ct)
                .ConfigureAwait(false);

            return new AttributionApplyOutcome
            {
                FinalStatus = AttributionItemStatus.Completed,
                Message = settings.Execution.WriteToFile
                    ? "Metadata was written to the file and catalog."
                    : "Metadata was applied to the catalog."
            };
        }
        catch (Exception ex) when (ex is not AiTaggingEntitlementDeniedException)
        {
            _logger.LogWarning(ex, "Failed to apply attribution metadata for {FilePath}", item.FilePath);
            return new AttributionApplyOutcome
            {
                FinalStatus = AttributionItemStatus.Failed,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Called only after ApplyAsync has confirmed _originalsNotice is not null, which is why the
    /// null-forgiving operator is used. Cancellation still propagates. Any other read error yields
    /// false, so the write is held rather than allowed.
    /// </summary>
    private async Task<bool> IsOriginalsNoticeAcknowledgedAsync(CancellationToken ct)
    {
        try
        {
            return await _originalsNotice!.IsAcknowledgedAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "Could not read whether the originals notice was acknowledged; holding the file write for review.");
            return false;
        }
    }

    /// <summary>
    /// All six IPTC fields must exist in the document, or an InvalidOperationException is thrown.
    /// ApplyAsync catches it and reports Failed with that message. The tag keys map as Name to
    /// title and Caption to description.
    /// </summary>
    private async Task WriteToFileAsync(
        string filePath,
        FileMetadataDocument document,
        ResolvedAttributionValues resolved,
        CancellationToken ct)
    {
        var nameField = FindIptcField(document, "Name");
        var headlineField = FindIptcField(document, "Headline");
        var captionField = FindIptcField(document, "Caption");
        var categoryField = FindIptcField(document, "Category");
        var supplementalCategoriesField = FindIptcField(document, "SupplementalCategories");
        var keywordsField = FindIptcField(document, "Keywords");
        if (nameField == null || headlineField == null || captionField == null || categoryField == null
            || supplementalCategoriesField == null || keywordsField == null)
        {
            throw new InvalidOperationException(
                "The IPTC title, headline, description, category, supplemental categories, or keywords field is missing.");
        }

        // All six updates go to the metadata service in a single UpdateFieldsAsync call for the
        // file.
        await _fileMetadataService.UpdateFieldsAsync(
                filePath,
                new[]
                {
                    new FileMetadataFieldUpdate
                    {
                        Field = nameField,
                        NewValue = resolved.Title
                    },
                    new FileMetadataFieldUpdate
                    {
                        Field = headlineField,
                        NewValue = resolved.Headline
                    },
                    new FileMetadataFieldUpdate
                    {
                        Field = captionField,
                        NewValue = resolved.Description
                    },
                    new FileMetadataFieldUpdate
                    {
                        Field = categoryField,
                        NewValue = resolved.PrimaryCategory
                    },
                    new FileMetadataFieldUpdate
                    {
                        Field = supplementalCategoriesField,
                        NewValue = resolved.SupplementalCategoriesText
                    },
                    new FileMetadataFieldUpdate
                    {
                        Field = keywordsField,
                        NewValue = resolved.KeywordsText
                    }
                },
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike WriteToFileAsync, a missing field is passed over without error here. In catalog-only
    /// mode only the fields the document already has are updated.
    /// </summary>
    private static void ApplyToDocument(FileMetadataDocument document, ResolvedAttributionValues resolved)
    {
        var nameField = FindIptcField(document, "Name");
        var headlineField = FindIptcField(document, "Headline");
        var captionField = FindIptcField(document, "Caption");
        var categoryField = FindIptcField(document, "Category");
        var supplementalCategoriesField = FindIptcField(document, "SupplementalCategories");
        var keywordsField = FindIptcField(document, "Keywords");
        if (nameField != null)
            nameField.Value = resolved.Title;
        if (headlineField != null)
            headlineField.Value = resolved.Headline;
        if (captionField != null)
            captionField.Value = resolved.Description;
        if (categoryField != null)
            categoryField.Value = resolved.PrimaryCategory;
        if (supplementalCategoriesField != null)
            supplementalCategoriesField.Value = resolved.SupplementalCategoriesText;
        if (keywordsField != null)
            keywordsField.Value = resolved.KeywordsText;
    }

    /// <summary>
    /// Stores the snapshot's three JSON strings in the catalog row together with a hash computed
    /// from exactly those strings, then calls ClearHashesAsync for the same row after the write.
    /// </summary>
    private async Task UpdateCatalogMetadataAsync(
        string catalogDatabasePath,
        string relativePath,
        string modified,
        FileMetadataStorageSnapshot snapshot,
        CancellationToken ct)
    {
        var metadataHash = _fileMetadataService.ComputeStorageHash(
            snapshot.ExifJson,
            snapshot.IptcJson,
            snapshot.AppMetadataJson);

        await CatalogFileRowWriter.WriteMetadataAsync(
                catalogDatabasePath,
                new CatalogFileMetadataWrite
                {
                    RelativePath = relativePath,
                    ModifiedUtc = modified,
                    ExifJson = snapshot.ExifJson,
                    IptcJson = snapshot.IptcJson,
                    AppMetadataJson = snapshot.AppMetadataJson,
                    MetadataHash = metadataHash
                },
                ct)
            .ConfigureAwait(false);

        await CatalogFileRowWriter.ClearHashesAsync(catalogDatabasePath, relativePath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Existing values are trimmed, and null becomes empty. The existing category goes through the
    /// same code normalization as incoming ones so the two compare like for like. With
    /// SkipAlreadyFilledFiles set, one non-whitespace field is enough to skip the whole item.
    /// Otherwise each field is resolved on its own under OverwriteExistingMetadata.
    /// </summary>
    private static ResolvedAttributionValues ResolveTargetValues(
        FileMetadataDocument document,
        AttributionMetadataDraft draft,
        AttributionJobSettings settings)
    {
        var existingTitle = FindIptcField(document, "Name")?.Value?.Trim() ?? string.Empty;
        var existingHeadline = FindIptcField(document, "Headline")?.Value?.Trim() ?? string.Empty;
        var existingDescription = FindIptcField(document, "Caption")?.Value?.Trim() ?? string.Empty;
        var existingPrimaryCategory = AttributionMetadataDraft.NormalizePrimaryCategoryCode(
            FindIptcField(document, "Category")?.Value?.Trim());
        var existingCategories = FindIptcField(document, "SupplementalCategories")?.Value?.Trim() ?? string.Empty;
        var existingKeywords = FindIptcField(document, "Keywords")?.Value?.Trim() ?? string.Empty;

        if (settings.Execution.SkipAlreadyFilledFiles && (
                HasContent(existingTitle) || HasContent(existingHeadline) || HasContent(existingDescription)
                || HasContent(existingPrimaryCategory) || HasContent(existingCategories) || HasContent(existingKeywords)))
        {
            // The existing values are echoed back so the result stays complete. ApplyAsync only
            // uses SkipReason from this branch.
            return new ResolvedAttributionValues
            {
                Title = existingTitle,
                Headline = existingHeadline,
                Description = existingDescription,
                PrimaryCategory = existingPrimaryCategory,
                SupplementalCategoriesText = existingCategories,
                KeywordsText = existingKeywords,
                ShouldSkip = true,
                SkipReason = "Skipped: metadata already contains attribution values."
            };
        }

        var title = ResolveValue(existingTitle, draft.Title, settings.Execution.OverwriteExistingMetadata);
        var headline = ResolveValue(existingHeadline, draft.Headline, settings.Execution.OverwriteExistingMetadata);
        var description = ResolveValue(existingDescription, draft.Description, settings.Execution.OverwriteExistingMetadata);
        var primaryCategory = ResolvePrimaryCategory(
            existingPrimaryCategory,
            draft.PrimaryCategory,
            settings.Execution.OverwriteExistingMetadata);
        var categories = ResolveCategories(existingCategories, draft.SupplementalCategoriesText, settings.Execution.OverwriteExistingMetadata);
        var keywords = ResolveKeywords(existingKeywords, draft.KeywordsText, settings.Execution.OverwriteExistingMetadata);

        return new ResolvedAttributionValues
        {
            Title = title,
            Headline = headline,
            Description = description,
            PrimaryCategory = primaryCategory,
            SupplementalCategoriesText = categories,
            KeywordsText = keywords,
            ValuesUnchanged =
                string.Equals(title, existingTitle, StringComparison.Ordinal)
                && string.Equals(headline, existingHeadline, StringComparison.Ordinal)
                && string.Equals(description, existingDescription, StringComparison.Ordinal)
                && string.Equals(primaryCategory, existingPrimaryCategory, StringComparison.Ordinal)
                && string.Equals(categories, existingCategories, StringComparison.Ordinal)
                && string.Equals(keywords, existingKeywords, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Example: existing "Dusk", incoming "Sunset", overwrite off gives "Dusk". Existing "" and
    /// incoming " Sunset " gives "Sunset". With overwrite on, a null or blank incoming value gives
    /// "", which clears the field.
    /// </summary>
    private static string ResolveValue(string existing, string incoming, bool overwrite)
    {
        var normalizedIncoming = incoming?.Trim() ?? string.Empty;
        if (overwrite || !HasContent(existing))
            return normalizedIncoming;

        return existing;
    }

    /// <summary>
    /// Existing keywords are kept as stored (already trimmed). Only incoming text is parsed and
    /// re-joined with ", ".
    /// </summary>
    private static string ResolveKeywords(string existing, string incoming, bool overwrite)
    {
        if (overwrite || !HasContent(existing))
            return NormalizeKeywords(incoming);

        return existing;
    }

    /// <summary>
    /// Incoming is normalized even when the existing value wins, though it is only returned when
    /// overwrite is on or the existing value is blank.
    /// </summary>
    private static string ResolvePrimaryCategory(string existing, string incoming, bool overwrite)
    {
        var normalizedIncoming = AttributionMetadataDraft.NormalizePrimaryCategoryCode(incoming);
        if (overwrite || !HasContent(existing))
            return normalizedIncoming;

        return existing;
    }

    /// <summary>
    /// Supplemental categories follow the same rule as keywords but are re-joined with "; ".
    /// </summary>
    private static string ResolveCategories(string existing, string incoming, bool overwrite)
    {
        if (overwrite || !HasContent(existing))
            return NormalizeCategories(incoming);

        return existing;
    }

    private static string NormalizeKeywords(string value)
    {
        var keywords = AttributionMetadataDraft.ParseKeywordText(value, false);
        return string.Join(", ", keywords);
    }

    private static string NormalizeCategories(string value)
    {
        var categories = AttributionMetadataDraft.ParseCategoryText(value, int.MaxValue);
        return string.Join("; ", categories);
    }

    /// <summary>
    /// Reads the raw field values without trimming or category normalization. HasContent still
    /// treats null, empty and whitespace-only values as absent.
    /// </summary>
    private static bool HasAnyExistingAttribution(FileMetadataDocument document)
    {
        var existingTitle = FindIptcField(document, "Name")?.Value;
        var existingHeadline = FindIptcField(document, "Headline")?.Value;
        var existingDescription = FindIptcField(document, "Caption")?.Value;
        var existingPrimaryCategory = FindIptcField(document, "Category")?.Value;
        var existingCategories = FindIptcField(document, "SupplementalCategories")?.Value;
        var existingKeywords = FindIptcField(document, "Keywords")?.Value;

        return HasContent(existingTitle) || HasContent(existingHeadline) || HasContent(existingDescription)
               || HasContent(existingPrimaryCategory) || HasContent(existingCategories) || HasContent(existingKeywords);
    }

    private static bool HasContent(string value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive. With duplicate tag keys the first field wins, and an
    /// absent tag gives null.
    /// </summary>
    private static FileMetadataField? FindIptcField(FileMetadataDocument document, string tagKey)
    {
        return document.IptcFields.FirstOrDefault(field =>
            string.Equals(field.TagKey, tagKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Opens a dedicated connection through SqliteWriteCoordinator for each call and disposes it on
    /// return. Returns null when no files row has this relative path.
    /// </summary>
    private static async Task<CatalogMetadataRow?> LoadMetadataRowAsync(
        string catalogDatabasePath,
        string relativePath,
        CancellationToken ct)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(catalogDatabasePath, ct)
            .ConfigureAwait(false);
        var row = await connection.QueryFirstOrDefaultAsync<CatalogMetadataRow>(new CommandDefinition(
            """
            SELECT
                relative_path AS RelativePath,
                modified AS Modified,
                indexed_at AS IndexedAt,
                exif_json AS ExifJson,
                iptc_json AS IptcJson,
                app_metadata_json AS AppMetadataJson,
                metadata_hash AS MetadataHash
            FROM files
            WHERE relative_path = @RelativePath
            """,
            new { RelativePath = relativePath },
            flags: CommandFlags.Buffered,
            cancellationToken: ct)).ConfigureAwait(false);
        return row;
    }

    /// <summary>
    /// Target for the query's column aliases, so each snake_case column binds to the property of
    /// the same name.
    /// </summary>
    private sealed class CatalogMetadataRow
    {
        public string RelativePath { get; set; } = string.Empty;

        public string? Modified { get; set; }

        public string? IndexedAt { get; set; }

        public string? ExifJson { get; set; }

        public string? IptcJson { get; set; }

        public string? AppMetadataJson { get; set; }

        public string? MetadataHash { get; set; }
    }

    /// <summary>
    /// Carries the resolved field values plus two flags. ApplyAsync tests ShouldSkip before
    /// ValuesUnchanged.
    /// </summary>
    private sealed class ResolvedAttributionValues
    {
        public string Title { get; init; } = string.Empty;

        public string Headline { get; init; } = string.Empty;

        public string Description { get; init; } = string.Empty;

        public string PrimaryCategory { get; init; } = string.Empty;

        public string SupplementalCategoriesText { get; init; } = string.Empty;

        public string KeywordsText { get; init; } = string.Empty;

        public bool ShouldSkip { get; init; }

        public string? SkipReason { get; init; }

        public bool ValuesUnchanged { get; init; }
    }
}

/// <summary>
/// Returned by ApplyAsync for each item: the status to record and a message explaining it.
/// </summary>
internal sealed class AttributionApplyOutcome
{
    public AttributionItemStatus FinalStatus { get; init; }

    public string? Message { get; init; }
}

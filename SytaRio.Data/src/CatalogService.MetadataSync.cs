/*
 * Stores per-file metadata in a catalog's SQLite database: portrait retouch analysis rows, review
 * badge edits, metadata re-read from the file itself, and content hashes. Each write first takes
 * catalog work access, either for the file or for the folder that owns the database. The retouch
 * and badge writers then run inside SqliteWriteCoordinator.RunSerializedAsync for that database
 * path. App metadata is a JSON list of tagged fields, and review badges live in its "ReviewBadges"
 * field. A metadata sync from the file carries that field over from the existing row so edited
 * badges survive. Read helpers load a stored row, build a document for a queued RAW file, and
 * count files in the catalog or in a folder on disk.
 */
using System.Diagnostics;
using System.Text.Json;
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
  /// <summary>
  /// Replaces the stored analysis for one file. Any existing row for the file_id is deleted, and a
  /// new row is inserted only when the analysis and its version and JSON are all non-blank, so
  /// passing null clears the stored analysis. An unknown relative path logs a warning and changes
  /// nothing.
  /// </summary>
  public async Task SavePortraitRetouchAnalysisAsync(
    string catalogDatabasePath,
    string relativePath,
    StoredPortraitRetouchAnalysisRecord? analysis,
    CancellationToken ct = default)
  {
    // AcquireCatalogDatabaseWorkAsync compares this value against full database paths, so it must
    // be normalized first.
    string normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
    // Access is taken before the relative path check, and the await using releases it on every
    // return, including the early ones.
    await using IAsyncDisposable fileAccess =
      await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct)
        .ConfigureAwait(false);

    string normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
    // A path that normalizes to blank returns before any connection is opened.
    if (string.IsNullOrWhiteSpace(normalizedRelativePath))
      return;

    // The table check, lookup, delete and insert all run in the serialized callback and use
    // writeCt rather than ct.
    await SqliteWriteCoordinator.RunSerializedAsync(normalizedDatabasePath, async writeCt =>
    {
      SqliteConnection connection =
      await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
        normalizedDatabasePath,
        writeCt).ConfigureAwait(false);

      try
      {
        // The table must exist before the DELETE below, or that statement would fail on a catalog
        // that has never stored an analysis.
        await EnsurePortraitRetouchAnalysisTableAsync(connection, writeCt).ConfigureAwait(false);

        string? fileIdRaw =
          await connection.ExecuteScalarAsync<string>(new CommandDefinition(
            @"SELECT file_id FROM files WHERE relative_path = @RelativePath",
            new { RelativePath = normalizedRelativePath },
            cancellationToken: writeCt
          )).ConfigureAwait(false);

        // With no matching files row there is nothing to attach the analysis to, and no existing
        // analysis is touched.
        if (string.IsNullOrWhiteSpace(fileIdRaw))
        {
          _logger.LogWarning(
            "Could not resolve file_id while saving portrait retouch analysis for relative path {RelativePath} in catalog database {DatabasePath}.",
            normalizedRelativePath,
            normalizedDatabasePath);

          return;
        }

        // The delete runs before the analysis is validated, which is what makes a null or blank
        // analysis act as a clear.
        await connection.ExecuteAsync(new CommandDefinition(
          @"DELETE FROM portrait_retouch_analysis WHERE file_id = @FileId",
          new { FileId = fileIdRaw },
          cancellationToken: writeCt
        )).ConfigureAwait(false);

        if (analysis is null
            || string.IsNullOrWhiteSpace(analysis.AnalysisVersion)
            || string.IsNullOrWhiteSpace(analysis.AnalysisJson))
        {
          return;
        }

        // Each save gets a fresh GUID. The boolean is stored as 1 or 0. An unset CreatedUtc
        // (default DateTime) becomes the current UTC time, and any other value is converted to UTC
        // and written as ISO 8601 round-trip text.
        await connection.ExecuteAsync(new CommandDefinition(
          @"INSERT INTO portrait_retouch_analysis (
    analysis_id,
    file_id,
    analysis_version,
    retouch_suggested,
    retouch_candidate_count,
    retouch_confidence,
    analysis_json,
    created_utc
)
VALUES (
    @AnalysisId,
    @FileId,
    @AnalysisVersion,
    @RetouchSuggested,
    @RetouchCandidateCount,
    @RetouchConfidence,
    @AnalysisJson,
    @CreatedUtcRaw
)",
          new
          {
            AnalysisId = Guid.NewGuid().ToString(),
            FileId = fileIdRaw,
            AnalysisVersion = analysis.AnalysisVersion,
            RetouchSuggested = analysis.RetouchSuggested ? 1 : 0,
            RetouchCandidateCount = analysis.RetouchCandidateCount,
            RetouchConfidence = analysis.RetouchConfidence,
            AnalysisJson = analysis.AnalysisJson,
            CreatedUtcRaw =
            (
              analysis.CreatedUtc == default
                ? DateTime.UtcNow
                : analysis.CreatedUtc.ToUniversalTime()
            ).ToString("O")
          },
          cancellationToken: writeCt
        )).ConfigureAwait(false);
      }
      finally
      {
        // The connection is disposed inside the serialized callback, so it is closed before the
        // coordinator runs the next write.
        if (connection is not null)
          await connection.DisposeAsync();
      }
    }, ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Maps an absolute file path to its catalog database and relative path. When several references
  /// resolve, only the first is updated. When none resolve, a warning is logged and nothing is
  /// written.
  /// </summary>
  public async Task UpdateReviewBadgesAsync(
    string filePath,
    IReadOnlyCollection<string> addCodes,
    IReadOnlyCollection<string> removeCodes,
    CancellationToken ct = default)
  {
    IReadOnlyList<ResolvedCatalogFileReference> references =
      await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);

    if (references.Count == 0)
    {
      _logger.LogWarning(
        "Could not resolve catalog file reference while updating review badges for {FilePath}.",
        filePath);
      return;
    }

    ResolvedCatalogFileReference reference = references[0];
    await UpdateReviewBadgesAsync(
      reference.DatabasePath,
      reference.RelativePath,
      addCodes,
      removeCodes,
      ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Applies badge removals and then additions to the "ReviewBadges" field of one files row, then
  /// rewrites app_metadata_json and metadata_hash. Because removal runs first, a code in both sets
  /// ends up present. For example, existing {A,B} with remove {B,C} and add {C} gives {A,C}.
  /// </summary>
  private async Task UpdateReviewBadgesAsync(
    string catalogDatabasePath,
    string relativePath,
    IReadOnlyCollection<string> addCodes,
    IReadOnlyCollection<string> removeCodes,
    CancellationToken ct)
  {
    string normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
    await using IAsyncDisposable fileAccess =
      await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct)
        .ConfigureAwait(false);

    string normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
    if (string.IsNullOrWhiteSpace(normalizedRelativePath))
      return;

    // Codes are normalized and nulls dropped by OfType, so invalid codes disappear. If both sets
    // end up empty, the call returns without opening the database.
    HashSet<string> addSet = new(addCodes.Select(ReviewBadgeMetadata.Normalize).OfType<string>(), StringComparer.Ordinal);
    HashSet<string> removeSet = new(removeCodes.Select(ReviewBadgeMetadata.Normalize).OfType<string>(), StringComparer.Ordinal);
    if (addSet.Count == 0 && removeSet.Count == 0)
      return;

    await SqliteWriteCoordinator.RunSerializedAsync(normalizedDatabasePath, async writeCt =>
    {
      SqliteConnection connection =
        await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
          normalizedDatabasePath,
          writeCt).ConfigureAwait(false);

      try
      {
        // The same row shape as LoadCatalogMetadataRowAsync is read here on the serialized
        // connection, so the read and the update see the same state.
        var current = await connection.QueryFirstOrDefaultAsync<CatalogMetadataRow>(new CommandDefinition(
          @"SELECT relative_path as RelativePath,
       modified as Modified,
       indexed_at as IndexedAt,
       exif_json as ExifJson,
       iptc_json as IptcJson,
       app_metadata_json as AppMetadataJson,
       metadata_hash as MetadataHash
FROM files
WHERE relative_path = @RelativePath",
          new { RelativePath = normalizedRelativePath },
          cancellationToken: writeCt
        )).ConfigureAwait(false);

        // A file with no catalog row is skipped silently.
        if (current is null)
          return;

        // Unparseable or blank stored JSON yields an empty list, so the update then writes back
        // only the badge field.
        List<AppMetadataJsonField> fields = DeserializeAppMetadataFields(current.AppMetadataJson);
        HashSet<string> existing = ReviewBadgeMetadata.Parse(
          fields.FirstOrDefault(field => string.Equals(field.TagKey, "ReviewBadges", StringComparison.Ordinal))?.Value);

        existing.ExceptWith(removeSet);
        existing.UnionWith(addSet);

        // Every existing badge field is removed so that at most one remains after the optional
        // re-add below.
        fields.RemoveAll(field => string.Equals(field.TagKey, "ReviewBadges", StringComparison.Ordinal));

        string? formatted = ReviewBadgeMetadata.Format(existing);
        // An empty badge set leaves no field at all, rather than a field with a blank value.
        if (!string.IsNullOrWhiteSpace(formatted))
        {
          fields.Add(new AppMetadataJsonField
          {
            Section = "File",
            GroupName = "Review",
            TagKey = "ReviewBadges",
            DisplayName = "Review Badges",
            Value = formatted,
            ValueTypeName = "String"
          });
        }

        // The hash is recomputed from the stored EXIF and IPTC JSON plus the new app JSON, so
        // metadata_hash matches the columns actually written.
        string? updatedAppMetadataJson = SerializeAppMetadataFields(fields);
        string updatedMetadataHash =
          _fileMetadataService.ComputeStorageHash(current.ExifJson, current.IptcJson, updatedAppMetadataJson);

        await connection.ExecuteAsync(new CommandDefinition(
          @"UPDATE files
SET app_metadata_json = @AppMetadataJson,
    metadata_hash = @MetadataHash
WHERE relative_path = @RelativePath",
          new
          {
            AppMetadataJson = updatedAppMetadataJson,
            MetadataHash = updatedMetadataHash,
            RelativePath = normalizedRelativePath
          },
          cancellationToken: writeCt
        )).ConfigureAwait(false);

        // The filter index for this path is refreshed on the same connection after the update, so
        // badge filters reflect the new value.
        await UpsertFileFilterIndexForRelativePathsAsync(
          connection,
          null,
          [normalizedRelativePath],
          writeCt).ConfigureAwait(false);
      }
      finally
      {
        if (connection is not null)
          await connection.DisposeAsync();
      }
    }, ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Returns a document for a RAW file whose metadata is still being extracted in the background.
  /// The file is promoted in the current catalog's queue and awaited for up to 20 seconds, then the
  /// document is built from the stored row. It returns null when there is no catalog or queue, the
  /// path is not RAW, the wait times out, or no row exists.
  /// </summary>
  private async Task<FileMetadataDocument?> TryLoadQueuedRawMetadataAsync(string filePath, string relativePath, CancellationToken ct)
  {
    if (Current is null || !IsRawPath(filePath))
      return null;

    RawMetadataWorkQueue? queue = GetActiveRawMetadataQueue(Current.FolderPath);
    if (queue is null)
      return null;

    bool fileReady = await queue.PromoteAndWaitAsync(filePath, TimeSpan.FromSeconds(20), ct);
    if (!fileReady)
      return null;

    CatalogMetadataRow? row = await LoadCatalogMetadataRowAsync(Current.DatabasePath, relativePath, ct);
    if (row is null)
      return null;

    return _fileMetadataService.CreateDocumentFromStorage(
      filePath,
      row.ExifJson,
      row.IptcJson,
      row.AppMetadataJson,
      row.IndexedAt,
      FileMetadataSections.File | FileMetadataSections.Exif | FileMetadataSections.Iptc);
  }

  /// <summary>
  /// Re-reads storage metadata from the file and writes it, with modified time and hash, to the
  /// current catalog's row. It returns silently when there is no current catalog, the path is blank
  /// or missing, or the file lies outside the catalog folder.
  /// </summary>
  public async Task SyncFileMetadataAsync(string filePath, CancellationToken ct = default)
  {
    CatalogState? current = Current;
    if (current is null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
      return;

    // Access here is per file, unlike the folder-level access taken for database-path writes.
    await using IAsyncDisposable fileAccess =
      await CatalogWorkAccess.AcquireFilesAsync([filePath], ct)
        .ConfigureAwait(false);

    bool isRawFile = IsRawPath(filePath);
    // Timing is measured and logged only for RAW files.
    Stopwatch? rawSyncStopwatch = isRawFile ? Stopwatch.StartNew() : null;
    if (isRawFile)
    {
      _logger.LogInformation("[RAW-META][Catalog] Background sync started. File={FilePath}", filePath);
    }

    string fullFilePath = Path.GetFullPath(filePath);
    // Trimming the trailing separator lets a root written with or without one compare the same
    // way. Appending a separator to the prefix keeps a sibling folder such as "Photos2" from
    // matching root "Photos". Matching is case-insensitive.
    string catalogRoot = Path.GetFullPath(current.FolderPath)
      .TrimEnd(Path.DirectorySeparatorChar);
    if (!fullFilePath.StartsWith(
      catalogRoot + Path.DirectorySeparatorChar,
      StringComparison.OrdinalIgnoreCase)
      && !string.Equals(fullFilePath, catalogRoot, StringComparison.OrdinalIgnoreCase))
    {
      return;
    }

    string databasePath = current.DatabasePath;
    string catalogFolderPath = current.FolderPath;
    // The file's last write time in UTC is stored as round-trip "O" text.
    DateTime modifiedUtc = File.GetLastWriteTimeUtc(filePath);
    string relativePath = NormalizeRelativePath(
      Path.GetRelativePath(catalogFolderPath, fullFilePath));

    FileMetadataStorageSnapshot storageSnapshot =
      await _fileMetadataService.GetStorageSnapshotAsync(filePath, ct);

    // The existing row is read before writing so that badges edited in the catalog take precedence
    // over any badge field in the freshly read snapshot.
    CatalogMetadataRow? existing =
      await LoadCatalogMetadataRowAsync(databasePath, relativePath, ct).ConfigureAwait(false);

    string? mergedAppMetadataJson =
      PreserveExistingReviewBadges(storageSnapshot.AppMetadataJson, existing?.AppMetadataJson);
    // The hash covers the merged app JSON, so it matches what is written.
    string metadataHash = _fileMetadataService.ComputeStorageHash(
      storageSnapshot.ExifJson,
      storageSnapshot.IptcJson,
      mergedAppMetadataJson);

    await CatalogFileRowWriter.WriteMetadataAsync(
        databasePath,
        new CatalogFileMetadataWrite
        {
          RelativePath = relativePath,
          ModifiedUtc = modifiedUtc.ToString("O"),
          ExifJson = storageSnapshot.ExifJson,
          IptcJson = storageSnapshot.IptcJson,
          AppMetadataJson = mergedAppMetadataJson,
          MetadataHash = metadataHash
        },
        ct).ConfigureAwait(false);

    if (isRawFile && rawSyncStopwatch is not null)
    {
      rawSyncStopwatch.Stop();
      _logger.LogInformation(
        "[RAW-META][Catalog] Background sync completed. File={FilePath}; ElapsedMs={ElapsedMs}",
        filePath,
        rawSyncStopwatch.Elapsed.TotalMilliseconds);
    }
  }

  /// <summary>
  /// Clears the stored hashes for a file in the current catalog. Cancellation propagates to the
  /// caller, while any other failure is logged at debug level and swallowed.
  /// </summary>
  public async Task InvalidateFileHashesAsync(string filePath, CancellationToken ct = default)
  {
    CatalogState? current = Current;
    // The path is resolved before access is acquired, so files outside the catalog never take a
    // file lock.
    if (current is null || !TryResolveCatalogRelativePath(filePath, out string relativePath))
      return;

    await using IAsyncDisposable fileAccess =
      await CatalogWorkAccess.AcquireFilesAsync([filePath], ct)
        .ConfigureAwait(false);

    try
    {
      await CatalogFileRowWriter.ClearHashesAsync(
        current.DatabasePath,
        relativePath,
        ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      // This rethrow keeps cancellation from being swallowed by the general catch below.
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogDebug(ex, "Could not clear the stored hashes for {FilePath}", filePath);
    }
  }

  /// <summary>
  /// Computes the file's content hash and stores it with no pixel hash. The call does nothing when
  /// no hash service is set, no catalog is open, the path is outside the catalog, the file is
  /// missing, or the hash comes back null. Cancellation propagates, while other failures are logged
  /// at debug level.
  /// </summary>
  public async Task RecordFileHashesAsync(string filePath, CancellationToken ct = default)
  {
    CatalogState? current = Current;
    if (_fileHashService is null
        || current is null
        || !TryResolveCatalogRelativePath(filePath, out string relativePath))
    {
      return;
    }

    // The existence check comes before acquiring access, so a missing file takes no lock.
    if (!StorageAvailabilityHelper.FileExistsSafe(filePath))
      return;

    await using IAsyncDisposable fileAccess =
      await CatalogWorkAccess.AcquireFilesAsync([filePath], ct)
        .ConfigureAwait(false);

    try
    {
      string? contentHash =
        await _fileHashService.ComputeContentHashAsync(filePath, ct).ConfigureAwait(false);

      if (contentHash is null)
        return;

      await CatalogFileRowWriter.WriteHashesAsync(
        current.DatabasePath,
        relativePath,
        contentHash,
        pixelSha256: null,
        ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogDebug(ex, "Could not record the content hash for {FilePath}", filePath);
    }
  }

  /// <summary>
  /// Applies the same containment check as SyncFileMetadataAsync, but returns false instead of
  /// throwing when Path.GetFullPath rejects the input. On false, relativePath is empty. When the
  /// path equals the root itself, Path.GetRelativePath yields "." before normalization.
  /// </summary>
  private bool TryResolveCatalogRelativePath(string filePath, out string relativePath)
  {
    relativePath = string.Empty;

    if (Current is null || string.IsNullOrWhiteSpace(filePath))
      return false;

    string fullFilePath;
    try
    {
      fullFilePath = Path.GetFullPath(filePath);
    }
    catch (Exception)
    {
      return false;
    }

    string catalogRoot = Path.GetFullPath(Current.FolderPath)
      .TrimEnd(Path.DirectorySeparatorChar);

    if (!fullFilePath.StartsWith(catalogRoot + Path.DirectorySeparatorChar,
          StringComparison.OrdinalIgnoreCase)
        && !string.Equals(fullFilePath, catalogRoot, StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    relativePath = NormalizeRelativePath(Path.GetRelativePath(Current.FolderPath, fullFilePath));
    return true;
  }

  /// <summary>
  /// Takes folder-level work access for the catalog that owns a database path. The current catalog
  /// is checked first, and the library's catalog list is searched otherwise. The databasePath
  /// argument must already be a full path, because only the stored paths are normalized here. An
  /// unmatched path throws InvalidOperationException.
  /// </summary>
  private async ValueTask<IAsyncDisposable> AcquireCatalogDatabaseWorkAsync(
    string databasePath,
    CancellationToken ct)
  {
    // When access control is not configured, a handle over an empty folder list is still returned,
    // so callers can always dispose it.
    if (!CatalogWorkAccess.IsConfigured)
      return await CatalogWorkAccess.AcquireFoldersAsync([], ct).ConfigureAwait(false);

    // Database paths are compared case-insensitively on Windows and exactly elsewhere.
    StringComparison comparison =
      OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    CatalogState? current = Current;
    if (current is not null
        && string.Equals(Path.GetFullPath(current.DatabasePath), databasePath, comparison))
    {
      return await CatalogWorkAccess
        .AcquireFoldersAsync([current.FolderPath], ct)
        .ConfigureAwait(false);
    }

    IReadOnlyList<LibraryCatalog> catalogs =
      await _libraryService.GetCatalogsAsync(ct).ConfigureAwait(false);

    LibraryCatalog? catalog =
      catalogs.FirstOrDefault(item =>
        string.Equals(Path.GetFullPath(item.DbPath), databasePath, comparison));

    if (catalog is null)
    {
      throw new InvalidOperationException(
        "The source folder for the catalog database could not be resolved.");
    }

    return await CatalogWorkAccess
      .AcquireFoldersAsync([catalog.FolderPath], ct)
      .ConfigureAwait(false);
  }

  /// <summary>
  /// Reads one files row on its own connection, outside the write coordinator's serialized section.
  /// Returns null when no row matches the relative path.
  /// </summary>
  private async Task<CatalogMetadataRow?> LoadCatalogMetadataRowAsync(
    string databasePath,
    string relativePath,
    CancellationToken ct)
  {
    SqliteConnection connection =
      await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);

    try
    {
      return await connection.QueryFirstOrDefaultAsync<CatalogMetadataRow>(
        @"SELECT relative_path as RelativePath,
       modified as Modified,
       indexed_at as IndexedAt,
       exif_json as ExifJson,
       iptc_json as IptcJson,
       app_metadata_json as AppMetadataJson,
       metadata_hash as MetadataHash
FROM files
WHERE relative_path = @RelativePath",
        new { RelativePath = relativePath });
    }
    finally
    {
      if (connection is not null)
        await connection.DisposeAsync();
    }
  }

  /// <summary>
  /// Blank input and any deserialization exception both yield an empty list. Fields with a blank
  /// TagKey are dropped, so callers can match on TagKey without null checks.
  /// </summary>
  private static List<AppMetadataJsonField> DeserializeAppMetadataFields(string? json)
  {
    if (string.IsNullOrWhiteSpace(json))
      return [];

    try
    {
      return JsonSerializer
        .Deserialize<List<AppMetadataJsonField>>(json, AppMetadataJsonOptions)?
        .Where(field => !string.IsNullOrWhiteSpace(field.TagKey))
        .ToList()
        ?? [];
    }
    catch
    {
      return [];
    }
  }

  /// <summary>
  /// Drops fields with a blank TagKey and fields with a blank Value. The exception is
  /// "ColorProfile", which is kept even when its value is blank. An empty result returns null, so
  /// the column is stored as null rather than "[]".
  /// </summary>
  private static string? SerializeAppMetadataFields(IReadOnlyList<AppMetadataJsonField> fields)
  {
    List<AppMetadataJsonField> filtered =
      fields
        .Where(field =>
          !string.IsNullOrWhiteSpace(field.TagKey)
          && (!string.IsNullOrWhiteSpace(field.Value) || field.TagKey == "ColorProfile"))
        .ToList();

    return filtered.Count == 0
      ? null
      : JsonSerializer.Serialize(filtered, AppMetadataJsonOptions);
  }

  /// <summary>
  /// Keeps catalog-side badges when the file's fresh metadata is stored. If the existing JSON has
  /// no parseable badges, the new JSON is returned untouched. Otherwise the badge field in the new
  /// JSON is replaced by the existing one. For example, new {X} and existing {A} give {A}.
  /// </summary>
  private static string? PreserveExistingReviewBadges(string? newAppMetadataJson, string? existingAppMetadataJson)
  {
    string? existingRaw = DeserializeAppMetadataFields(existingAppMetadataJson)
      .FirstOrDefault(field => string.Equals(field.TagKey, "ReviewBadges", StringComparison.Ordinal))
      ?.Value;

    if (string.IsNullOrWhiteSpace(existingRaw))
      return newAppMetadataJson;

    HashSet<string> existingBadges = ReviewBadgeMetadata.Parse(existingRaw);
    if (existingBadges.Count == 0)
      return newAppMetadataJson;

    List<AppMetadataJsonField> mergedFields = DeserializeAppMetadataFields(newAppMetadataJson);
    mergedFields.RemoveAll(field => string.Equals(field.TagKey, "ReviewBadges", StringComparison.Ordinal));
    mergedFields.Add(new AppMetadataJsonField
    {
      Section = "File",
      GroupName = "Review",
      TagKey = "ReviewBadges",
      DisplayName = "Review Badges",
      Value = ReviewBadgeMetadata.Format(existingBadges),
      ValueTypeName = "String"
    });

    // Re-serializing also applies the blank-value filter to the other fields taken from the new
    // JSON.
    return SerializeAppMetadataFields(mergedFields);
  }

  /// <summary>
  /// Loads metadata straight from the file on a thread pool thread. When statusOverride is given, a
  /// copy carrying that status and the original file, EXIF and IPTC fields is returned instead.
  /// </summary>
  private async Task<FileMetadataDocument> LoadMetadataDirectlyAsync(
    string filePath,
    CancellationToken ct,
    string? statusOverride = null)
  {
    if (IsRawPath(filePath))
    {
      _logger.LogInformation(
        "[RAW-META][Catalog] Direct metadata load requested. File={FilePath}; StatusOverride={StatusOverride}",
        filePath,
        statusOverride ?? "<null>");
    }

    FileMetadataDocument document = await Task.Run(
      async () => await _fileMetadataService.LoadAsync(filePath, ct),
      ct);

    return statusOverride is null
      ? document
      : new FileMetadataDocument
      {
        FilePath = document.FilePath,
        CanWrite = document.CanWrite,
        StatusMessage = statusOverride,
        FileFields = document.FileFields,
        ExifFields = document.ExifFields,
        IptcFields = document.IptcFields
      };
  }

  /// <summary>
  /// Returns the row count of the files table, or 0 when no read connection could be opened.
  /// </summary>
  private async Task<int> GetFileCountInternalAsync(CancellationToken ct)
  {
    SqliteConnection connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);

    try
    {
      if (connection is null)
        return 0;

      return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
        @"SELECT COUNT(*) FROM files",
        cancellationToken: ct
      )).ConfigureAwait(false);
    }
    catch (Exception)
    {
      throw;
    }
    finally
    {
      if (connection is not null)
        await connection.DisposeAsync();
    }
  }

  /// <summary>
  /// Counts tracked media files directly in folderPath, without recursing into subfolders.
  /// Inaccessible entries and files with the System attribute are skipped, and cancellation is
  /// checked before the scan and before each file.
  /// </summary>
  private static Task<int> GetDiskFileCountAsync(string folderPath, CancellationToken ct = default) =>
    Task.Run(
      () =>
      {
        ct.ThrowIfCancellationRequested();

        int count = 0;
        EnumerationOptions options = new()
        {
          IgnoreInaccessible = true,
          RecurseSubdirectories = false,
          AttributesToSkip = FileAttributes.System,
          BufferSize = 64 * 1024
        };

        foreach (string path in Directory.EnumerateFiles(folderPath, "*", options))
        {
          ct.ThrowIfCancellationRequested();
          if (MediaFileSupport.IsTrackedMediaPath(path))
            count++;
        }

        return count;
      },
      ct);
}

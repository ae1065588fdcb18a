/*
 * Handles an incremental database scan run and per-file metadata lookups for the catalog. The scan
 * opens a configured SQLite connection, gives a FileScanner the progress callbacks, stop check and
 * raw metadata queue, passes its result to the caller, and returns the row count of the files
 * table. A metadata lookup resolves the path against the current catalog root and reads the stored
 * row. When the row is missing, stale or unreadable, it falls back to queued scan results or a
 * direct file read. Background refresh and backfill are scheduled only while no incremental scan
 * is active.
 */
using System.Text.Json;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

// --- Concrete service ---

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
	/// <summary>
	/// Returns a file count. scanToken is checked only once, before any connection is opened; the
	/// connection, the scan and its writes all use writeCt.
	/// </summary>
	private async Task<int> RunIncrementalDbScanAsync(
		long scanRunId,
		string folderPath,
		string dbPath,
		CancellationToken scanToken,
		RawMetadataQueue rawMetadataQueue,
		IReadOnlyCollection<string>? prioritizedRelativePaths,
		Action<string, int, int> reportProgress,
		Action<ScannedFile, string, bool> onFileScanned,
		Action<FileScanResult> onScanResult,
		CancellationToken writeCt)
	{
		_logger.LogInformation(
			"[SCAN-LIFECYCLE] Incremental DB task start; scanRunId={ScanRunId}; folder={FolderPath}; dbPath={DatabasePath}",
			scanRunId, folderPath, dbPath);

		if (scanToken.IsCancellationRequested)
		{
			// Cancelled before starting: returns the current catalog's count, or 0 when there is
			// no catalog, without touching the database.
			return Current?.FileCount ?? 0;
		}

		// await using keeps the connection open through the final COUNT query and disposes it when
		// the method returns.
		await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(dbPath, writeCt);

		var scanner = new FileScanner(
			connection,
			_thumbnailService,
			_fileMetadataService,
			_visualFingerprintService,
			_loggerFactory.CreateLogger<FileScanner>(),
			reportProgress,
			onFileScanned,
			IsScanStopRequested,
			rawMetadataQueue,
			prioritizedRelativePaths);

		var scanResult = await scanner.ScanAndUpsertAsync(folderPath, writeCt);
		// The result is reported even when the scan stopped early; Completed and StopReason carry
		// that state.
		onScanResult(scanResult);

		_logger.LogInformation(
			"[SCAN-LIFECYCLE] Incremental DB task completed; scanRunId={ScanRunId}; folder={FolderPath}; completed={Completed}; stopReason={StopReason}",
			scanRunId, folderPath, scanResult.Completed, scanResult.StopReason);

		// Counts every row in files, not just the rows this run touched.
		return await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM files");
	}

	public async Task<FileMetadataDocument> GetFileMetadataAsync(string filePath, FileMetadataSections sections, CancellationToken ct)
	{
		var isRaw = IsRawPath(filePath);
		if (isRaw)
		{
			_logger.LogInformation(
				"[RAW-META][Catalog] Request started. File={FilePath}; HasCurrentCatalog={HasCurrentCatalog}; IncrementalScanActive={IncrementalScanActive}",
				filePath, Current != null, IsIncrementalScanActive);
		}

		// No catalog or a blank path means there is no key to look up, so the file is read
		// directly with no status message.
		if (Current == null || string.IsNullOrWhiteSpace(filePath))
		{
			if (isRaw)
			{
				_logger.LogInformation(
					"[RAW-META][Catalog] Falling back to direct metadata load because there is no current catalog or path is empty. File={FilePath}",
					filePath);
			}

			return await LoadMetadataDirectlyAsync(filePath, ct, null);
		}

		var fullPath = Path.GetFullPath(filePath);
		// Trimming the separator and then appending it gives one prefix form, so root "C:\Photos"
		// does not match "C:\PhotosOld\a.jpg"; the second test admits the root itself.
		var rootPath = Path.GetFullPath(Current.FolderPath).TrimEnd(Path.DirectorySeparatorChar);
		if (!fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(fullPath, rootPath, StringComparison.OrdinalIgnoreCase))
		{
			if (isRaw)
			{
				_logger.LogInformation(
					"[RAW-META][Catalog] Falling back to direct metadata load because file is outside current catalog root. File={FilePath}; CurrentFolder={CurrentFolder}",
					filePath, Current.FolderPath);
			}

			return await LoadMetadataDirectlyAsync(filePath, ct, null);
		}

		// Normalized so it matches the relative-path form used as the stored row key.
		var relativePath = NormalizeRelativePath(Path.GetRelativePath(Current.FolderPath, fullPath));

		try
		{
			var row = await LoadCatalogMetadataRowAsync(Current.DatabasePath, relativePath, ct);
			if (row == null)
			{
				if (isRaw)
				{
					_logger.LogInformation(
						"[RAW-META][Catalog] Catalog metadata row missing. File={FilePath}; RelativePath={RelativePath}",
						filePath, relativePath);
				}

				// A file scanned in this run may have RAW metadata waiting in the queue that has
				// not yet been written to the database.
				var queued = await TryLoadQueuedRawMetadataAsync(filePath, relativePath, ct);
				if (queued != null)
				{
					if (isRaw)
					{
						_logger.LogInformation(
							"[RAW-META][Catalog] Loaded RAW metadata from queued scan result. File={FilePath}",
							filePath);
					}

					return queued;
				}

				if (isRaw)
				{
					_logger.LogInformation(
						"[RAW-META][Catalog] Falling back to direct metadata load because catalog metadata row is missing. File={FilePath}; IncrementalScanActive={IncrementalScanActive}",
						filePath, IsIncrementalScanActive);
				}

				// The status message is set only while indexing runs, which explains why the row
				// is absent.
				return await LoadMetadataDirectlyAsync(
					filePath,
					ct,
					IsIncrementalScanActive ? "Metadata was loaded directly from file while indexing is still running." : null);
			}

			// A missing file yields DateTime.MinValue, which never equals a parsed stored time, so
			// the row is treated as stale.
			var actualModifiedUtc = File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath) : DateTime.MinValue;
			// An offset-less string parses as Unspecified and ToUniversalTime treats it as local.
			// Equality is exact, so a difference of a single tick marks the row stale.
			var storedModifiedUtc = DateTime.Parse(row.Modified).ToUniversalTime();
			// Recomputing the hash from the stored JSON detects rows whose sections no longer
			// match the hash saved with them.
			var computedHash = _fileMetadataService.ComputeStorageHash(row.ExifJson, row.IptcJson, row.AppMetadataJson);
			var missingFileAppMetadata = HasMissingFileAppMetadata(row.AppMetadataJson);
			var hashMismatch = !string.Equals(computedHash, row.MetadataHash, StringComparison.OrdinalIgnoreCase);
			var modifiedMismatch = actualModifiedUtc != storedModifiedUtc;

			if (hashMismatch | modifiedMismatch)
			{
				if (isRaw)
				{
					_logger.LogInformation(
						"[RAW-META][Catalog] Catalog metadata row considered stale. File={FilePath}; RelativePath={RelativePath}; HashMismatch={HashMismatch}; ModifiedMismatch={ModifiedMismatch}; ActualModifiedUtc={ActualModifiedUtc:o}; StoredModifiedUtc={StoredModifiedUtc:o}; MissingFileAppMetadata={MissingFileAppMetadata}",
						filePath, relativePath, hashMismatch, modifiedMismatch, actualModifiedUtc, storedModifiedUtc, missingFileAppMetadata);
				}

				var queuedAfterStale = await TryLoadQueuedRawMetadataAsync(filePath, relativePath, ct);
				if (queuedAfterStale != null)
				{
					if (isRaw)
					{
						_logger.LogInformation(
							"[RAW-META][Catalog] Loaded RAW metadata from queued scan result after stale-row detection. File={FilePath}",
							filePath);
					}

					return queuedAfterStale;
				}

				// During an incremental scan no refresh is scheduled here.
				if (!IsIncrementalScanActive)
				{
					_backgroundWrites.Run(() => RefreshStoredMetadataAsync(filePath));
				}

				if (isRaw)
				{
					_logger.LogInformation(
						"[RAW-META][Catalog] Serving cached RAW metadata while background refresh runs. File={FilePath}",
						filePath);
					// RAW files are served the stale stored data immediately; other files are
					// reread from disk below.
					return CreateCatalogMetadataDocumentFromStorage(filePath, row.ExifJson, row.IptcJson, row.AppMetadataJson, row.IndexedAt, sections, isRaw);
				}

				return await LoadMetadataDirectlyAsync(
					filePath,
					ct,
					"Metadata cache is being refreshed from file because the stored metadata entry is stale or incomplete.");
			}

			// A row with a matching hash and time is still served even when its app metadata is
			// incomplete; the backfill only runs in the background.
			if (missingFileAppMetadata && !IsIncrementalScanActive)
			{
				if (isRaw)
				{
					_logger.LogInformation(
						"[RAW-META][Catalog] Stored metadata row is valid but app metadata is incomplete; scheduling background backfill. File={FilePath}",
						filePath);
				}

				_backgroundWrites.Run(() => BackfillFileAppMetadataAsync(filePath));
			}

			if (isRaw)
			{
				_logger.LogInformation(
					"[RAW-META][Catalog] Serving metadata directly from catalog storage. File={FilePath}; RelativePath={RelativePath}; IndexedAt={IndexedAt}",
					filePath, relativePath, row.IndexedAt);
			}

			var document = CreateCatalogMetadataDocumentFromStorage(filePath, row.ExifJson, row.IptcJson, row.AppMetadataJson, row.IndexedAt, sections, isRaw);

			// The color profile is read from the file only when the File section is requested and
			// storage lacks it. The field is kept only if its Value is non-empty.
			var addColorProfile = sections.HasFlag(FileMetadataSections.File)
				&& !document.FileFields.Any(field => field.TagKey == "ColorProfile");
			FileMetadataField? colorProfileField = null;
			if (addColorProfile)
			{
				colorProfileField = await _fileMetadataService.ReadColorProfileFieldAsync(filePath, ct).ConfigureAwait(false);
				addColorProfile = colorProfileField?.Value is { Length: > 0 };
			}

			if (addColorProfile)
			{
				// Builds a new document so the extra field can be appended; the other properties
				// are copied unchanged.
				return new FileMetadataDocument
				{
					FilePath = document.FilePath,
					CanWrite = document.CanWrite,
					StatusMessage = document.StatusMessage,
					FileFields = [.. document.FileFields, colorProfileField!],
					ExifFields = document.ExifFields,
					IptcFields = document.IptcFields
				};
			}

			return document;
		}
		catch (SqliteException ex)
		{
			// Only SqliteException is caught; any other exception reaches the caller.
			if (isRaw)
			{
				_logger.LogWarning(
					ex,
					"[RAW-META][Catalog] SQLite read failed; falling back to direct metadata load. File={FilePath}",
					filePath);
			}

			return await LoadMetadataDirectlyAsync(
				filePath,
				ct,
				"Metadata was loaded directly from file because the catalog database was busy.");
		}
	}
}

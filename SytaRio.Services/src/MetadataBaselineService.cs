/*
 * Keeps, restores and re-takes per-file metadata baselines, stored as version records that hold
 * the metadata block bytes pulled from each file. A batch backfill asks the catalogue database for
 * supported files that still lack such a version and captures them one at a time, recording a gap
 * for each file it cannot read. A restore runs under a per-file access lock: it checks the latest
 * baseline against its recorded hash, opens a journal entry, writes the block back, closes the
 * entry with the outcome, and then clears the catalogue's stored hashes. Accepting an external
 * change does the reverse: it points the catalogue's reference hash at the current bytes and then
 * forces a fresh baseline. Each optional dependency that is absent turns its step into a no-op
 * rather than an error.
 */
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using SytaRio.Data.Connection;

namespace SytaRio.Services;

/// <summary>
/// Captures a metadata baseline per catalogued file (rules 9, 24 and 25). A
/// baseline is a <see cref="FileVersionRecord"/> whose content kind is
/// <see cref="FileVersionContent.MetadataBlocks"/>, so it rides the version
/// history's caps, pruning, compression and verification. The service also
/// puts a file's baseline back and accepts external changes to its metadata.
/// </summary>
public sealed class MetadataBaselineService(
  IFileVersionService versionService,
  IMetadataBlockService blockService,
  IOperationGate? operationGate = null,
  ISafeWritePolicy? safeWritePolicy = null,
  IStoredHashInvalidation? catalogService = null,
  IFileHashService? fileHashService = null,
  ILogger<MetadataBaselineService>? logger = null) : IMetadataBaselineService
{
  /// <summary>
  /// Operation kind recorded against the per-file restore journal entry.
  /// </summary>
  public const string RestoreOperationKind = "RestoreMetadataBaseline";

  /// <summary>
  /// Shared all-zero result, returned when versioning is off, the catalogue database is absent or
  /// no candidates are found.
  /// </summary>
  private static readonly MetadataBaselineBatchResult Empty = new()
    { Examined = 0, Captured = 0, Unsupported = 0, Skipped = 0 };

  /// <summary>
  /// Built once from jpg, jpeg and png plus the raw and video extensions, lowercased and
  /// deduplicated so each extension becomes exactly one LIKE parameter in LoadCandidatesAsync;
  /// whether a file is really parseable is decided later by ResolveFormat.
  /// </summary>
  private static readonly IReadOnlyList<string> BaselineExtensions = new[]
    { ".jpg", ".jpeg", ".png" }
    .Concat(MediaFileSupport.SupportedRawExtensions)
    .Concat(MediaFileSupport.SupportedVideoExtensions)
    .Select(extension => extension.ToLowerInvariant())
    .Distinct(StringComparer.Ordinal)
    .ToList();

  /// <inheritdoc />
  public async Task<bool> CaptureBaselineAsync(string filePath,
    FileVersionCaptureReason reason = FileVersionCaptureReason.BackfillStart, CancellationToken ct = default)
  {
    // A blank path gives false instead of throwing, unlike the other public entry points.
    if (string.IsNullOrWhiteSpace(filePath))
    {
      return false;
    }

    // A null block means nothing could be extracted; RunBaselineBatchAsync counts the resulting
    // false as skipped with reason "ExtractionFailed".
    var block = await blockService.ExtractAsync(filePath, ct).ConfigureAwait(false);
    if (block is null)
    {
      return false;
    }

    var record = await versionService.CaptureVersionAsync(new FileVersionCaptureRequest
    {
      SourceFilePath = filePath,
      Content = FileVersionContent.MetadataBlocks,
      CaptureReason = reason,
      Payload = block.Payload
    }, ct).ConfigureAwait(false);
    // A null record from the version service also yields false, so callers cannot tell a refused
    // capture from a failed extraction.
    return record is not null;
  }

  /// <inheritdoc />
  public async Task<MetadataBaselineBatchResult> RunBaselineBatchAsync(string catalogFolderPath, int batchSize,
    CancellationToken ct = default)
  {
    // Both checks throw: a blank folder, or a batch size of zero or less.
    ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(batchSize);

    var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
    // With versioning off there is no baseline store to fill.
    if (!await versionService.IsVersioningEnabledAsync(catalogRoot, ct).ConfigureAwait(false))
    {
      return Empty;
    }

    var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot);
    if (!StorageAvailabilityHelper.FileExistsSafe(databasePath))
    {
      return Empty;
    }

    // At most batchSize relative paths, in path order; when the version database exists, files
    // that already have a MetadataBlocks version are left out, so repeated calls move forward
    // through the catalogue.
    var candidates = await LoadCandidatesAsync(catalogRoot, databasePath, batchSize, ct).ConfigureAwait(false);
    if (candidates.Count == 0)
    {
      return Empty;
    }

    var captured = 0;
    var unsupported = 0;
    var skipped = 0;
    foreach (var relativePath in candidates)
    {
      ct.ThrowIfCancellationRequested();
      // Catalogue rows use forward slashes, so "trip/a.jpg" under root R becomes R joined with
      // trip and a.jpg using the platform separator.
      var filePath = Path.Combine(catalogRoot, relativePath.Replace('/',
        Path.DirectorySeparatorChar));
      // The format check comes before the existence check, so a missing file of an unparsed type
      // is counted as unsupported, not skipped.
      if (blockService.ResolveFormat(filePath) == MetadataBlockFormat.None)
      {
        // A type this service does not parse is counted, not captured.
        unsupported++;
        continue;
      }

      // A missing file is logged to the version history as "FileMissing" rather than being
      // silently passed over.
      if (!StorageAvailabilityHelper.FileExistsSafe(filePath))
      {
        skipped++;
        await RecordUnavailableAsync(filePath, "FileMissing", ct).ConfigureAwait(false);
        continue;
      }

      try
      {
        // Captured with the default reason, BackfillStart.
        if (await CaptureBaselineAsync(filePath, ct: ct).ConfigureAwait(false))
        {
          captured++;
        }
        else
        {
          skipped++;
          await RecordUnavailableAsync(filePath, "ExtractionFailed", ct).ConfigureAwait(false);
        }
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (Exception exception)
      {
        // One unreadable file must not end the run: that is how a catalogue
        // reaches a state it can never leave. The gap is recorded instead.
        skipped++;
        logger?.LogDebug(exception, "Could not take a metadata baseline for {FilePath}", filePath);
        await RecordUnavailableAsync(filePath, "ExtractionFailed", ct).ConfigureAwait(false);
      }
    }

    // Each candidate lands in exactly one of captured, unsupported or skipped, so in a finished
    // run those three add up to Examined.
    return new MetadataBaselineBatchResult
    {
      Examined = candidates.Count,
      Captured = captured,
      Unsupported = unsupported,
      Skipped = skipped
    };
  }

  /// <inheritdoc />
  public async Task<MetadataRestoreResult> RestoreBaselineAsync(string filePath,
    MetadataRestoreApproval? approval = null, CancellationToken ct = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
    // The lock covers the whole restore and is released on every return; the journal, declared
    // later, is disposed before it.
    await using var access = await CatalogWorkAccess.AcquireFilesAsync([filePath], ct).ConfigureAwait(false);

    if (blockService.ResolveFormat(filePath) == MetadataBlockFormat.None)
    {
      return Result(filePath, MetadataRestoreOutcome.Unsupported);
    }

    // The latest MetadataBlocks version is the baseline, so after AcceptExternalChangeAsync
    // re-takes one, that newer capture is what gets put back.
    var baseline = await versionService.GetLatestVersionAsync(filePath, FileVersionContent.MetadataBlocks,
      ct).ConfigureAwait(false);
    if (baseline is null)
    {
      return Result(filePath, MetadataRestoreOutcome.NoBaseline);
    }

    var payload = await versionService.ReadVersionContentAsync(baseline, ct).ConfigureAwait(false);
    if (payload is null)
    {
      return Result(filePath, MetadataRestoreOutcome.BaselineDamaged, "The kept bytes are no longer there.");
    }

    // The hash is only checked when one was recorded; the comparison ignores case because
    // PayloadHash produces lowercase hex.
    if (baseline.ContentSha256 is not null
        && !string.Equals(baseline.ContentSha256, PayloadHash(payload), StringComparison.OrdinalIgnoreCase))
    {
      return Result(filePath, MetadataRestoreOutcome.BaselineDamaged,
        "The kept bytes no longer match their recorded hash.");
    }

    // The folder is needed both for the safe-write decision and as the journal's scope.
    var folderPath = Path.GetDirectoryName(filePath);
    if (string.IsNullOrWhiteSpace(folderPath))
    {
      return Result(filePath, MetadataRestoreOutcome.Failed, "The file has no folder.");
    }

    // False when there is no policy; otherwise the policy's answer for this folder, passed on to
    // RestoreAsync.
    var decided = safeWritePolicy is not null
      && await safeWritePolicy.EnsureDecidedAsync(folderPath, ct).ConfigureAwait(false);
    // The journal entry is opened before anything is written, using a one-item plan that names the
    // baseline version.
    await using var journal = await OperationJournalEntry.OpenAsync(operationGate, folderPath,
      BuildRestorePlan(filePath, baseline), filePath, ct).ConfigureAwait(false);

    MetadataBlockRestoreResult restore;
    try
    {
      // The approval's Sha256 is passed through, or null when there is no approval.
      restore = await blockService.RestoreAsync(filePath, payload, journal.Custody, decided, approval?.Sha256, ct)
        .ConfigureAwait(false);
    }
    catch (PartialRestoreException exception)
    {
      // The file may already be partly rewritten, so the failure note and the clearing of hashes
      // use CancellationToken.None to make sure they finish; the general failure path below passes
      // ct and leaves the hashes alone.
      await journal.FailedAsync(exception.Message, CancellationToken.None).ConfigureAwait(false);
      await ForgetTheStoredHashesAsync(filePath, CancellationToken.None).ConfigureAwait(false);
      logger?.LogWarning(exception, "The metadata baseline for {FilePath} was partly put back and then stopped",
        filePath);
      return Result(filePath, MetadataRestoreOutcome.PartiallyRestored, exception.Message);
    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception exception)
    {
      await journal.FailedAsync(exception.Message, ct).ConfigureAwait(false);
      logger?.LogWarning(exception, "Could not restore the metadata baseline for {FilePath}", filePath);
      return Result(filePath, MetadataRestoreOutcome.Failed, exception.Message);
    }

    // Nothing changed on disk, so the journal marks the entry skipped and the stored hashes are
    // kept.
    if (restore.Outcome == MetadataBlockRestoreOutcome.AlreadyCurrent)
    {
      await journal.SkippedAsync("the file already carries the baseline", ct).ConfigureAwait(false);
      return Result(filePath, MetadataRestoreOutcome.AlreadyCurrent);
    }

    // Declined is journalled as a failure with a fallback message if none was given; the hashes
    // are not cleared on this path.
    if (restore.Outcome == MetadataBlockRestoreOutcome.Declined)
    {
      await journal.FailedAsync(restore.Message ?? "Nothing was written.", ct).ConfigureAwait(false);
      return Result(filePath, MetadataRestoreOutcome.Declined, restore.Message);
    }

    // Bytes were written in both of these cases, so they are closed as failures; any other outcome
    // is closed as applied, using CancellationToken.None so the entry is always finished.
    if (restore.Outcome is MetadataBlockRestoreOutcome.PartiallyRestored
        or MetadataBlockRestoreOutcome.VerificationFailed)
    {
      await journal.FailedAsync(restore.Message ?? "Part of this was put back.", CancellationToken.None)
        .ConfigureAwait(false);
    }
    else
    {
      await journal.AppliedAsync(CancellationToken.None).ConfigureAwait(false);
    }

    // Reached only after a write was attempted, which is why the hashes are cleared here and not
    // on the skipped or declined paths.
    await ForgetTheStoredHashesAsync(filePath, CancellationToken.None).ConfigureAwait(false);
    // Any block outcome other than the two named ones maps to Restored.
    return restore.Outcome switch
    {
      MetadataBlockRestoreOutcome.PartiallyRestored =>
        Result(filePath, MetadataRestoreOutcome.PartiallyRestored, restore.Message),
      MetadataBlockRestoreOutcome.VerificationFailed =>
        Result(filePath, MetadataRestoreOutcome.VerificationFailed, restore.Message),
      _ => Result(filePath, MetadataRestoreOutcome.Restored)
    };
  }

  /// <summary>
  /// Takes away what the catalogue's stored hashes say about the file, because
  /// they no longer describe it.
  ///
  /// Without this the next orientation walk sees bytes that differ from those
  /// hashes and raises the external-change record every scan, so a restore
  /// would be reported as an outside change by the next pass.
  /// </summary>
  private async Task ForgetTheStoredHashesAsync(string filePath, CancellationToken ct)
  {
    // Degrading rather than inventing one: the file is still
    // restored; only the orientation reference is held back.
    if (catalogService is null)
    {
      return;
    }

    // Callers pass CancellationToken.None; any error is logged at debug level and swallowed,
    // because the restore itself has already happened.
    try
    {
      await catalogService.InvalidateFileHashesAsync(filePath, ct).ConfigureAwait(false);
    }
    catch (Exception exception)
    {
      logger?.LogDebug(exception, "Could not clear the stored hashes after restoring {FilePath}", filePath);
    }
  }

  /// <inheritdoc />
  public async Task<ExternalChangeAcceptance> AcceptExternalChangeAsync(string filePath,
    CancellationToken ct = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
    // A missing file gives FileMissing without touching hashes or history.
    if (!StorageAvailabilityHelper.FileExistsSafe(filePath))
    {
      return Acceptance(filePath, ExternalChangeAcceptanceOutcome.FileMissing, false);
    }

    try
    {
      // False only when the hash service exists but returns no hash; every other path through
      // MoveReferenceHashAsync returns true.
      if (!await MoveReferenceHashAsync(filePath, ct).ConfigureAwait(false))
      {
        // Leaving the history alone is the honest answer when there is no
        // reference to move: a baseline around what is on disk now would look
        // like work was done for a file that has none.
        return Acceptance(filePath, ExternalChangeAcceptanceOutcome.NoCatalogReference, false);
      }

      // Extraction happens after the hash move; a null block still yields Accepted, but with
      // BaselineRetaken set to false.
      var block = await blockService.ExtractAsync(filePath, ct).ConfigureAwait(false);
      var captured = false;
      if (block is not null)
      {
        captured = await versionService.CaptureVersionAsync(new FileVersionCaptureRequest
        {
          SourceFilePath = filePath,
          Content = FileVersionContent.MetadataBlocks,
          CaptureReason = FileVersionCaptureReason.ExternalChangeAccepted,
          Payload = block.Payload,
          // The file already has a baseline, so without this the unchanged
          // short-circuit would drop the very row that records acceptance.
          ForceRecapture = true
        }, ct).ConfigureAwait(false) is not null;
      }

      // Outcome is Accepted even when the version service stored nothing; captured alone reports
      // whether a new baseline row exists.
      return Acceptance(filePath, ExternalChangeAcceptanceOutcome.Accepted, captured);
    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception exception)
    {
      logger?.LogWarning(exception, "Could not accept the external change to {FilePath}", filePath);
      return Acceptance(filePath, ExternalChangeAcceptanceOutcome.Failed, false, exception.Message);
    }
  }

  /// <inheritdoc />
  public async Task<ExternalChangeAcceptanceSummary> AcceptExternalChangesAsync(
    IReadOnlyList<string> filePaths, IProgress<ExternalChangeAcceptanceProgress>? progress = null,
    CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(filePaths);
    var accepted = 0;
    var retaken = 0;
    var failed = 0;
    var results = new List<ExternalChangeAcceptance>(filePaths.Count);
    // Files are handled one by one. Failed counts every outcome that is not Accepted, including
    // FileMissing and NoCatalogReference, while retaken is counted separately; for three files
    // progress reports 0/3, 1/3, 2/3 before each file and 3/3 with a null path at the end.
    for (var index = 0; index < filePaths.Count; index++)
    {
      ct.ThrowIfCancellationRequested();
      var filePath = filePaths[index];
      progress?.Report(new ExternalChangeAcceptanceProgress(index, filePaths.Count, filePath));
      var outcome = await AcceptExternalChangeAsync(filePath, ct).ConfigureAwait(false);
      results.Add(outcome);
      if (outcome.Outcome == ExternalChangeAcceptanceOutcome.Accepted)
      {
        accepted++;
      }
      else
      {
        failed++;
      }
      if (outcome.BaselineRetaken)
      {
        retaken++;
      }
    }

    progress?.Report(new ExternalChangeAcceptanceProgress(filePaths.Count, filePaths.Count, null));
    return new ExternalChangeAcceptanceSummary
      { Accepted = accepted, BaselinesRetaken = retaken, Failed = failed, Results = results };
  }

  /// <summary>
  /// Hands the file's stored reference hashes to the bytes it holds now, so the
  /// next scan accepts them as the normal state again.
  /// </summary>
  private async Task<bool> MoveReferenceHashAsync(string filePath, CancellationToken ct)
  {
    if (fileHashService is null)
    {
      // Without a way to compute the hash the catalogue wants there is nothing
      // to move; the change is still accepted.
      return true;
    }

    var contentHash = await fileHashService.ComputeContentHashAsync(filePath, ct).ConfigureAwait(false);
    if (contentHash is null)
    {
      return false;
    }

    // With no catalogue database, or an empty relative path, the hashes are left untouched and the
    // change still counts as moved.
    if (!TryResolveCatalogLocation(filePath, out var databasePath, out var relativePath))
    {
      return true;
    }

    // Clear first, write second: the database enforces one set of hashes per
    // path, and leaving the old set in place after the file index re-reports
    // the new one is what turns one change into one per scan.
    await CatalogFileRowWriter.ClearHashesAsync(databasePath, relativePath, ct).ConfigureAwait(false);
    // Only the content hash is written; the second hash argument is null.
    await CatalogFileRowWriter.WriteHashesAsync(databasePath, relativePath, contentHash, null, ct)
      .ConfigureAwait(false);
    return true;
  }

  /// <summary>
  /// Resolves which database tracks the file, aiming into the enclosing catalog
  /// rather than at the folder where the file itself lives.
  /// </summary>
  private static bool TryResolveCatalogLocation(string filePath, out string databasePath, out string relativePath)
  {
    databasePath = string.Empty;
    relativePath = string.Empty;
    // The full path normalises relative input, and the catalogue root is resolved from the file's
    // folder.
    var folderPath = Path.GetDirectoryName(Path.GetFullPath(filePath));
    if (string.IsNullOrWhiteSpace(folderPath))
    {
      return false;
    }

    var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(folderPath);
    databasePath = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot);
    if (!StorageAvailabilityHelper.FileExistsSafe(databasePath))
    {
      return false;
    }

    // Trimmed and converted to forward slashes to match stored rows: root C:\cat with file
    // C:\cat\trip\a.jpg gives "trip/a.jpg".
    relativePath = Path.GetRelativePath(catalogRoot, Path.GetFullPath(filePath)).Trim().Replace('\\', '/');
    return !string.IsNullOrWhiteSpace(relativePath);
  }

  private static ExternalChangeAcceptance Acceptance(string filePath, ExternalChangeAcceptanceOutcome outcome,
    bool baselineRetaken, string? message = null)
  {
    return new ExternalChangeAcceptance
    {
      FilePath = filePath,
      Outcome = outcome,
      BaselineRetaken = baselineRetaken,
      Message = message
    };
  }

  private static async Task<List<string>> LoadCandidatesAsync(string catalogRoot, string databasePath,
    int batchSize, CancellationToken ct)
  {
    var versionDatabasePath = CatalogStoragePathResolver.ResolveVersionDatabasePath(catalogRoot);
    // Connects to the catalogue database and applies the shared connection setup before querying.
    using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={databasePath}");
    await connection.OpenAsync(ct).ConfigureAwait(false);
    await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

    // One LIKE clause per extension, joined by OR, with parameters such as "%.jpg"; lower() on the
    // path together with lowercased patterns lets "A.JPG" match.
    var extensionFilter = string.Join(" OR ",
      BaselineExtensions.Select((_, index) => $"lower(f.relative_path) LIKE @Ext{index}"));
    var parameters = new Dapper.DynamicParameters();
    parameters.Add("Limit", batchSize);
    for (var index = 0; index < BaselineExtensions.Count; index++)
    {
      parameters.Add($"Ext{index}", $"%{BaselineExtensions[index]}");
    }

    // Without a version database nothing can be excluded, so every matching file up to the limit
    // is returned.
    if (!StorageAvailabilityHelper.FileExistsSafe(versionDatabasePath))
    {
      return (await connection.QueryAsync<string>(new Dapper.CommandDefinition($@"SELECT f.relative_path FROM files f
WHERE ({extensionFilter})
ORDER BY f.relative_path
LIMIT @Limit", parameters, flags: Dapper.CommandFlags.Buffered, cancellationToken: ct))
        .ConfigureAwait(false)).ToList();
    }

    // The version database is attached so the NOT EXISTS check can read file_versions in the same
    // query.
    await connection.ExecuteAsync(new Dapper.CommandDefinition(
      "ATTACH DATABASE @VersionDatabasePath AS versions",
      new { VersionDatabasePath = versionDatabasePath },
      flags: Dapper.CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
    try
    {
      return (await connection.QueryAsync<string>(new Dapper.CommandDefinition($@"SELECT f.relative_path FROM files f
WHERE ({extensionFilter})
  AND NOT EXISTS (
      SELECT 1 FROM versions.file_versions v
      WHERE v.relative_path = f.relative_path
        AND v.version_kind = 'MetadataBlocks')
ORDER BY f.relative_path
LIMIT @Limit", parameters, flags: Dapper.CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false))
        .ToList();
    }
    finally
    {
      // Runs even if the query throws, so the attachment does not stay on the connection.
      await connection.ExecuteAsync("DETACH DATABASE versions").ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Errors while recording the gap are logged and swallowed, so one bookkeeping failure does not
  /// stop a batch.
  /// </summary>
  private async Task RecordUnavailableAsync(string filePath, string reason, CancellationToken ct)
  {
    try
    {
      await versionService.RecordVersionUnavailableAsync(filePath, FileVersionContent.MetadataBlocks,
        reason, ct).ConfigureAwait(false);
    }
    catch (Exception exception)
    {
      logger?.LogDebug(exception, "Could not record that {FilePath} has no metadata baseline", filePath);
    }
  }

  /// <summary>
  /// A single-item plan: both the scope and the catalogue root are the file's folder, the field key
  /// is the baseline's version id, and the new value is its capture time in round-trip "O" format.
  /// </summary>
  private static OperationPlan BuildRestorePlan(string filePath, FileVersionRecord version) => new()
  {
    Kind = RestoreOperationKind,
    Origin = OperationOrigin.User,
    ScopeRoot = Path.GetDirectoryName(filePath),
    Items =
    [
      new OperationItemPlan
      {
        ChangeKind = RestoreOperationKind,
        SourcePath = filePath,
        CatalogRoot = Path.GetDirectoryName(filePath),
        RelativePath = version.RelativePath,
        FieldSection = "Metadata",
        FieldKey = version.VersionId.ToString(),
        NewValue = version.CapturedAtUtc.ToString("O")
      }
    ]
  };

  private static MetadataRestoreResult Result(string filePath, MetadataRestoreOutcome outcome,
    string? message = null) => new() { FilePath = filePath, Outcome = outcome, Message = message };

  private static string PayloadHash(ReadOnlyMemory<byte> payload)
  {
    // Lowercase hex SHA-256 of the payload, always 64 characters, which is the form compared
    // against ContentSha256 above.
    return Convert.ToHexString(SHA256.HashData(payload.Span)).ToLowerInvariant();
  }
}

/*
 * Stores and reads per-file release-validation snapshots in the image_release_validation table of
 * the SQLite database at the given path, and keeps the readiness columns of file_filter_index in
 * step with them. Reads open a connection straight away. Writes run inside
 * SqliteWriteCoordinator.RunSerializedAsync, upsert every snapshot and then refresh the filter
 * index on the same connection, so readiness is recomputed only after all rows are written. Ids
 * and timestamps are bound as text and parsed back through MapRecord.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data.Repositories;

public sealed class ImageReleaseValidationRepository
{
	/// <summary>
	/// Returns at most one snapshot per id, because the ON CONFLICT(file_id) upsert needs file_id
	/// to be unique; ids with no row are simply absent, and result order follows the database, not
	/// fileIds.
	/// </summary>
	public async Task<IReadOnlyList<ImageReleaseValidationRecord>> GetSnapshotsAsync(
		string databasePath,
		IReadOnlyList<Guid> fileIds,
		CancellationToken ct = default)
	{
		// An empty list returns without opening a connection, and Dapper would also have to expand
		// an empty IN list.
		if (fileIds.Count == 0)
		{
			return [];
		}

		await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);
		var rows = await connection.QueryAsync<ValidationRow>(
			"""
			SELECT
			    validation_id AS ValidationId,
			    file_id AS FileId,
			    status_code AS StatusCode,
			    status_text AS StatusText,
			    summary_text AS SummaryText,
			    info_text AS InfoText,
			    validation_profile_code AS ValidationProfileCode,
			    validation_profile_name AS ValidationProfileName,
			    commercial_readiness_code AS CommercialReadinessCode,
			    commercial_readiness_text AS CommercialReadinessText,
			    reasons_json AS ReasonsJson,
			    computed_utc AS ComputedUtc,
			    updated_utc AS UpdatedUtc
			FROM image_release_validation
			WHERE file_id IN @FileIds
			""",
			new
			{
				FileIds = fileIds.Select(id => id.ToString()).ToArray(),
			});

		return rows.Select(MapRecord).ToList();
	}

	/// <summary>
	/// Returns null when the file has no snapshot; QuerySingleOrDefaultAsync throws if more than
	/// one row matches.
	/// </summary>
	public async Task<ImageReleaseValidationRecord?> GetSnapshotAsync(
		string databasePath,
		Guid fileId,
		CancellationToken ct = default)
	{
		await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);
		var row = await connection.QuerySingleOrDefaultAsync<ValidationRow>(
			"""
			SELECT
			    validation_id AS ValidationId,
			    file_id AS FileId,
			    status_code AS StatusCode,
			    status_text AS StatusText,
			    summary_text AS SummaryText,
			    info_text AS InfoText,
			    validation_profile_code AS ValidationProfileCode,
			    validation_profile_name AS ValidationProfileName,
			    commercial_readiness_code AS CommercialReadinessCode,
			    commercial_readiness_text AS CommercialReadinessText,
			    reasons_json AS ReasonsJson,
			    computed_utc AS ComputedUtc,
			    updated_utc AS UpdatedUtc
			FROM image_release_validation
			WHERE file_id = @FileId
			""",
			new
			{
				FileId = fileId.ToString(),
			});

		return row is null ? null : MapRecord(row);
	}

	public async Task UpsertSnapshotsAsync(
		string databasePath,
		IReadOnlyList<ImageReleaseValidationRecord> snapshots,
		CancellationToken ct = default)
	{
		// Nothing to write, so the serialized write slot is not taken and the filter index is left
		// untouched.
		if (snapshots.Count == 0)
		{
			return;
		}

		await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async writeCt =>
		{
			await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
			foreach (var snapshot in snapshots)
			{
				// Statements run one per snapshot on the shared connection; when a file already
				// has a row, its validation_id is kept and every other column is overwritten from
				// the new snapshot.
				await connection.ExecuteAsync(
					"""
					INSERT INTO image_release_validation (
					    validation_id, file_id, status_code, status_text, summary_text,
					    info_text, validation_profile_code, validation_profile_name,
					    commercial_readiness_code, commercial_readiness_text,
					    reasons_json, computed_utc, updated_utc)
					VALUES (
					    @ValidationId, @FileId, @StatusCode, @StatusText, @SummaryText,
					    @InfoText, @ValidationProfileCode, @ValidationProfileName,
					    @CommercialReadinessCode, @CommercialReadinessText,
					    @ReasonsJson, @ComputedUtc, @UpdatedUtc)
					ON CONFLICT(file_id) DO UPDATE SET
					    status_code = excluded.status_code,
					    status_text = excluded.status_text,
					    summary_text = excluded.summary_text,
					    info_text = excluded.info_text,
					    validation_profile_code = excluded.validation_profile_code,
					    validation_profile_name = excluded.validation_profile_name,
					    commercial_readiness_code = excluded.commercial_readiness_code,
					    commercial_readiness_text = excluded.commercial_readiness_text,
					    reasons_json = excluded.reasons_json,
					    computed_utc = excluded.computed_utc,
					    updated_utc = excluded.updated_utc
					""",
					new
					{
						ValidationId = snapshot.ValidationId.ToString(),
						FileId = snapshot.FileId.ToString(),
						snapshot.StatusCode,
						snapshot.StatusText,
						snapshot.SummaryText,
						snapshot.InfoText,
						snapshot.ValidationProfileCode,
						snapshot.ValidationProfileName,
						snapshot.CommercialReadinessCode,
						snapshot.CommercialReadinessText,
						snapshot.ReasonsJson,
						ComputedUtc = snapshot.ComputedUtc.ToString("O"),
						UpdatedUtc = snapshot.UpdatedUtc.ToString("O"),
					}).ConfigureAwait(false);
			}

			// Runs after the loop so the subqueries see the new codes; Distinct stops a file
			// listed twice from being sent twice, and one UtcNow stamps every touched index row.
			await UpdateFilterSubmissionReadinessAsync(
				connection,
				snapshots.Select(static snapshot => snapshot.FileId.ToString()).Distinct().ToArray(),
				DateTime.UtcNow,
				writeCt).ConfigureAwait(false);
		}, ct);
	}

	/// <summary>
	/// Copies each file's commercial_readiness_code into both submission_readiness and
	/// source_readiness_code of the file_filter_index rows matched through files.relative_path.
	/// When the path has no validation row, the LEFT JOIN yields NULL and COALESCE stores
	/// 'not_ready'; a file with code X gets X in both columns. Index rows for paths not linked to
	/// the given file ids are not changed.
	/// </summary>
	private static async Task UpdateFilterSubmissionReadinessAsync(
		SqliteConnection connection,
		IReadOnlyList<string> fileIds,
		DateTime updatedUtc,
		CancellationToken ct)
	{
		if (fileIds.Count == 0)
		{
			return;
		}

		await connection.ExecuteAsync(new CommandDefinition(
			"""
			UPDATE file_filter_index
			SET submission_readiness = COALESCE((
			        SELECT v.commercial_readiness_code
			        FROM files f
			        LEFT JOIN image_release_validation v ON v.file_id = f.file_id
			        WHERE f.relative_path = file_filter_index.relative_path
			    ), 'not_ready'),
			    source_readiness_code = COALESCE((
			        SELECT v.commercial_readiness_code
			        FROM files f
			        LEFT JOIN image_release_validation v ON v.file_id = f.file_id
			        WHERE f.relative_path = file_filter_index.relative_path
			    ), 'not_ready'),
			    updated_utc = @UpdatedUtc
			WHERE relative_path IN (
			    SELECT relative_path
			    FROM files
			    WHERE file_id IN @FileIds
			)
			""",
			new
			{
				FileIds = fileIds,
				UpdatedUtc = updatedUtc.ToString("O"),
			},
			cancellationToken: ct)).ConfigureAwait(false);
	}

	/// <summary>
	/// Guid.Parse throws on text that is not a Guid. DateTime.Parse turns a Z-suffixed value into
	/// local time, and ToUniversalTime converts it back, so records come out in UTC.
	/// </summary>
	private static ImageReleaseValidationRecord MapRecord(ValidationRow row)
	{
		return new ImageReleaseValidationRecord
		{
			ValidationId = Guid.Parse(row.ValidationId),
			FileId = Guid.Parse(row.FileId),
			StatusCode = row.StatusCode,
			StatusText = row.StatusText,
			SummaryText = row.SummaryText,
			InfoText = row.InfoText,
			ValidationProfileCode = row.ValidationProfileCode,
			ValidationProfileName = row.ValidationProfileName,
			CommercialReadinessCode = row.CommercialReadinessCode,
			CommercialReadinessText = row.CommercialReadinessText,
			ReasonsJson = row.ReasonsJson,
			ComputedUtc = DateTime.Parse(row.ComputedUtc).ToUniversalTime(),
			UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
		};
	}

	/// <summary>
	/// Carries raw column text; the AS aliases in both SELECTs match these property names so Dapper
	/// can fill them.
	/// </summary>
	private sealed class ValidationRow
	{
		public required string ValidationId { get; init; }
		public required string FileId { get; init; }
		public required string StatusCode { get; init; }
		public required string StatusText { get; init; }
		public required string SummaryText { get; init; }
		public required string InfoText { get; init; }
		public required string ValidationProfileCode { get; init; }
		public required string ValidationProfileName { get; init; }
		public required string CommercialReadinessCode { get; init; }
		public required string CommercialReadinessText { get; init; }
		public required string ReasonsJson { get; init; }
		public required string ComputedUtc { get; init; }
		public required string UpdatedUtc { get; init; }
	}
}

/*
 * Keeps one stock status per file and stock platform in the image_stock_states table of the SQLite
 * database at the given path. Each method opens its own connection through SqliteWriteCoordinator;
 * upserts and deletes run inside RunSerializedAsync, while reads do not. Ids are stored as Guid
 * text and timestamps as "O" round-trip text, and Map parses both back into ImageStockStateRecord.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories;

public sealed class ImageStockStateRepository
{
	/// <summary>
	/// Returns one row per platform known for the file, newest first; the sort compares stored
	/// text, which follows time order for "O" UTC strings.
	/// </summary>
	public async Task<IReadOnlyList<ImageStockStateRecord>> GetStatesAsync(
		string databasePath,
		Guid fileId,
		CancellationToken ct = default)
	{
		await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);
		var rows = await connection.QueryAsync<ImageStockStateRow>(
			"""
			SELECT
			    image_stock_state_id AS ImageStockStateId,
			    file_id AS FileId,
			    stock_platform_id AS StockPlatformId,
			    status_code AS StatusCode,
			    created_utc AS CreatedUtc,
			    updated_utc AS UpdatedUtc
			FROM image_stock_states
			WHERE file_id = @FileId
			ORDER BY updated_utc DESC
			""",
			new { FileId = fileId.ToString() });

		return rows.Select(Map).ToList();
	}

	/// <summary>
	/// Rows for all requested files come back in one list sorted only by updated_utc, so callers
	/// grouping by file must do it themselves.
	/// </summary>
	public async Task<IReadOnlyList<ImageStockStateRecord>> GetStatesBatchAsync(
		string databasePath,
		IReadOnlyList<Guid> fileIds,
		CancellationToken ct = default)
	{
		// An empty id list returns at once without touching the database.
		if (fileIds.Count == 0)
		{
			return [];
		}

		await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct);
		var rows = await connection.QueryAsync<ImageStockStateRow>(
			"""
			SELECT
			    image_stock_state_id AS ImageStockStateId,
			    file_id AS FileId,
			    stock_platform_id AS StockPlatformId,
			    status_code AS StatusCode,
			    created_utc AS CreatedUtc,
			    updated_utc AS UpdatedUtc
			FROM image_stock_states
			WHERE file_id IN @FileIds
			ORDER BY updated_utc DESC
			""",
			new { FileIds = fileIds.Select(id => id.ToString()).ToArray() });

		return rows.Select(Map).ToList();
	}

	public async Task UpsertAsync(
		string databasePath,
		ImageStockStateRecord record,
		CancellationToken ct = default)
	{
		await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async writeCt =>
		{
			await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
			// The (file_id, stock_platform_id) pair is the conflict key; on a repeat only
			// status_code and updated_utc change, so the first image_stock_state_id and
			// created_utc stay.
			await connection.ExecuteAsync(
				"""
				INSERT INTO image_stock_states (
				    image_stock_state_id, file_id, stock_platform_id, status_code, created_utc, updated_utc)
				VALUES (
				    @ImageStockStateId, @FileId, @StockPlatformId, @StatusCode, @CreatedUtc, @UpdatedUtc)
				ON CONFLICT(file_id, stock_platform_id) DO UPDATE SET
				    status_code = excluded.status_code,
				    updated_utc = excluded.updated_utc
				""",
				new
				{
					ImageStockStateId = record.ImageStockStateId.ToString(),
					FileId = record.FileId.ToString(),
					StockPlatformId = record.StockPlatformId.ToString(),
					record.StatusCode,
					CreatedUtc = record.CreatedUtc.ToString("O"),
					UpdatedUtc = record.UpdatedUtc.ToString("O"),
				});
		}, ct);
	}

	public async Task DeleteAsync(
		string databasePath,
		Guid fileId,
		Guid stockPlatformId,
		CancellationToken ct = default)
	{
		await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async writeCt =>
		{
			await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
			// Deleting a pair that has no row affects nothing and raises no error.
			await connection.ExecuteAsync(
				"""
				DELETE FROM image_stock_states
				WHERE file_id = @FileId
				  AND stock_platform_id = @StockPlatformId
				""",
				new
				{
					FileId = fileId.ToString(),
					StockPlatformId = stockPlatformId.ToString(),
				});
		}, ct);
	}

	public async Task DeleteByStockPlatformAsync(
		string databasePath,
		Guid stockPlatformId,
		CancellationToken ct = default)
	{
		await SqliteWriteCoordinator.RunSerializedAsync(databasePath, async writeCt =>
		{
			await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt);
			// Removes that platform's state for every file in one statement.
			await connection.ExecuteAsync(
				"""
				DELETE FROM image_stock_states
				WHERE stock_platform_id = @StockPlatformId
				""",
				new { StockPlatformId = stockPlatformId.ToString() });
		}, ct);
	}

	/// <summary>
	/// Guid.Parse throws on malformed id text; the Z in "O" UTC text lets Parse and ToUniversalTime
	/// restore UTC times.
	/// </summary>
	private static ImageStockStateRecord Map(ImageStockStateRow row)
	{
		return new ImageStockStateRecord
		{
			ImageStockStateId = Guid.Parse(row.ImageStockStateId),
			FileId = Guid.Parse(row.FileId),
			StockPlatformId = Guid.Parse(row.StockPlatformId),
			StatusCode = row.StatusCode,
			CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
			UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
		};
	}

	/// <summary>
	/// Holds raw column text; the property names match the SELECT aliases so Dapper can fill them.
	/// </summary>
	private sealed class ImageStockStateRow
	{
		public required string ImageStockStateId { get; init; }
		public required string FileId { get; init; }
		public required string StockPlatformId { get; init; }
		public required string StatusCode { get; init; }
		public required string CreatedUtc { get; init; }
		public required string UpdatedUtc { get; init; }
	}
}

using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Services;

/// <summary>
/// The user's stock platforms in the per-user settings database (stock_platforms). Every write
/// goes through SqliteWriteCoordinator.RunSerializedAsync; reads open their own connection.
/// </summary>
public sealed class StockPlatformRepository
{
    private readonly string _databasePath;

    public StockPlatformRepository(string databasePath)
    {
        _databasePath = databasePath;
    }

    public async Task<IReadOnlyList<StockPlatformRecord>> GetStockPlatformsAsync(bool includeDeleted = false, CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        var rows = await connection.QueryAsync<StockPlatformRow>(new CommandDefinition("""
SELECT
    stock_platform_id AS StockPlatformId,
    display_name AS DisplayName,
    public_portfolio_url AS PublicPortfolioUrl,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc,
    is_deleted AS IsDeleted,
    deleted_utc AS DeletedUtc
FROM stock_platforms
WHERE @IncludeDeleted = 1 OR is_deleted = 0
ORDER BY display_name COLLATE NOCASE ASC
""", new { IncludeDeleted = includeDeleted ? 1 : 0 }, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Inserts the platform or updates it by stock_platform_id; the first stored created_utc is kept.
    /// </summary>
    public async Task UpsertAsync(StockPlatformRecord platform, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO stock_platforms (
    stock_platform_id, display_name, public_portfolio_url, created_utc, updated_utc, is_deleted, deleted_utc)
VALUES (
    @StockPlatformId, @DisplayName, @PublicPortfolioUrl, @CreatedUtc, @UpdatedUtc, @IsDeleted, @DeletedUtc)
ON CONFLICT(stock_platform_id) DO UPDATE SET
    display_name = excluded.display_name,
    public_portfolio_url = excluded.public_portfolio_url,
    updated_utc = excluded.updated_utc,
    is_deleted = excluded.is_deleted,
    deleted_utc = excluded.deleted_utc
""", new
            {
                StockPlatformId = platform.StockPlatformId.ToString(),
                platform.DisplayName,
                platform.PublicPortfolioUrl,
                CreatedUtc = platform.CreatedUtc.ToString("O"),
                UpdatedUtc = platform.UpdatedUtc.ToString("O"),
                IsDeleted = platform.IsDeleted ? 1 : 0,
                DeletedUtc = platform.DeletedUtc?.ToString("O")
            }, cancellationToken: writeCt));
        }, ct);
    }

    public async Task SoftDeleteAsync(Guid stockPlatformId, CancellationToken ct = default)
    {
        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
            var now = DateTime.UtcNow.ToString("O");
            await connection.ExecuteAsync(new CommandDefinition("""
UPDATE stock_platforms
SET is_deleted = 1,
    deleted_utc = @DeletedUtc,
    updated_utc = @DeletedUtc
WHERE stock_platform_id = @StockPlatformId
""", new { StockPlatformId = stockPlatformId.ToString(), DeletedUtc = now }, cancellationToken: writeCt));
        }, ct);
    }

    private static StockPlatformRecord Map(StockPlatformRow row) => new()
    {
        StockPlatformId = Guid.Parse(row.StockPlatformId),
        DisplayName = row.DisplayName,
        PublicPortfolioUrl = row.PublicPortfolioUrl,
        CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
        UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
        IsDeleted = row.IsDeleted != 0,
        DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc) ? null : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
    };

    private sealed class StockPlatformRow
    {
        public string StockPlatformId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? PublicPortfolioUrl { get; set; }
        public string CreatedUtc { get; set; } = string.Empty;
        public string UpdatedUtc { get; set; } = string.Empty;
        public long IsDeleted { get; set; }
        public string? DeletedUtc { get; set; }
    }
}

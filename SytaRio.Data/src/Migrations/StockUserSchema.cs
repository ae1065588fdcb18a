/*
 * Defines the stock platform list, with soft deletion through is_deleted and deleted_utc.
 */
namespace SytaRio.Data.Migrations;

public static class StockUserSchema
{
	/// <summary>
	/// The NOCASE unique index also covers soft-deleted rows, so a deleted platform's name cannot
	/// be reused, even in a different letter case.
	/// </summary>
	public const string CreateStockPlatformsTable = """
CREATE TABLE IF NOT EXISTS stock_platforms (
    stock_platform_id TEXT PRIMARY KEY,
    display_name TEXT NOT NULL,
    public_portfolio_url TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    deleted_utc TEXT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_stock_platforms_display_name_unique ON stock_platforms(display_name COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_stock_platforms_is_deleted ON stock_platforms(is_deleted);
""";
}

/*
 * Holds a status code for each file on each stock platform.
 */
namespace SytaRio.Data.Migrations;

public static class StockCatalogSchema
{
	/// <summary>
	/// UNIQUE allows at most one row per file and platform; when SQLite foreign key enforcement is
	/// on, deleting a files row also deletes its states.
	/// </summary>
	public const string CreateImageStockStatesTable = """
CREATE TABLE IF NOT EXISTS image_stock_states (
    image_stock_state_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL,
    stock_platform_id TEXT NOT NULL,
    status_code TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    UNIQUE(file_id, stock_platform_id),
    FOREIGN KEY (file_id) REFERENCES files(file_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_image_stock_states_file_id ON image_stock_states(file_id);
CREATE INDEX IF NOT EXISTS idx_image_stock_states_stock_platform_id ON image_stock_states(stock_platform_id);
""";
}

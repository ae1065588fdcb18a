/*
 * Names the central database file and defines its registry of catalogs.
 */
namespace SytaRio.Data.Migrations;

public static class CentralSchema
{
    public const string FileName = "central.db";

    /// <summary>
    /// Path is UNIQUE, so one catalog location registers only once, under one Id.
    /// </summary>
    public const string CreateCatalogsTable = """
CREATE TABLE IF NOT EXISTS Catalogs (
    Id TEXT PRIMARY KEY,
    Name TEXT NOT NULL,
    Path TEXT NOT NULL UNIQUE,
    CreatedAt TEXT NOT NULL,
    LastAccessedAt TEXT NOT NULL,
    ImageCount INTEGER NOT NULL DEFAULT 0,
    TotalSizeBytes INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_catalogs_path ON Catalogs(Path);
""";
}

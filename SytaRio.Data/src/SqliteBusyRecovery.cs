using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

internal static class SqliteBusyRecovery
{
    private const int SqliteBusy = 5;
    private const int SqliteLocked = 6;

    /// <summary>True when another connection held the database or table (SQLITE_BUSY / SQLITE_LOCKED).</summary>
    public static bool IsBusyOrLocked(SqliteException exception)
        => exception.SqliteErrorCode is SqliteBusy or SqliteLocked;
}

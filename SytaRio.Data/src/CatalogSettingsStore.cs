/*
 * Keeps application settings as text rows in a catalog_settings table inside the SQLite catalog
 * file, one row per key. Typed getters read a raw string through GetAsync and map a missing or
 * unparsable value to a default. Typed setters format the value as text and write it through
 * SetAsync. Reads open their own connection and swallow every failure except cancellation. Writes
 * and deletes go through SqliteWriteCoordinator.RunSerializedAsync for the database path and let
 * errors reach the caller.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data;

/// <summary>
/// Reads and writes key/value application settings inside the SQLite catalog database.
/// </summary>
public static class CatalogSettingsStore
{
   /// <summary>Setting key for whether edit versioning is enabled.</summary>
   public const string VersioningEnabledKey = "versioning_enabled";

   /// <summary>Key prefix for per-file full-file version overrides.</summary>
   public const string FullFileVersionsKeyPrefix = "full_file_versions:";

   /// <summary>Setting key for on-disk undo/rewind budget in bytes.</summary>
   public const string UndoHistoryBytesKey = "undo_history_bytes";

   /// <summary>
   /// 2 × 1024³ = 2,147,483,648 bytes, used whenever no positive budget is stored.
   /// </summary>
   public const long DefaultUndoHistoryBytes = 2L * 1024 * 1024 * 1024; // 2 GiB

   /// <summary>Setting key for how sidecar and sibling file conflicts are handled.</summary>
   public const string SidecarResolutionModeKey = "sidecar_resolution_mode";

   public static async Task<long> GetUndoHistoryBytesAsync(
      string catalogDatabasePath,
      CancellationToken ct = default)
   {
      var raw = await GetAsync(catalogDatabasePath, UndoHistoryBytesKey, ct).ConfigureAwait(false);
      // A missing row, a failed read (null), non-numeric text, or a value of zero or less all fall
      // back to DefaultUndoHistoryBytes; a stored "0" therefore reads back as 2,147,483,648.
      return long.TryParse(raw, out var value) && value > 0 ? value : DefaultUndoHistoryBytes;
   }

   public static Task SetUndoHistoryBytesAsync(
      string catalogDatabasePath,
      long bytes,
      CancellationToken ct = default)
   {
      // The number is stored as text with no range check, so a zero or negative budget is written
      // but later read back as the default.
      return SetAsync(catalogDatabasePath, UndoHistoryBytesKey, bytes.ToString(), ct);
   }

   public static async Task<SidecarResolutionMode> GetSidecarResolutionModeAsync(
      string catalogDatabasePath,
      CancellationToken ct = default)
   {
      var raw = await GetAsync(catalogDatabasePath, SidecarResolutionModeKey, ct).ConfigureAwait(false);
      // Parsing ignores case and falls back to SuppressPairing when the row is missing or the read
      // failed.
      return Enum.TryParse<SidecarResolutionMode>(raw, ignoreCase: true, out var value)
         ? value
         : SidecarResolutionMode.SuppressPairing;
   }

   public static Task SetSidecarResolutionModeAsync(
      string catalogDatabasePath,
      SidecarResolutionMode mode,
      CancellationToken ct = default)
   {
      // Stores the enum member name, which GetSidecarResolutionModeAsync parses back.
      return SetAsync(catalogDatabasePath, SidecarResolutionModeKey, mode.ToString(), ct);
   }

   public static async Task<bool> GetVersioningEnabledAsync(
      string catalogDatabasePath,
      CancellationToken ct = default)
   {
      var raw = await GetAsync(catalogDatabasePath, VersioningEnabledKey, ct).ConfigureAwait(false);
      // Only the exact string "1" counts as enabled; a missing row, "0", "true" or a failed read
      // all give false.
      return string.Equals(raw, "1", StringComparison.Ordinal);
   }

   public static async Task SetVersioningEnabledAsync(
      string catalogDatabasePath,
      bool enabled,
      CancellationToken ct = default)
   {
      await SetAsync(
            catalogDatabasePath,
            VersioningEnabledKey,
            enabled ? "1" : "0",
            ct)
         .ConfigureAwait(false);
   }

   public static async Task<string?> GetAsync(
      string catalogDatabasePath,
      string key,
      CancellationToken ct = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(catalogDatabasePath);
      // A missing database file yields null before any connection is opened, so reading a setting
      // never creates the file.
      if (!StorageAvailabilityHelper.FileExistsSafe(catalogDatabasePath))
      {
         return null;
      }

      try
      {
         // Reads use a fresh connection outside the serialized write path, configured by
         // SqliteWriteCoordinator before the query runs.
         using var connection = new SqliteConnection($"Data Source={catalogDatabasePath}");
         await connection.OpenAsync(ct).ConfigureAwait(false);
         await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
         // The table is created here too, so reading from a catalog that has never stored a
         // setting returns null instead of failing on a missing table.
         await EnsureTableAsync(connection, ct).ConfigureAwait(false);
         return await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
               """
               SELECT setting_value FROM catalog_settings WHERE setting_key = @Key
               """,
               new { Key = key },
               flags: CommandFlags.NoCache,
               cancellationToken: ct))
            .ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
         // Cancellation is rethrown so callers can stop; every other error becomes null, which the
         // typed getters turn into their defaults.
         throw;
      }
      catch (Exception)
      {
         return null;
      }
   }

   /// <summary>Returns all setting keys and values that start with the given prefix.</summary>
   public static async Task<Dictionary<string, string>> GetByPrefixAsync(
      string catalogDatabasePath,
      string prefix,
      CancellationToken ct = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(catalogDatabasePath);
      // Because the comparer ignores case, keys that differ only in case end up as a single entry.
      var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (!StorageAvailabilityHelper.FileExistsSafe(catalogDatabasePath))
      {
         return result;
      }

      try
      {
         using var connection = new SqliteConnection($"Data Source={catalogDatabasePath}");
         await connection.OpenAsync(ct).ConfigureAwait(false);
         await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
         await EnsureTableAsync(connection, ct).ConfigureAwait(false);
         // Buffered, so every row is read into memory before the connection is disposed.
         var rows = await connection.QueryAsync<(string Key, string? Value)>(new CommandDefinition(
               """
               SELECT setting_key AS Key, setting_value AS Value FROM catalog_settings WHERE setting_key LIKE @Prefix
               """,
               new { Prefix = prefix + "%" },
               flags: CommandFlags.Buffered | CommandFlags.NoCache,
               cancellationToken: ct))
            .ConfigureAwait(false);
         foreach (var row in rows)
         {
            // Rows whose value is NULL are left out of the result.
            if (row.Value is not null)
               result[row.Key] = row.Value;
         }
      }
      catch (OperationCanceledException)
      {
         throw;
      }
      catch (Exception)
      {
         // ignore
      }

      // On a missing file or a swallowed error this is empty, or holds only the rows added before
      // the failure.
      return result;
   }

   /// <summary>Deletes a setting by key.</summary>
   public static async Task RemoveAsync(
      string catalogDatabasePath,
      string key,
      CancellationToken ct = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(catalogDatabasePath);
      // The delete runs inside the per-path serialized writer, so it queues behind other writes to
      // the same catalog; unlike reads, its errors reach the caller.
      await SqliteWriteCoordinator.RunSerializedAsync(
            catalogDatabasePath,
            async writeCt =>
            {
               var connection = await SqliteWriteCoordinator
                  .OpenConfiguredConnectionAsync(catalogDatabasePath, writeCt)
                  .ConfigureAwait(false);
               try
               {
                  await EnsureTableAsync(connection, writeCt).ConfigureAwait(false);
                  await connection.ExecuteAsync(new CommandDefinition(
                        "DELETE FROM catalog_settings WHERE setting_key = @Key",
                        new { Key = key },
                        flags: CommandFlags.NoCache,
                        cancellationToken: writeCt))
                     .ConfigureAwait(false);
               }
               finally
               {
                  // Disposed in finally so the connection is released even when the statement
                  // throws.
                  await connection.DisposeAsync();
               }
            },
            ct)
         .ConfigureAwait(false);
   }

   /// <summary>
   /// Inserts the key or overwrites its existing value, because setting_key is the primary key.
   /// </summary>
   public static async Task SetAsync(
      string catalogDatabasePath,
      string key,
      string value,
      CancellationToken ct = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(catalogDatabasePath);
      await SqliteWriteCoordinator.RunSerializedAsync(
            catalogDatabasePath,
            async writeCt =>
            {
               var connection = await SqliteWriteCoordinator
                  .OpenConfiguredConnectionAsync(catalogDatabasePath, writeCt)
                  .ConfigureAwait(false);
               try
               {
                  await EnsureTableAsync(connection, writeCt).ConfigureAwait(false);
                  await connection.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT OR REPLACE INTO catalog_settings (setting_key, setting_value) VALUES (@Key, @Value)
                        """,
                        new { Key = key, Value = value },
                        flags: CommandFlags.NoCache,
                        cancellationToken: writeCt))
                     .ConfigureAwait(false);
               }
               finally
               {
                  await connection.DisposeAsync();
               }
            },
            ct)
         .ConfigureAwait(false);
   }

   /// <summary>
   /// Runs an idempotent CREATE TABLE IF NOT EXISTS on every read and write, so no separate setup
   /// step has to come first. The PRIMARY KEY on setting_key is what makes SetAsync's INSERT OR
   /// REPLACE behave as an upsert.
   /// </summary>
   private static async Task EnsureTableAsync(SqliteConnection connection, CancellationToken ct)
   {
      await connection.ExecuteAsync(new CommandDefinition(
            """
            CREATE TABLE IF NOT EXISTS catalog_settings (
                setting_key TEXT PRIMARY KEY,
                setting_value TEXT
            );
            """,
            flags: CommandFlags.NoCache,
            cancellationToken: ct))
         .ConfigureAwait(false);
   }
}

/*
 * Persists byte payloads in a SQLite file under the user data path, keyed by a version string and
 * an integer ordinal, with ordinal -1 holding an archive's listing or a rejection marker. Each
 * public call opens its own unpooled connection, and the first successful open per instance
 * creates the schema, whose triggers keep one usage row equal to the summed payload length. Write
 * inserts, then evicts the oldest-touched rows in batches until usage fits the capacity, while
 * Read refreshes touch times at most hourly. Storage errors are logged and become misses or
 * no-ops.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Archives;

/// <summary>
/// A size-bounded SQLite store for archive listings and other artifacts,
/// keyed by archive version and ordinal. Least recently touched artifacts
/// are evicted first.
/// </summary>
internal sealed class ArchiveBrowserCache
{
    /// <summary>
    /// Ordinal of the listing slot, which ReadListing and Reject also use for rejection markers.
    /// </summary>
    internal const int ListingOrdinal = -1;
    /// <summary>
    /// Per-artifact ceiling of 32 MiB; Write skips larger payloads, and the service's bounded
    /// stream stops serializing at this size.
    /// </summary>
    internal const int MaxArtifactBytes = 33554432;

    /// <summary>
    /// Marker payloads stored in the listing slot in place of JSON; ReadListing compares them byte
    /// for byte.
    /// </summary>
    private static readonly byte[] NotArchive = "not-an-archive"u8.ToArray();
    private static readonly byte[] Damaged = "damaged-archive"u8.ToArray();

    private readonly ILogger _logger;
    private readonly long _capacity;
    private readonly string _directory;
    private readonly object _schemaLock = new();
    /// <summary>
    /// Set once the schema script has succeeded on a connection of this instance, guarded by
    /// _schemaLock so concurrent opens do not race on it.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// The default capacity is 256 MiB of payload bytes, as counted by the usage row.
    /// </summary>
    public ArchiveBrowserCache(string userDataPath, ILogger logger, long capacity = 268435456L)
    {
        _logger = logger;
        _capacity = capacity;
        _directory = Path.Combine(userDataPath, "ArchiveBrowser");
    }

    public byte[]? Read(string version, int ordinal)
    {
        try
        {
            using var connection = Open();
            var key = new { version, ordinal };
            var payload = connection.ExecuteScalar<byte[]>(
                "SELECT payload FROM artifacts WHERE version=@version AND ordinal=@ordinal", key);
            // The touch time drives eviction order; updating it only when it is over an hour old
            // keeps frequent reads from writing every time, at the cost of hour-level recency.
            if (payload is not null)
                connection.Execute("""
                    UPDATE artifacts SET touched=unixepoch() WHERE version=@version AND ordinal=@ordinal
                    AND touched < unixepoch()-3600
                    """, key);
            return payload;
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            _logger.LogDebug(ex, "Could not read the archive browser cache.");
            return null;
        }
    }

    public byte[]? ReadListing(string version)
    {
        var payload = Read(version, ListingOrdinal);
        // A null payload gives an empty span, so a miss falls through and returns null instead of
        // matching a marker.
        if (payload.AsSpan().SequenceEqual(NotArchive))
            throw new ArchiveNotSupportedException(ArchiveUnsupportedReason.NotArchive, null);
        if (payload.AsSpan().SequenceEqual(Damaged))
            throw new ArchiveNotSupportedException(ArchiveUnsupportedReason.Damaged, null);
        return payload;
    }

    public void Reject(string version, ArchiveNotSupportedException error)
    {
        // Only invalid-archive reasons are remembered, and discarding the version first drops
        // every artifact already stored under the same archive identity.
        if (error.IsInvalidArchive)
            Write(version, ListingOrdinal,
                error.Reason == ArchiveUnsupportedReason.NotArchive ? NotArchive : Damaged,
                discardVersion: true);
    }

    public void Write(string version, int ordinal, byte[] payload, bool discardVersion = false)
    {
        // With the default capacity the limit is min(268435456, 33554432) = 32 MiB, so a 40 MiB
        // payload is silently not stored.
        if (payload.Length > Math.Min(_capacity, MaxArtifactBytes))
            return;
        try
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // The delete and the insert share one transaction, so no reader sees the version
            // emptied without its new listing slot.
            if (discardVersion)
                connection.Execute("DELETE FROM artifacts WHERE version=@version",
                    new { version }, transaction);
            // INSERT OR IGNORE keeps an existing row for the same key unchanged, including its
            // touch time, and the usage trigger does not fire.
            connection.Execute("""
                INSERT OR IGNORE INTO artifacts(version, ordinal, payload, touched)
                VALUES(@version, @ordinal, @payload, unixepoch())
                """, new { version, ordinal, payload }, transaction);
            // Each pass removes up to 32 least recently touched rows other than the one just
            // written, then rechecks the trigger-maintained total inside the same transaction.
            while (connection.ExecuteScalar<long>("SELECT bytes FROM usage", transaction: transaction) > _capacity)
                connection.Execute("""
                    DELETE FROM artifacts WHERE rowid IN
                        (SELECT rowid FROM artifacts WHERE version<>@version OR ordinal<>@ordinal
                         ORDER BY touched, rowid LIMIT 32)
                    """, new { version, ordinal }, transaction);
            transaction.Commit();
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            _logger.LogDebug(ex, "Could not store an archive browser artifact.");
        }
    }

    private SqliteConnection Open()
    {
        Directory.CreateDirectory(_directory);
        // With pooling off, each call opens and releases its own file handle; a DefaultTimeout of
        // 2 seconds bounds how long a command waits on a locked database.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_directory, "cache-v1.sqlite"),
            Pooling = false,
            DefaultTimeout = 2,
        }.ToString());
        try
        {
            connection.Open();
            lock (_schemaLock)
            {
                // The flag is set only after the script succeeds, so a failure leaves the next
                // Open to retry, and the IF NOT EXISTS clauses make reruns harmless.
                if (!_initialized)
                {
                    // WAL lets readers proceed alongside a writer; the triggers add and subtract
                    // payload lengths so usage tracks stored bytes without scanning the table.
                    connection.Execute("""
                        PRAGMA journal_mode=WAL;
                        CREATE TABLE IF NOT EXISTS artifacts(
                            version TEXT NOT NULL, ordinal INTEGER NOT NULL, payload BLOB NOT NULL,
                            touched INTEGER NOT NULL, UNIQUE(version,ordinal));
                        CREATE INDEX IF NOT EXISTS by_access ON artifacts(touched);
                        CREATE TABLE IF NOT EXISTS usage(id INTEGER PRIMARY KEY, bytes INTEGER NOT NULL);
                        INSERT OR IGNORE INTO usage VALUES(1,0);
                        CREATE TRIGGER IF NOT EXISTS added AFTER INSERT ON artifacts
                        BEGIN UPDATE usage SET bytes=bytes+length(new.payload) WHERE id=1; END;
                        CREATE TRIGGER IF NOT EXISTS evicted AFTER DELETE ON artifacts
                        BEGIN UPDATE usage SET bytes=bytes-length(old.payload) WHERE id=1; END;
                        """);
                    _initialized = true;
                }
            }
            return connection;
        }
        catch
        {
            // The connection is disposed on any failure and the exception rethrown, so Read and
            // Write can filter it as a storage failure.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only these exception types are swallowed by Read and Write; anything else propagates to the
    /// caller.
    /// </summary>
    private static bool IsStorageFailure(Exception ex) =>
        ex is SqliteException or IOException or UnauthorizedAccessException;
}

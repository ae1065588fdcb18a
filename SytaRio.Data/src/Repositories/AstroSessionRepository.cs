/*
 * Stores astro sessions, their frames and the user's merge decisions in three SQLite tables, using
 * Dapper over connections opened by SqliteWriteCoordinator. Each public method normalizes the
 * database path with Path.GetFullPath and calls EnsureTablesAsync before its first query, so any
 * of them can be the first to touch a new file. Every write runs inside
 * SqliteWriteCoordinator.RunSerializedAsync, and the writes made of several statements use one
 * transaction that commits only at the end. Enums and timestamps are stored as text, and the
 * private row classes plus the two Map overloads turn raw columns back into model objects, falling
 * back to defaults when a value does not parse.
 */
using System.Globalization;
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data.Repositories;

/// <summary>
/// Persistence for astro sessions and their frames.
/// </summary>
public sealed class AstroSessionRepository
{
    /// <summary>
    /// Replaces the stored sessions for <paramref name="databasePath"/> and returns how
    /// many were written.
    /// </summary>
    public async Task<int> ReplaceSessionsAsync(
        string databasePath,
        IReadOnlyList<(AstroSessionRecord Session, IReadOnlyList<AstroSessionFrame> Frames)> sessions,
        CancellationToken ct = default)
    {
        // Both arguments are checked before any file or connection work, so a bad call fails
        // without opening the database.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(sessions);

        // Normalizing makes different spellings of the same file yield one key, both for the
        // coordinator and for the connection.
        var normalized = Path.GetFullPath(databasePath);
        // The lambda's token writeCt, not ct, is the one passed to every command inside, so all
        // database work sees the coordinator's cancellation.
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            // The connection is opened inside the lambda, so its lifetime is bounded by the
            // coordinated work and it is disposed before RunSerializedAsync returns.
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt).ConfigureAwait(false);
            // Tables are created before the transaction begins, so the schema statements are not
            // part of the rollback if the replace fails.
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            await using var transaction = await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);

            // Sessions whose keys stopped existing take their frames with them
            // (ON DELETE CASCADE).
            var liveKeys = sessions.Select(s => s.Session.SessionKey).ToHashSet(StringComparer.Ordinal);
            // Every stored key is read inside the transaction. The dictionary serves twice: to
            // find stale sessions to delete, and to reuse each surviving session's stored id
            // further down.
            var storedIdsByKey = (await connection.QueryAsync<(string SessionKey, string SessionId)>(
                    new CommandDefinition("SELECT session_key AS SessionKey, session_id AS SessionId FROM astro_sessions", transaction: transaction, cancellationToken: writeCt))
                .ConfigureAwait(false))
                .ToDictionary(row => row.SessionKey, row => row.SessionId, StringComparer.Ordinal);

            // Stale sessions are removed before any upsert, so a key dropped from the input no
            // longer shows up in GetSessionsAsync after the commit. Keys present in both keep
            // their rows.
            foreach (var (key, storedId) in storedIdsByKey)
            {
                // Matching is ordinal, so keys differing only in case count as different sessions
                // and the stored one would be deleted.
                if (!liveKeys.Contains(key))
                    await connection.ExecuteAsync(
                        new CommandDefinition(
                            "DELETE FROM astro_sessions WHERE session_id = @SessionId",
                            new { SessionId = storedId },
                            transaction: transaction,
                            cancellationToken: writeCt))
                        .ConfigureAwait(false);
            }

            // Counts input entries processed, not rows inserted: an entry that updates an existing
            // row still counts as one.
            var written = 0;
            // The tuple deconstructs into the session record and its frame list. Each pass upserts
            // the session, upserts its frames, then prunes frames no longer listed.
            foreach (var (day, frames) in sessions)
            {
                // Checked once per session. Throwing here leaves the transaction uncommitted, and
                // disposing it uncommitted rolls back all the deletes and upserts done so far.
                writeCt.ThrowIfCancellationRequested();
                // The natural key is what identifies a session; upsert on it so a
                // re-grouping updates instead of duplicating. An existing row keeps its
                // stored id.
                var sessionId = storedIdsByKey.TryGetValue(day.SessionKey, out var storedId)
                    ? storedId
                    : day.SessionId.ToString();
                // The upsert below keeps an existing row's session_id, since session_id is not in
                // its UPDATE SET, so frames must be written under the stored id or they would
                // point at no session. Recording the chosen id here means a key repeated later in
                // the same input resolves to the same id.
                storedIdsByKey[day.SessionKey] = sessionId;
                // The conflict target is the UNIQUE session_key column. On update, session_id and
                // created_utc are left out of the SET list, so a re-grouped session keeps its
                // original id and creation time. frame_count comes from the frames passed in, not
                // from the record. For example, a session with 12 frames stores 12 whatever count
                // the record carries.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
                            INSERT INTO astro_sessions (
                                session_id, session_key, display_name, frame_type, object, filter,
                                instrument, telescope, focal_length, binning, gain, exposure,
                                width, height, started, ended, frame_count, grouping_source, created_utc
                            )
                            VALUES (
                                @SessionId, @SessionKey, @DisplayName, @FrameType, @Object, @Filter,
                                @Instrument, @Telescope, @FocalLength, @Binning, @Gain, @Exposure,
                                @Width, @Height, @Started, @Ended, @FrameCount, @GroupingSource, @CreatedUtc
                            )
                            ON CONFLICT(session_key) DO UPDATE SET
                                display_name = excluded.display_name,
                                frame_type = excluded.frame_type,
                                object = excluded.object,
                                filter = excluded.filter,
                                instrument = excluded.instrument,
                                telescope = excluded.telescope,
                                focal_length = excluded.focal_length,
                                binning = excluded.binning,
                                gain = excluded.gain,
                                exposure = excluded.exposure,
                                width = excluded.width,
                                height = excluded.height,
                                started = excluded.started,
                                ended = excluded.ended,
                                frame_count = excluded.frame_count,
                                grouping_source = excluded.grouping_source
                            """,
                            new
                            {
                                SessionId = sessionId,
                                SessionKey = day.SessionKey,
                                day.DisplayName,
                                FrameType = day.FrameTypeOfSession(frames),
                                day.Object,
                                day.Filter,
                                day.Instrument,
                                day.Telescope,
                                FocalLength = day.FocalLengthMm,
                                day.Binning,
                                day.Gain,
                                Exposure = day.ExposureSeconds,
                                day.Width,
                                day.Height,
                                Started = Timestamp(day.Started),
                                Ended = Timestamp(day.Ended),
                                FrameCount = frames.Count,
                                GroupingSource = day.GroupingSource.ToString(),
                                CreatedUtc = Timestamp(day.CreatedUtc)
                            },
                            transaction: transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // Each frame is upserted on the (session_id, relative_path) primary key, so a
                // frame already stored under this session is updated in place, subject to the
                // inclusion rule inside the SQL.
                foreach (var frame in frames)
                    await connection.ExecuteAsync(
                            new CommandDefinition(
                                """
                                INSERT INTO astro_session_frames (
                                    session_id, relative_path, frame_type, frame_type_evidence,
                                    frame_type_matched_value, inclusion, observed
                                )
                                VALUES (
                                    @SessionId, @RelativePath, @FrameType, @Evidence,
                                    @MatchedValue, @Inclusion, @Observed
                                )
                                ON CONFLICT(session_id, relative_path) DO UPDATE SET
                                    frame_type = excluded.frame_type,
                                    frame_type_evidence = excluded.frame_type_evidence,
                                    frame_type_matched_value = excluded.frame_type_matched_value,
                                    observed = excluded.observed,
                                    -- A recomputed inclusion may replace an automatic one and must never
                                    -- replace a decision the user made. Re-running the grouper is supposed
                                    -- to be free of consequences, and silently un-rejecting a frame someone
                                    -- threw out is not.
                                    inclusion = CASE
                                        WHEN astro_session_frames.inclusion IN ('UserKeep', 'UserReject')
                                            THEN astro_session_frames.inclusion
                                        ELSE excluded.inclusion
                                    END
                                """,
                                new
                                {
                                    SessionId = sessionId,
                                    frame.RelativePath,
                                    FrameType = frame.FrameType.ToString(),
                                    Evidence = frame.FrameTypeEvidence.ToString(),
                                    MatchedValue = frame.FrameTypeMatchedValue,
                                    Inclusion = frame.Inclusion.ToString(),
                                    Observed = Timestamp(frame.Observed)
                                },
                                transaction: transaction,
                                cancellationToken: writeCt))
                        .ConfigureAwait(false);

                // Frames that left a session (a re-grouping moved or dropped them)
                // must not linger under it.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
                            DELETE FROM astro_session_frames
                            WHERE session_id = @SessionId
                              AND relative_path NOT IN @Paths
                            """,
                            new { SessionId = sessionId, Paths = frames.Select(f => f.RelativePath).ToArray() },
                            transaction: transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // Runs after the frame prune, so a session counts only once all of its statements
                // have gone through.
                written++;
            }

            // Nothing is visible to other connections until this commit. A failure anywhere above
            // means no session, frame or deletion from this call is kept.
            await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            // Returned from the lambda and passed back out through RunSerializedAsync as the
            // method's result.
            return written;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes all stored astro sessions and their frames, returning the number removed.</summary>
    public async Task<int> ForgetAsync(string databasePath, CancellationToken ct = default)
    {
        // Only the path is validated; there is nothing else to check for a full wipe.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // Uses the same normalized path as the other writers, so this wipe goes through the
        // coordinator under the same key.
        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            // Tables are ensured first, so forgetting on a new file deletes from empty tables
            // instead of failing on missing ones.
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt).ConfigureAwait(false);
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            await using var transaction = await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);

            // The affected-row count of this first statement is the method's return value, so the
            // result counts sessions only, not frames or merges.
            var removed = await connection.ExecuteAsync(
                    new CommandDefinition("DELETE FROM astro_sessions", transaction: transaction, cancellationToken: writeCt))
                .ConfigureAwait(false);
            // Frames are also deleted explicitly, so none are left behind whether or not the
            // connection enforces the foreign-key cascade.
            await connection.ExecuteAsync(
                    new CommandDefinition("DELETE FROM astro_session_frames", transaction: transaction, cancellationToken: writeCt))
                .ConfigureAwait(false);
            // Merge decisions go with the sessions they deal in.
            await connection.ExecuteAsync(
                    new CommandDefinition("DELETE FROM astro_session_merges", transaction: transaction, cancellationToken: writeCt))
                .ConfigureAwait(false);

            // The three deletes commit together; a failure in any of them leaves all three tables
            // untouched.
            await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            return removed;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every stored merge decision, grouped by the session it produced.
    /// </summary>
    public async Task<IReadOnlyList<AstroSessionMerge>> GetMergesAsync(
        string databasePath,
        CancellationToken ct = default)
    {
        // Reads do not go through RunSerializedAsync and use no transaction; the single SELECT
        // sees whatever is committed at the time.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // The path is normalized inline here because it is used only once.
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath), ct).ConfigureAwait(false);
        // Makes a read on a new file return an empty list instead of failing on a missing table.
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);
        // Column aliases match MergeRow's property names, which is how Dapper fills the rows.
        var rows = await connection.QueryAsync<MergeRow>(
                new CommandDefinition(
                    "SELECT member_key AS MemberKey, merged_key AS MergedKey FROM astro_session_merges",
                    cancellationToken: ct))
            .ConfigureAwait(false);

        // Rows are grouped by merged key, with members and groups both sorted ordinally so
        // repeated calls return the same order. For example, rows (c,K1), (a,K1), (b,K2) become K1
        // [a, c] followed by K2 [b].
        return rows
            .GroupBy(r => r.MergedKey, StringComparer.Ordinal)
            .Select(g => new AstroSessionMerge(
                g.Key,
                g.Select(r => r.MemberKey).OrderBy(k => k, StringComparer.Ordinal).ToList()))
            .OrderBy(m => m.MergedKey, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Records that <paramref name="sessionKeys"/> are one session. The merged key is
    /// deterministic in the member set, so recording the same join again is idempotent;
    /// a member already owned by another merge moves to this one.
    /// </summary>
    public async Task<string> MergeAsync(
        string databasePath,
        IReadOnlyList<string> sessionKeys,
        CancellationToken ct = default)
    {
        // Validation and member cleanup happen before the coordinator is entered, so an invalid
        // join never opens the database.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(sessionKeys);

        // Blank keys are dropped and the rest trimmed and deduplicated ordinally. For example, ["
        // a", "a", "b", ""] becomes {a, b}, which passes the check below, while [" a", "a"]
        // collapses to {a} and throws.
        var members = new HashSet<string>(sessionKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()), StringComparer.Ordinal);
        // The check counts distinct cleaned keys, not the length of the input list.
        if (members.Count < 2)
            throw new ArgumentException("A join needs at least two sessions.", nameof(sessionKeys));

        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt).ConfigureAwait(false);
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            // The read, delete and inserts below run in one transaction, so another merge cannot
            // observe a group half rewritten.
            await using var transaction = await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);

            // Anything already merged with one of these members joins the new group,
            // so merging keys you previously merged with something extends the group
            // instead of leaving two fragments.
            var existing = await connection.QueryAsync<MergeRow>(
                    new CommandDefinition(
                        """
                        SELECT member_key AS MemberKey, merged_key AS MergedKey
                        FROM astro_session_merges
                        WHERE merged_key IN (
                            SELECT merged_key FROM astro_session_merges WHERE member_key IN @Members)
                        """,
                        new { Members = members.ToList() },
                        transaction: transaction,
                        cancellationToken: writeCt))
                .ConfigureAwait(false);
            // Adds every member of every existing group that shares a key with the request. For
            // example, with a and b stored under K1, merging [b, c] finds rows a and b, and
            // members becomes {a, b, c}.
            foreach (var row in existing)
                members.Add(row.MemberKey);

            // The key is computed only after the expansion, so it reflects the whole resulting
            // group and not just the keys passed in.
            var mergedKey = AstroSessionMerge.KeyFor(members);

            // member_key is the table's primary key, so each member belongs to at most one group.
            // Because every member of each touched group is now in members, this delete removes
            // those old groups entirely before the rows are re-inserted under the new key.
            await connection.ExecuteAsync(
                    new CommandDefinition(
                        "DELETE FROM astro_session_merges WHERE member_key IN @Members",
                        new { Members = members.ToList() },
                        transaction: transaction,
                        cancellationToken: writeCt))
                .ConfigureAwait(false);

            // One timestamp is taken for the whole group, so all its rows share the same
            // created_utc. It uses the same round-trip format as Timestamp.
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // One row per member, all pointing at mergedKey. The earlier delete is what keeps
            // these inserts from clashing with the primary key.
            foreach (var member in members)
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
                            INSERT INTO astro_session_merges (member_key, merged_key, created_utc)
                            VALUES (@Member, @Merged, @Created)
                            """,
                            new { Member = member, Merged = mergedKey, Created = now },
                            transaction: transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

            // If anything above throws, the uncommitted transaction is rolled back on dispose and
            // the previous groups remain as they were.
            await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            // The computed key is returned so the caller can later pass it to UnmergeAsync.
            return mergedKey;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Forgets a merge; the group's sessions separate again.</summary>
    public async Task<int> UnmergeAsync(string databasePath, string mergedKey, CancellationToken ct = default)
    {
        // Only the path is validated. A mergedKey that matches no group deletes nothing and the
        // method returns 0.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            // A single DELETE statement is used, so no explicit transaction is opened.
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt).ConfigureAwait(false);
            // Ensures the merges table exists, so the DELETE below does not fail on a new file.
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            // Returns the number of member rows removed, which equals the size of the group that
            // was forgotten.
            return await connection.ExecuteAsync(
                    new CommandDefinition(
                        "DELETE FROM astro_session_merges WHERE merged_key = @Merged",
                        new { Merged = mergedKey },
                        cancellationToken: writeCt))
                .ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Stored sessions, ordered by start then key.</summary>
    public async Task<IReadOnlyList<AstroSessionRecord>> GetSessionsAsync(
        string databasePath,
        CancellationToken ct = default)
    {
        // Like the other reads, this runs outside the coordinator on its own connection.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath), ct).ConfigureAwait(false);
        // Makes a read on a new file return an empty list instead of failing on a missing table.
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);
        // started holds round-trip text, which is year-first, so values of the same DateTimeKind
        // sort in time order. SQLite sorts NULL first in ascending order, so sessions with no
        // start come before dated ones. session_key breaks ties.
        var rows = await connection.QueryAsync<SessionRow>(
                new CommandDefinition(
                    """
                    SELECT
                        session_id AS SessionId, session_key AS SessionKey, display_name AS DisplayName,
                        frame_type AS FrameType, object AS Object, filter AS Filter,
                        instrument AS Instrument, telescope AS Telescope, focal_length AS FocalLength,
                        binning AS Binning, gain AS Gain, exposure AS Exposure,
                        width AS Width, height AS Height, started AS Started, ended AS Ended,
                        frame_count AS FrameCount, grouping_source AS GroupingSource, created_utc AS CreatedUtc
                    FROM astro_sessions
                    ORDER BY started, session_key
                    """,
                    cancellationToken: ct))
            .ConfigureAwait(false);
        // Map(SessionRow) is chosen by overload resolution; unparsable stored values fall back to
        // defaults instead of throwing.
        return rows.Select(Map).ToList();
    }

    /// <summary>The frames belonging to a stored session.</summary>
    public async Task<IReadOnlyList<AstroSessionFrame>> GetFramesAsync(
        string databasePath,
        Guid sessionId,
        CancellationToken ct = default)
    {
        // An unknown sessionId is not an error; the query simply returns an empty list.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath), ct).ConfigureAwait(false);
        // Makes a read on a new file return an empty list instead of failing on a missing table.
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);
        // The Guid is passed as its default string form, the same form ReplaceSessionsAsync writes
        // for new ids, so the text comparison in the WHERE clause can match.
        var rows = await connection.QueryAsync<FrameRow>(
                new CommandDefinition(
                    """
                    SELECT
                        session_id AS SessionId, relative_path AS RelativePath, frame_type AS FrameType,
                        frame_type_evidence AS Evidence, frame_type_matched_value AS MatchedValue,
                        inclusion AS Inclusion, observed AS Observed
                    FROM astro_session_frames
                    WHERE session_id = @SessionId
                    ORDER BY observed, relative_path
                    """,
                    new { SessionId = sessionId.ToString() },
                    cancellationToken: ct))
            .ConfigureAwait(false);
        // Rows come back ordered by observed time and then path, and Map(FrameRow) converts each
        // one.
        return rows.Select(Map).ToList();
    }

    /// <summary>Sets one frame's inclusion.</summary>
    public async Task SetInclusionAsync(
        string databasePath,
        Guid sessionId,
        string relativePath,
        AstroSessionInclusion inclusion,
        CancellationToken ct = default)
    {
        // Both text arguments are validated before entering the coordinator.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        var normalized = Path.GetFullPath(databasePath);
        // An update that matches no frame changes nothing and raises no error. The affected-row
        // count is discarded.
        await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            // The connection is opened inside the lambda and disposed when the lambda finishes.
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt).ConfigureAwait(false);
            // Ensures the frames table exists, so the UPDATE below does not fail on a new file.
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            // The enum name is stored as text. The frame upsert in ReplaceSessionsAsync only
            // protects values equal to 'UserKeep' or 'UserReject', so those enum names must stay
            // spelled that way for a user choice to survive re-grouping.
            await connection.ExecuteAsync(
                    new CommandDefinition(
                        """
                        UPDATE astro_session_frames
                        SET inclusion = @Inclusion
                        WHERE session_id = @SessionId AND relative_path = @RelativePath
                        """,
                        new { SessionId = sessionId.ToString(), RelativePath = relativePath, Inclusion = inclusion.ToString() },
                        cancellationToken: writeCt))
                .ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on every public call. Each statement uses IF NOT EXISTS, so repeating it is harmless.
    /// The UNIQUE on session_key, the composite primary key on frames and the primary key on
    /// member_key are the conflict targets and one-group-per-member rule the other methods rely on.
    /// </summary>
    private static async Task EnsureTablesAsync(SqliteConnection connection, CancellationToken ct)
    {
        // All CREATE statements are sent as one command text.
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS astro_sessions (
                session_id TEXT PRIMARY KEY,
                session_key TEXT NOT NULL UNIQUE,
                display_name TEXT,
                frame_type TEXT NOT NULL DEFAULT 'Unknown',
                object TEXT,
                filter TEXT,
                instrument TEXT,
                telescope TEXT,
                focal_length REAL,
                binning TEXT,
                gain REAL,
                exposure REAL,
                width INTEGER NOT NULL DEFAULT 0,
                height INTEGER NOT NULL DEFAULT 0,
                started TEXT,
                ended TEXT,
                frame_count INTEGER NOT NULL DEFAULT 0,
                grouping_source TEXT NOT NULL DEFAULT 'Metadata',
                created_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_astro_sessions_started ON astro_sessions(started);
            CREATE INDEX IF NOT EXISTS idx_astro_sessions_frame_type ON astro_sessions(frame_type);
            CREATE INDEX IF NOT EXISTS idx_astro_sessions_object ON astro_sessions(object COLLATE NOCASE);

            CREATE TABLE IF NOT EXISTS astro_session_frames (
                session_id TEXT NOT NULL,
                relative_path TEXT NOT NULL,
                frame_type TEXT NOT NULL DEFAULT 'Unknown',
                frame_type_evidence TEXT NOT NULL DEFAULT 'None',
                frame_type_matched_value TEXT,
                inclusion TEXT NOT NULL DEFAULT 'AutoKeep',
                observed TEXT,
                PRIMARY KEY (session_id, relative_path),
                FOREIGN KEY(session_id) REFERENCES astro_sessions(session_id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS idx_astro_session_frames_path ON astro_session_frames(relative_path);
            CREATE INDEX IF NOT EXISTS idx_astro_session_frames_inclusion ON astro_session_frames(inclusion);

            CREATE TABLE IF NOT EXISTS astro_session_merges (
                member_key TEXT NOT NULL PRIMARY KEY,
                merged_key TEXT NOT NULL,
                created_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_astro_session_merges_merged ON astro_session_merges(merged_key);
            """;
        // Executes the whole batch at once; an error in any statement surfaces here.
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Target type for Dapper's mapping of merge queries; property names match the SQL aliases.
    /// </summary>
    private sealed class MergeRow
    {
        /// <summary>
        /// Defaults to empty rather than null, so the property is never null even if a row lacks
        /// the column.
        /// </summary>
        public string MemberKey { get; init; } = string.Empty;
        /// <summary>
        /// GetMergesAsync groups on this key, and the null-free default keeps that grouping from
        /// handling nulls.
        /// </summary>
        public string MergedKey { get; init; } = string.Empty;
    }

    /// <summary>
    /// Null stays null, so optional times become SQL NULL. Non-null values use the round-trip "o"
    /// format, which carries a Z or offset for UTC or local values.
    /// </summary>
    private static string? Timestamp(DateTime? value)
        => value?.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unparsable text gives null instead of throwing. RoundtripKind restores the
    /// DateTimeKind that the "o" format encoded.
    /// </summary>
    private static DateTime? ParseTimestamp(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : null;

    /// <summary>
    /// Turns one stored session row into a record, replacing bad values with defaults: an invalid
    /// id becomes Guid.Empty, an unknown frame type becomes Unknown, an unknown grouping source
    /// becomes Metadata, and a missing creation time becomes the current UTC time at read.
    /// </summary>
    private static AstroSessionRecord Map(SessionRow row)
        => new()
        {
            SessionId = Guid.TryParse(row.SessionId, out var id) ? id : Guid.Empty,
            SessionKey = row.SessionKey,
            DisplayName = row.DisplayName ?? string.Empty,
            Object = row.Object,
            FrameType = Enum.TryParse<AstroFrameType>(row.FrameType, out var type) ? type : AstroFrameType.Unknown,
            Filter = row.Filter,
            Instrument = row.Instrument,
            Telescope = row.Telescope,
            FocalLengthMm = row.FocalLength,
            Binning = row.Binning,
            Gain = row.Gain,
            ExposureSeconds = row.Exposure,
            Width = row.Width,
            Height = row.Height,
            Started = ParseTimestamp(row.Started),
            Ended = ParseTimestamp(row.Ended),
            FrameCount = row.FrameCount,
            GroupingSource = Enum.TryParse<AstroSessionGroupingSource>(row.GroupingSource, out var source) ? source : AstroSessionGroupingSource.Metadata,
            CreatedUtc = ParseTimestamp(row.CreatedUtc) ?? DateTime.UtcNow
        };

    /// <summary>
    /// Frame counterpart of the session Map: an invalid id becomes Guid.Empty, and unknown type,
    /// evidence or inclusion text becomes Unknown, None and AutoKeep, matching the column defaults
    /// in EnsureTablesAsync.
    /// </summary>
    private static AstroSessionFrame Map(FrameRow row)
        => new()
        {
            SessionId = Guid.TryParse(row.SessionId, out var id) ? id : Guid.Empty,
            RelativePath = row.RelativePath,
            FrameType = Enum.TryParse<AstroFrameType>(row.FrameType, out var type) ? type : AstroFrameType.Unknown,
            FrameTypeEvidence = Enum.TryParse<AstroFrameTypeEvidence>(row.Evidence, out var evidence) ? evidence : AstroFrameTypeEvidence.None,
            FrameTypeMatchedValue = row.MatchedValue,
            Inclusion = Enum.TryParse<AstroSessionInclusion>(row.Inclusion, out var inclusion) ? inclusion : AstroSessionInclusion.AutoKeep,
            Observed = ParseTimestamp(row.Observed)
        };

    /// <summary>
    /// Raw shape of an astro_sessions row as selected by GetSessionsAsync; property names match the
    /// SQL aliases.
    /// </summary>
    private sealed class SessionRow
    {
        /// <summary>
        /// Kept as text because the column is TEXT; Map parses it into a Guid.
        /// </summary>
        public string SessionId { get; init; } = string.Empty;
        public string SessionKey { get; init; } = string.Empty;
        public string? DisplayName { get; init; }
        public string? FrameType { get; init; }
        public string? Object { get; init; }
        public string? Filter { get; init; }
        public string? Instrument { get; init; }
        public string? Telescope { get; init; }
        /// <summary>
        /// REAL columns that may hold NULL map to double?.
        /// </summary>
        public double? FocalLength { get; init; }
        public string? Binning { get; init; }
        public double? Gain { get; init; }
        public double? Exposure { get; init; }
        /// <summary>
        /// Non-nullable because width and height are NOT NULL with default 0.
        /// </summary>
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>
        /// Kept as raw text; ParseTimestamp converts it in Map.
        /// </summary>
        public string? Started { get; init; }
        public string? Ended { get; init; }
        /// <summary>
        /// NOT NULL with default 0 in the schema, so a plain int is enough.
        /// </summary>
        public int FrameCount { get; init; }
        public string? GroupingSource { get; init; }
        public string? CreatedUtc { get; init; }
    }

    /// <summary>
    /// Raw shape of an astro_session_frames row as selected by GetFramesAsync; enum columns stay
    /// strings until Map parses them.
    /// </summary>
    private sealed class FrameRow
    {
        /// <summary>
        /// Text form of the owning session's id; Map parses it into a Guid.
        /// </summary>
        public string SessionId { get; init; } = string.Empty;
        public string RelativePath { get; init; } = string.Empty;
        public string? FrameType { get; init; }
        public string? Evidence { get; init; }
        public string? MatchedValue { get; init; }
        /// <summary>
        /// Holds the stored enum name, such as 'UserKeep' or 'AutoKeep'; Map parses it back into
        /// AstroSessionInclusion.
        /// </summary>
        public string? Inclusion { get; init; }
        public string? Observed { get; init; }
    }
}

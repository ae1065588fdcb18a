/*
 * Exercises OperationJournalStore over a SQLite file. The first test leaves one operation half
 * done and another completed. A second store opened on the same file must then report only the
 * half-done one, with its per-item states. The second test pre-creates an older snapshot table and
 * checks that the store still opens and can begin an operation. Each instance works in its own
 * temp root, which Dispose removes.
 */
using Microsoft.Data.Sqlite;
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Operations;

/// <summary>
/// An operation the journal saw begin but never saw finish is what startup offers for recovery;
/// a finished one is not.
/// </summary>
public sealed class OperationJournalTests : IDisposable
{
    /// <summary>
    /// A GUID per instance keeps parallel tests from sharing a journal file.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytario-journal-" + Guid.NewGuid().ToString("N"));

    public OperationJournalTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Pooled SQLite connections can keep operations.db open. Clearing them first lets the
        // folder delete succeed, and an IOException is swallowed so cleanup cannot fail the test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task An_interrupted_operation_is_found_unfinished_by_a_fresh_store_with_its_item_states()
    {
        var journal = Path.Combine(_root, "operations.db");
        var store = new OperationJournalStore(journal);
        var interrupted = await store.BeginOperationAsync(MovePlan("a.jpg", "b.jpg"));
        // The final assertion expects a.jpg Applied and b.jpg Planned, so this first claim must
        // hand out a.jpg.
        var first = await store.ClaimNextPlannedItemAsync(interrupted.OperationId);
        Assert.NotNull(first);
        await store.SetItemStatusAsync(first!.ItemId, OperationItemStatus.Applied);

        var finished = await store.BeginOperationAsync(MovePlan("c.jpg"));
        var only = await store.ClaimNextPlannedItemAsync(finished.OperationId);
        await store.SetItemStatusAsync(only!.ItemId, OperationItemStatus.Applied);
        // Completing the operation is what keeps it out of the unfinished list, even though its
        // only item is already Applied.
        await store.CompleteOperationAsync(finished.OperationId);

        // The process "restarts": a new store over the same journal file.
        var reopened = new OperationJournalStore(journal);
        // The second store has no shared state with the first, so everything it reports comes from
        // the file.
        var unfinished = await reopened.GetUnfinishedOperationsAsync();

        var offered = Assert.Single(unfinished);
        Assert.Equal(interrupted.OperationId, offered.OperationId);
        var items = await reopened.GetItemsAsync(offered.OperationId);
        // Ordering by SourcePath with ordinal comparison makes the check independent of the order
        // in which the store returns items.
        Assert.Equal(
            [OperationItemStatus.Applied, OperationItemStatus.Planned],
            items.OrderBy(item => item.SourcePath, StringComparer.Ordinal).Select(item => item.Status));
    }

    [Fact]
    public async Task A_journal_whose_snapshot_table_predates_item_id_still_opens()
    {
        var journal = Path.Combine(_root, "operations.db");
        await using (var connection = new SqliteConnection($"Data Source={journal}"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // Creates the snapshot table with every column listed here but no item_id. The store
            // therefore meets an existing table lacking that column when it opens.
            command.CommandText = """
                CREATE TABLE operation_file_snapshots (
                    snapshot_id TEXT PRIMARY KEY, operation_id TEXT NOT NULL, source_path TEXT NOT NULL,
                    version_kind TEXT NOT NULL, custody_path TEXT, original_size INTEGER,
                    original_modified_at_utc TEXT, content_sha256 TEXT, pixel_sha256 TEXT,
                    is_retained INTEGER NOT NULL DEFAULT 1, release_reason TEXT, created_at_utc TEXT NOT NULL)
                """;
            await command.ExecuteNonQueryAsync();
        }

        var store = new OperationJournalStore(journal);
        var operation = await store.BeginOperationAsync(MovePlan("a.jpg"));

        // Beginning an operation on that older file still records its single planned item.
        Assert.Single(await store.GetItemsAsync(operation.OperationId));
    }

    /// <summary>
    /// Builds one move item per name under _root, with the relative path equal to the file name.
    /// </summary>
    private OperationPlan MovePlan(params string[] names) => new()
    {
        Kind = FileTransferOperationPlan.MoveKind,
        Origin = OperationOrigin.User,
        ScopeRoot = _root,
        Items = names.Select(name => new OperationItemPlan
        {
            ChangeKind = FileTransferOperationPlan.MoveChangeKind,
            SourcePath = Path.Combine(_root, name),
            RelativePath = name,
        }).ToList(),
    };
}

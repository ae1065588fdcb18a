/*
 * Saving a rule for "photos" after one for "Photos" must replace the first rule, not add a second.
 * The rename from "Photos" to "Pictures" must then still carry that rule, keeping the later
 * Enabled = false. Everything lives in a SQLite config.db.
 */
using Microsoft.Data.Sqlite;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Metadata;

public sealed class SafeWriteRuleStoreTests
{
    [Fact]
    public async Task A_rule_saved_again_under_other_casing_replaces_the_first_and_still_moves()
    {
        using var folder = new TestFolder();
        var store = new SafeWriteRuleStore(folder.File("config.db"));

        await store.SetAsync(folder.File("Photos"), true, null);
        await store.SetAsync(folder.File("photos"), false, null);
        await store.RenameSubtreeAsync(folder.File("Photos"), folder.File("Pictures"));
        SqliteConnection.ClearAllPools();

        var rule = Assert.Single(await store.GetAllAsync());
        Assert.Equal(folder.File("Pictures"), rule.Path);
        Assert.False(rule.Enabled);
    }
}

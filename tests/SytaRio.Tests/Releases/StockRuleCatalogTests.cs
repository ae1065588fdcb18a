/*
 * Reads a one-rule catalogue first with an already-cancelled token and then with none; the second
 * read must still return the rule, so the cancelled first read must not be kept as the result.
 */
using SytaRio.Services;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Releases;

public sealed class StockRuleCatalogTests
{
    [Fact]
    public async Task A_cancelled_first_read_does_not_leave_the_rules_empty_for_later_reads()
    {
        using var temp = new TempFolder();
        var rulesPath = temp.Combine("rules.json");
        await File.WriteAllTextAsync(rulesPath, """{ "version": 1, "rules": [ { "ruleId": "title.max_length", "severity": "Error" } ] }""");
        var catalog = new StockRuleCatalog(rulesPath);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        // Awaited without a catch, so this call must complete rather than throw although its token
        // is already cancelled.
        await catalog.GetAsync(cancelled.Token);
        var catalogue = await catalog.GetAsync();

        Assert.Equal("title.max_length", Assert.Single(catalogue.Rules).RuleId);
    }
}

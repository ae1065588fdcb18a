/*
 * Builds a real version store with one captured version of a file that is then deleted, plus a
 * stubbed operation gate whose settle call records which paths still hold versions at that moment.
 * The sweep then runs over both. The test checks the order: the gate settled while the version
 * still existed, and the version was released afterwards.
 */
using Microsoft.Data.Sqlite;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Metadata;
using Xunit;

namespace SytaRio.Tests.Archives;

/// <summary>The version sweep settles interrupted promotions before it releases anything.</summary>
public sealed class ArchiveVersionCleanupServiceTests
{
    [Fact]
    public async Task Interrupted_promotions_are_settled_before_a_missing_files_versions_are_released()
    {
        using var folder = new TestFolder();
        var path = folder.Image("photo.jpg", 32, 32);
        var versions = new FileVersionService();
        await versions.SetVersioningEnabledAsync(folder.Path, true);
        Assert.NotNull(await versions.CaptureVersionAsync(new FileVersionCaptureRequest
        {
            SourceFilePath = path,
            Content = FileVersionContent.WholeFile,
            CaptureReason = FileVersionCaptureReason.BeforeOperation,
        }));
        // With its file gone, the captured version has no file left to belong to.
        File.Delete(path);

        IReadOnlyList<string>? retainedWhenSettled = null;
        async Task<int> SettleAsync()
        {
            retainedWhenSettled = await versions.GetPathsWithRetainedVersionsAsync(folder.Path);
            return 1;
        }
        var gate = Stub<IOperationGate>.Create(new()
        {
            ["FinishInterruptedPromotionsAsync"] = _ => SettleAsync(),
            ["GetCopiesTheJournalNamesAsync"] = _ => Task.FromResult<IReadOnlySet<string>>(new HashSet<string>()),
        });

        var swept = await new ArchiveVersionCleanupService(versions, gate).SweepOrphanedVersionsAsync(folder.Path);
        SqliteConnection.ClearAllPools();

        // photo.jpg still had its version when settling ran, so settling came before the release.
        Assert.Equal(["photo.jpg"], retainedWhenSettled);
        Assert.Equal(1, swept.OrphanedVersionsReleased);
    }
}

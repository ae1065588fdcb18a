using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Ai;

/// <summary>
/// Applying an AI result is a paid step: once the trial has ended and no licence grants
/// "ai.tagging", the apply step refuses before it reads or writes the photo.
/// </summary>
public sealed class AiTaggingGateTests
{
    [Theory]
    // Trial over, nothing licensed.
    [InlineData("")]
    // Only the free core module (and another paid one) remain: still no AI tagging.
    [InlineData("core,astro")]
    public async Task Apply_is_refused_without_the_ai_tagging_entitlement(string modules)
    {
        var entitledModules = modules.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var gate = Stub<ITrialFeatureGate>.Create(new()
        {
            ["IsEntitled"] = args => entitledModules.Contains((string)args![0]!),
            ["get_AiFeaturesEnabled"] = _ => entitledModules.Length > 1,
        });
        // Any touch of the photo's metadata or the library would fail the test with another exception.
        var apply = new AttributionApplyService(
            Stub<IFileMetadataService>.Create(new()),
            Stub<ILibraryService>.Create(new()),
            NullLogger<AttributionApplyService>.Instance,
            featureGate: gate);

        await Assert.ThrowsAsync<AiTaggingEntitlementDeniedException>(() =>
            apply.ApplyAsync(Item(), new AttributionMetadataDraft { Title = "Red boat" }, new AttributionJobSettings(), CancellationToken.None));
    }

    private static AttributionItemRecord Item() => new()
    {
        ItemId = Guid.NewGuid(),
        JobId = Guid.NewGuid(),
        FileId = Guid.NewGuid(),
        CatalogId = Guid.NewGuid(),
        CatalogFolderPath = "/photos",
        CatalogDatabasePath = "/photos/.sytario/catalog.db",
        FilePath = "/photos/boat.jpg",
        RelativePath = "boat.jpg",
        QueueOrder = 0,
    };
}

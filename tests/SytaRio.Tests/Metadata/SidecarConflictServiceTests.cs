/*
 * Catalogues a plain JPEG and then embeds an IPTC title with ImageSharp, so the file changes after
 * the catalog last saw it. SidecarConflictService is built from the host's inspection service, a
 * recording prompt and the catalog. Its reconcile must ask once, apply the answer and report one
 * action. A second reconcile must then find nothing to resolve.
 */
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Iptc;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Data;
using SytaRio.Tests.Queue;
using Xunit;

namespace SytaRio.Tests.Metadata;

/// <summary>
/// A catalogued photo whose metadata another program changed: the policy's AskTheUser reaches the
/// prompt, and the dialog's "take the file" answer brings the catalog in line with the file.
/// </summary>
public sealed class SidecarConflictServiceTests
{
    [Fact]
    public async Task A_file_changed_behind_the_catalog_asks_the_user_and_applies_the_answer()
    {
        using var temp = new TempFolder();
        await using var services = AttributionQueueHost.Build(temp);
        // The library is initialised before any catalog is opened or scanned.
        await services.GetRequiredService<ILibraryService>().InitializeAsync();
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var photo = Path.Combine(photos, "c.jpg");
        using (var image = new Image<Rgb24>(64, 48, new Rgb24(40, 90, 160)))
            image.SaveAsJpeg(photo);
        var catalog = services.GetRequiredService<ICatalogService>();
        await catalog.OpenAsync(photos);
        // The scan records the photo while it still has no embedded metadata, which is the state
        // the catalog will be behind.
        await catalog.ScanAsync();
        // Reloading the image and saving it with a new IPTC profile changes the file's metadata
        // without the catalog seeing it.
        using (var image = Image.Load<Rgb24>(photo))
        {
            image.Metadata.IptcProfile = new IptcProfile();
            image.Metadata.IptcProfile.SetValue(IptcTag.Name, "Embedded title");
            image.SaveAsJpeg(photo);
        }

        var prompt = new Prompt();
        var service = new SidecarConflictService(services.GetRequiredService<ISidecarInspectionService>(), prompt, catalog);
        var reconciliation = await service.ReconcileAsync(photo);

        // Exactly one prompt is expected, and its conflict kind says the catalog lags the file.
        var asked = Assert.Single(prompt.Requests);
        Assert.Equal(SidecarConflictKind.CatalogBehindFile, asked.Conflict.Kind);
        Assert.Equal("c.jpg: the catalog was brought back in line with the file.", Assert.Single(reconciliation.Actions));
        // After the adopt answer was applied, a fresh reconcile of the same photo finds no
        // conflicts.
        Assert.Empty((await service.ReconcileAsync(photo)).Conflicts);
        await catalog.CloseAsync();
    }

    /// <summary>Answers as SidecarConflictDialog's "take the file" button does.</summary>
    private sealed class Prompt : ISidecarConflictResolutionService
    {
        /// <summary>
        /// Records every request so the test can assert how many prompts were raised and what they
        /// carried.
        /// </summary>
        public List<SidecarConflictRequest> Requests { get; } = [];

        public Task<SidecarConflictAnswer> AskAsync(SidecarConflictRequest request, CancellationToken ct = default)
        {
            Requests.Add(request);
            // Every answer adopts from the sidecar side, whatever the request holds.
            return Task.FromResult(new SidecarConflictAnswer { Resolution = SidecarResolution.AdoptFromSidecar });
        }
    }
}

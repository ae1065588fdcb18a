/*
 * Checks that the metadata dock's Releases tab keeps its person picker filled while the dock loads
 * photo a, then b, then a again. The services are the desktop's in-process set with Avalonia
 * localization, placed into App.Services by reflection because the panels read them from there,
 * and cleared in the finally block. After each load the layout is updated and the panel's people
 * count and selected person are recorded; every load must show one person, Anna.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Hosting;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Releases;

/// <summary>The metadata dock's Releases tab loads for a second photo and for the first again.</summary>
[Collection("Desktop")]
public sealed class ReleasesTabTests
{
    [Fact]
    public async Task The_releases_tab_loads_photo_after_photo()
    {
        using var temp = new TempFolder();
        // The release services as the desktop joins them: in-process, with its localization.
        await using var services = new ServiceCollection()
            .AddSytaRioServices(temp.Combine("shared"), temp.Combine("user"))
            .AddSingleton<ILocalizationService, AvaloniaLocalizationService>()
            .BuildServiceProvider();
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        foreach (var name in new[] { "a.jpg", "b.jpg" })
        {
            // Blank 40×30 images; only their presence as JPEG files is needed.
            using var image = new Image<Rgb24>(40, 30);
            image.SaveAsJpeg(Path.Combine(photos, name));
        }
        await services.GetRequiredService<ILibraryService>().InitializeAsync();
        await services.GetRequiredService<ICatalogService>().OpenAsync(photos);
        // The one saved person is what every load must list and have selected.
        await services.GetRequiredService<IReleaseLibraryService>().SavePersonAsync(new ReleasePersonRecord { CanonicalName = "Anna" });
        // The panels take their services from the desktop's container, as in the program.
        var container = typeof(SytaRio.App.Avalonia.App).GetProperty(nameof(SytaRio.App.Avalonia.App.Services))!;
        // Services is static, so the target passed to SetValue is null.
        container.SetValue(null, services);
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);
        try
        {
            var loads = await session.Dispatch(async () =>
            {
                var dock = new MetadataDockPanel();
                dock.Initialize(
                    services.GetRequiredService<IFileMetadataService>(),
                    services.GetRequiredService<ICatalogService>(),
                    services.GetRequiredService<INavigationStateService>());
                var window = new Window { Content = dock };
                window.Show();
                var tabs = dock.GetLogicalDescendants().OfType<TabControl>().Single(control => control.Name == "MetadataTabControl");
                // The tab is picked by its Tag, not by its header text.
                tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(tab => "Releases".Equals(tab.Tag));
                // The same panel instance is read after every load, so the recorded values show
                // whether it refreshed.
                var panel = dock.GetLogicalDescendants().OfType<ReleaseImagePanel>().First();
                var seen = new List<(int, string?)>();
                // Going back to a after b checks that revisiting a photo fills the picker again.
                foreach (var name in new[] { "a.jpg", "b.jpg", "a.jpg" })
                {
                    await dock.LoadFilesAsync([Path.Combine(photos, name)]);
                    // Laid out as on screen: the pickers shown once a photo has loaded.
                    window.UpdateLayout();
                    seen.Add((panel.AvailablePeople.Count, panel.SelectedPersonToAttach?.CanonicalName));
                }
                window.Close();
                return seen;
            }, CancellationToken.None);

            // Each of the three loads must give one available person with Anna selected.
            Assert.All(loads, load => Assert.Equal((1, "Anna"), load));
        }
        finally
        {
            // Runs even when an assertion fails, so later tests do not find this provider in
            // App.Services.
            container.SetValue(null, null);
        }
    }
}

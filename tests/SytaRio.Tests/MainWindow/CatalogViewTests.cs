/*
 * Runs MainWindowViewModel on a folder of small JPEGs whose EXIF camera and lens tags are set,
 * after a real CatalogService has opened and scanned it. CatalogLocalFilterService, SearchService,
 * SearchQueryParser and SearchIndexService all work on a shared search.db. OpenAsync builds all of
 * this and keeps the view model and catalogue in fields, so Dispose can stop the folder watcher
 * and close the catalogue after each test. The tests cover grouping by camera or lens, clearing
 * one review badge, the warning shown before the search index is built, and the search results row
 * at the top of the folder tree. The UI tests drive a real MainWindow inside the Avalonia headless
 * session.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services;
using SytaRio.Tests.Data;
using Xunit;
using static SytaRio.Tests.Data.CatalogServiceScanTests;
using MainWindowView = SytaRio.App.Avalonia.Views.MainWindow;

namespace SytaRio.Tests.MainWindow;

/// <summary>
/// The main window's view model on a catalogued folder: a real CatalogService (scanning photos
/// whose EXIF names camera and lens), CatalogLocalFilterService and search; the other services
/// are stand-ins.
/// </summary>
[Collection("Desktop")]
public sealed class CatalogViewTests : IDisposable
{
    private readonly TempFolder temp = new();
    /// <summary>
    /// Set by OpenAsync so Dispose can shut down whatever a test opened. Both stay null if
    /// OpenAsync never ran.
    /// </summary>
    private MainWindowViewModel? viewModel;
    private CatalogService? catalog;

    /// <summary>
    /// The watcher and the catalogue act on the folder inside temp, so they are shut down before
    /// temp is deleted.
    /// </summary>
    public void Dispose()
    {
        viewModel?.StopFolderWatcher();
        catalog?.CloseAsync().GetAwaiter().GetResult();
        temp.Dispose();
    }

    [Theory]
    [InlineData(CatalogLocalGroupingMode.CameraModel, new[] { "Canon EOS R5: a.jpg c.jpg", "Nikon Z6: b.jpg" })]
    [InlineData(CatalogLocalGroupingMode.LensModel, new[] { "RF 50mm: a.jpg", "Z 24-70mm: b.jpg c.jpg" })]
    public async Task Grouping_by_camera_or_lens_puts_each_one_in_its_own_group(CatalogLocalGroupingMode mode, string[] expected)
    {
        // a.jpg and c.jpg share a camera while b.jpg and c.jpg share a lens, so the two modes
        // split the same three files differently.
        var (viewModel, _) = await OpenAsync(("a.jpg", "Canon EOS R5", "RF 50mm"), ("b.jpg", "Nikon Z6", "Z 24-70mm"), ("c.jpg", "Canon EOS R5", "Z 24-70mm"));

        viewModel.SetGrouping(mode);

        string[] groups = [];
        // Groups are polled every 50 ms for up to 100 rounds, about five seconds, so groups filled
        // in after SetGrouping returns are still seen. Each group is rendered as its title, a
        // colon and its file names.
        for (var wait = 0; wait < 100 && !groups.SequenceEqual(expected); wait++)
        {
            await Task.Delay(50);
            groups = viewModel.PreviewGroups.Select(g => g.Title + ": " + string.Join(' ', g.Images.Cast<ImageFileItem>().Select(i => i.FileName))).ToArray();
        }
        Assert.Equal(expected, groups);
        // The view model's flag for the chosen mode must be set as well.
        Assert.True(mode == CatalogLocalGroupingMode.CameraModel ? viewModel.IsCatalogLocalGroupingByCamera : viewModel.IsCatalogLocalGroupingByLens);
    }

    [Fact]
    public async Task Clearing_one_review_badge_keeps_the_others()
    {
        var (viewModel, catalog) = await OpenAsync(("a.jpg", "Canon EOS R5", "RF 50mm"));
        var path = viewModel.Images.Single().FilePath;
        // PO and PC are written to the catalogue first, then the folder is reloaded so the shown
        // item picks them up.
        await catalog.UpdateReviewBadgesAsync(path, ["PO", "PC"], []);
        await viewModel.LoadFolderAsync(Path.GetDirectoryName(path)!);

        // Clearing PC is checked on the item in memory and again after a reload, so the change
        // must reach the catalogue as well as the view model.
        await viewModel.ClearImageBadgeAsync([path], "PC");
        var shown = viewModel.Images.Single();
        await viewModel.LoadFolderAsync(Path.GetDirectoryName(path)!);
        var reloaded = viewModel.Images.Single();

        Assert.Equal((true, false), (shown.HasPossibleOutOfFocusIssue, shown.HasPossibleCorrectableCompositionIssue));
        Assert.Equal((true, false), (reloaded.HasPossibleOutOfFocusIssue, reloaded.HasPossibleCorrectableCompositionIssue));
    }

    [Fact]
    public async Task A_search_before_the_index_is_built_warns_in_the_search_bar_until_the_rebuild()
    {
        var (viewModel, _) = await OpenAsync(("a.jpg", "Canon EOS R5", "RF 50mm"));
        // The window must be created and used inside Dispatch, on the headless session's UI
        // thread.
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var seen = await session.Dispatch(async () =>
        {
            var window = new MainWindowView(viewModel);
            window.Show();
            // Starts a search and waits up to about five seconds for it to run and finish. It
            // returns the image count and the text of the one visible TextBlock mentioning not
            // fully indexed, or null when there is none.
            async Task<(int, string?)> SearchAsync(Func<Task> start)
            {
                await start();
                for (var wait = 0; wait < 100 && (viewModel.IsSearching || !viewModel.HasSearched); wait++)
                    await Task.Delay(50);
                return (viewModel.Images.Count, window.GetVisualDescendants().OfType<TextBlock>()
                    .SingleOrDefault(t => t.IsEffectivelyVisible && t.Text?.Contains("not fully indexed") == true)?.Text);
            }
            viewModel.IsSearchMode = true;
            // This catalogue's search index has not been built, so the first search finds nothing
            // and shows the warning. The rebuild then lets the same query find a.jpg.
            var before = await SearchAsync(() => { viewModel.SearchQuery = "camera:canon"; return Task.CompletedTask; });
            var after = await SearchAsync(viewModel.RebuildCurrentCatalogSearchIndexAsync);
            window.Close();
            return (before, after);
        }, CancellationToken.None);

        Assert.Equal((0, "1 catalog(s) are not fully indexed yet; results may be incomplete."), seen.before);
        Assert.Equal((1, (string?)null), seen.after);
    }

    [Fact]
    public async Task A_search_shows_the_search_results_row_atop_the_folder_tree_with_its_label_and_count()
    {
        var (viewModel, _) = await OpenAsync(("a.jpg", "Canon EOS R5", "RF 50mm"), ("b.jpg", "Canon EOS R6", "RF 50mm"), ("c.jpg", "Nikon Z6", "Z 24-70mm"));
        // The index is rebuilt first, so camera:canon matches the two Canon photos, a.jpg and
        // b.jpg, which gives the count 2 in the row.
        await viewModel.RebuildCurrentCatalogSearchIndexAsync();
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var row = await session.Dispatch(async () =>
        {
            var window = new MainWindowView(viewModel);
            window.Show();
            viewModel.IsSearchMode = true;
            viewModel.SearchQuery = "camera:canon";
            // Waits until the first folder tree node is the search results node, then allows a
            // further 100 ms for layout before reading the row.
            for (var wait = 0; wait < 100 && viewModel.FolderTree.FirstOrDefault()?.IsSearchResults != true; wait++)
                await Task.Delay(50);
            await Task.Delay(100);
            // The container for the first node in FolderTreeView holds the label and count
            // TextBlocks, joined here with " | ".
            var item = (Control)window.FindControl<TreeView>("FolderTreeView")!.TreeContainerFromItem(viewModel.FolderTree[0])!;
            var texts = string.Join(" | ", item.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
            window.Close();
            return texts;
        }, CancellationToken.None);

        Assert.Equal("Search results | 2", row);
    }

    /// <summary>
    /// Each photo is a 16 by 12 RGB image whose EXIF profile carries only Model and LensModel. It
    /// is saved under its name, so the extension picks the encoder.
    /// </summary>
    private async Task<(MainWindowViewModel ViewModel, CatalogService Catalog)> OpenAsync(params (string Name, string Camera, string Lens)[] photos)
    {
        var folder = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        foreach (var photo in photos)
        {
            using var image = new Image<Rgb24>(16, 12);
            image.Metadata.ExifProfile = new ExifProfile();
            image.Metadata.ExifProfile.SetValue(ExifTag.Model, photo.Camera);
            image.Metadata.ExifProfile.SetValue(ExifTag.LensModel, photo.Lens);
            image.Save(Path.Combine(folder, photo.Name));
        }

        var library = new LibraryService(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db"));
        await library.InitializeAsync();
        // A real FileMetadataService lets the scan read camera and lens from EXIF. The thumbnail,
        // fingerprint and search index callbacks return null for every call.
        catalog = new CatalogService(library, Stand<IThumbnailService>.Create(_ => null),
            new FileMetadataService(SytaRio.Tests.Ai.Stub<IVideoMetadataProbeService>.Create(new())),
            Stand<IVisualFingerprintService>.Create(_ => null), Stand<ISearchIndexService>.Create(_ => null),
            NullLogger<CatalogService>.Instance, NullLoggerFactory.Instance);
        await catalog.OpenAsync(folder);
        // The catalogue is filled before the view model loads the folder.
        await catalog.ScanAsync();

        // Only the folder tree's GetChildrenAsync answers, with an empty list. The library is
        // passed by name as libraryService.
        viewModel = new MainWindowViewModel(
            Stand<IFileMetadataService>.Create(_ => null), Stand<IThumbnailService>.Create(_ => null),
            Stand<IThumbnailLoader>.Create(_ => null), Stand<INavigationStateService>.Create(_ => null),
            Stand<IFolderTreeService>.Create(m => m.Name == nameof(IFolderTreeService.GetChildrenAsync) ? Task.FromResult<IReadOnlyList<FolderNode>>([]) : null), catalog, new CatalogLocalFilterService(),
            new SearchService(temp.Combine("search.db"), library, NullLogger<SearchService>.Instance), new SearchQueryParser(),
            new SearchIndexService(temp.Combine("search.db"), NullLogger<SearchIndexService>.Instance), Stand<IIdleIndexerService>.Create(_ => null),
            Stand<IImageReleaseService>.Create(_ => null), Stand<IStockLibraryService>.Create(_ => null),
            Stand<IRemovableMediaMonitor>.Create(_ => null), Stand<IOpenFolderLockService>.Create(_ => null),
            Stand<SytaRio.Services.Trial.ITrialService>.Create(_ => null), Stand<ITrialFeatureGate>.Create(_ => null), libraryService: library);
        await viewModel.LoadFolderAsync(folder);
        return (viewModel, catalog);
    }
}


using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Models;
using SytaRio.Tests.Duplicates;
using Xunit;

namespace SytaRio.Tests.ViewModels;

/// <summary>
/// The duplicates window's view model over the real duplicate services and a catalogue the test
/// writes, opened the way the main window's menu opens it (the current folder, every other choice
/// at its default).
/// </summary>
// The desktop's view models and windows share Avalonia's dispatcher: one at a time.
[Collection("Desktop")]
public sealed class DuplicateImagesWindowViewModelTests
{
    [Fact]
    public async Task A_search_from_the_window_lists_the_duplicate_group()
    {
        var (catalog, folder) = await DuplicateCatalog.CreateAsync();
        using var _ = catalog;
        using var viewModel = new DuplicateImagesWindowViewModel(
            catalog.Search, catalog.Deletion, catalog.Reports, new DuplicateImageSearchRequest { FolderPath = folder });
        Assert.True(viewModel.SearchCommand.CanExecute(null));

        await viewModel.SearchAsync();

        Assert.False(viewModel.IsSearching);
        var group = Assert.Single(viewModel.Groups);
        Assert.Equal(DuplicateImageMatchKind.Exact, group.Group.Kind);
        Assert.Equal(["harbour-copy.png", "harbour.png"], group.Members.Select(m => Path.GetFileName(m.Match.File.FullPath)).Order());
        Assert.Same(group, viewModel.SelectedGroup);
        Assert.True(viewModel.HasReport);
        Assert.False(viewModel.HasPartialWarning);
    }

    [Fact]
    public async Task The_default_all_libraries_scope_also_searches_the_other_catalogues()
    {
        var (catalog, folder) = await DuplicateCatalog.CreateAsync();
        using var _ = catalog;
        await catalog.AddArchiveAsync(folder);
        using var viewModel = new DuplicateImagesWindowViewModel(
            catalog.Search, catalog.Deletion, catalog.Reports, new DuplicateImageSearchRequest { FolderPath = folder });
        Assert.Equal(DuplicateImageSearchScope.AllIndexedLibraries, viewModel.SelectedScope.Value);

        await viewModel.SearchAsync();

        var group = Assert.Single(viewModel.Groups);
        Assert.Equal(["harbour-2019.png", "harbour-copy.png", "harbour.png"], group.Members.Select(m => Path.GetFileName(m.Match.File.FullPath)).Order());
    }
}

using SytaRio.Core.Models;
using Xunit;

namespace SytaRio.Tests.Duplicates;

/// <summary>
/// Duplicate search over a catalogue of pictures the test writes: an exact copy and a resized copy
/// of one photo are found, an unrelated picture is not.
/// </summary>
public sealed class DuplicateImageSearchTests
{
    [Fact]
    public async Task A_similar_search_finds_the_exact_and_the_resized_copy_and_not_the_unrelated_picture()
    {
        var (catalog, folder) = await DuplicateCatalog.CreateAsync();
        using var _ = catalog;

        var result = await catalog.Search.SearchAsync(new DuplicateImageSearchRequest
        {
            Mode = DuplicateImageSearchMode.Similar,
            DataSource = DuplicateImageDataSource.Original,
            Scope = DuplicateImageSearchScope.AllCatalogs,
        });

        Assert.Empty(result.Issues);
        Assert.Equal((4, 4, 1), (result.FilesIndexed, result.FilesChecked, result.CatalogsRead));
        var exact = Assert.Single(result.Groups, group => group.Kind == DuplicateImageMatchKind.Exact);
        Assert.Equal(["harbour-copy.png", "harbour.png"], Names(exact));
        var similar = Assert.Single(result.Groups, group => group.Kind == DuplicateImageMatchKind.Similar);
        Assert.Contains("harbour-small.png", Names(similar));
        Assert.DoesNotContain(result.Groups.SelectMany(Names), name => name == "stripes.png");
        // The run is kept as the last report for the window to reopen.
        Assert.Equal(result.RunId, (await catalog.Reports.LoadLatestAsync())?.RunId);
    }

    [Fact]
    public async Task An_exact_search_leaves_the_resized_copy_out()
    {
        var (catalog, _) = await DuplicateCatalog.CreateAsync();
        using var owner = catalog;

        var result = await catalog.Search.SearchAsync(new DuplicateImageSearchRequest
        {
            Mode = DuplicateImageSearchMode.Exact,
            DataSource = DuplicateImageDataSource.Original,
            Scope = DuplicateImageSearchScope.AllCatalogs,
        });

        var group = Assert.Single(result.Groups);
        Assert.Equal(["harbour-copy.png", "harbour.png"], Names(group));
    }

    private static IEnumerable<string> Names(DuplicateImageGroup group) =>
        group.Members.Select(member => Path.GetFileName(member.File.FullPath)).Order();
}

/*
 * Trims solid black bands off image edges with EdgeArtifactTrimService and its default settings.
 * Each test paints a black bar across the top of an 800x600 generated image and runs the trim. It
 * then checks either the size of the written output or the band the analysis reports as over the
 * limit.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Core.Models;
using SytaRio.Services.VisualIntelligence;
using SytaRio.Tests.Metadata;
using Xunit;

namespace SytaRio.Tests.Analysis;

public sealed class EdgeArtifactTrimTests
{
    [Fact]
    public async Task A_black_bar_along_the_top_is_trimmed_off()
    {
        using var folder = new TestFolder();
        // A 6-pixel bar is within the limit, so exactly those rows go: 600 - 6 = 594 high, with
        // the width of 800 kept.
        var source = PhotoWithTopBar(folder, 6);

        var outcome = await Trim(source);

        Assert.True(outcome.Trimmed, outcome.Analysis.Status.ToString());
        var info = Image.Identify(outcome.OutputPath!);
        Assert.Equal((800, 594), (info.Width, info.Height));
    }

    [Fact]
    public async Task A_bar_wider_than_the_limit_is_reported_over_the_limit()
    {
        using var folder = new TestFolder();
        // At 20 pixels the bar is past the limit, so nothing is trimmed and the analysis reports
        // the band with its full thickness.
        var source = PhotoWithTopBar(folder, 20);

        var outcome = await Trim(source);

        Assert.False(outcome.Trimmed);
        Assert.Equal(EdgeArtifactStatus.OverLimit, outcome.Analysis.Status);
        Assert.Equal(20, outcome.Analysis.BlockingBand?.ThicknessPixels);
    }

    private static Task<EdgeArtifactTrimOutcome> Trim(string source) =>
        new EdgeArtifactTrimService(NullLogger<EdgeArtifactTrimService>.Instance)
            .TrimAsync(source, EdgeArtifactTrimSettings.Default);

    /// <summary>An 800x600 gradient (limit 12 px a side by default) under a black bar of the given height.</summary>
    private static string PhotoWithTopBar(TestFolder folder, int bar)
    {
        var path = folder.Image("photo.png", 800, 600);
        using var image = Image.Load<Rgb24>(path);
        // Rows 0 to bar-1 are painted pure black across the full width, then the image is saved
        // back over the same path.
        for (var y = 0; y < bar; y++)
            for (var x = 0; x < 800; x++)
                image[x, y] = new Rgb24(0, 0, 0);
        image.Save(path);
        return path;
    }
}

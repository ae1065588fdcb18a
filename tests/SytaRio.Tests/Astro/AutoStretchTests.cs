/*
 * Stretches a synthetic 400x200 star field into a 100x50 grey preview. The median grey must fall
 * between 55 and 75, and the first star must stay above 150.
 */
using SytaRio.Astro.Imaging;
using Xunit;

namespace SytaRio.Tests.Astro;

public class AutoStretchTests
{
    [Fact]
    public void PreviewPutsTheSkyAtAQuarterAndStarsNearWhite()
    {
        var truth = SyntheticSky.Field(10, 400, 200, seed: 9);
        var rows = new FloatPlaneRows(SyntheticSky.Render(400, 200, truth));

        var (width, height) = AutoStretch.FitTo(rows.Width, rows.Height, 100);
        var stretch = AutoStretch.Estimate(rows, null);
        var grey = new byte[width * height];
        AutoStretch.Render(rows, stretch, grey, width, height);

        Assert.Equal((100, 50), (width, height));
        var sorted = grey.Order().ToArray();
        Assert.InRange(sorted[sorted.Length / 2], 55, 75);
        var (sx, sy, _) = truth[0];
        // FitTo shrank 400x200 to 100x50, a factor of 4 on each axis. Dividing the star's source
        // position by 4 therefore gives its preview pixel.
        Assert.True(grey[((int)(sy / 4) * width) + (int)(sx / 4)] > 150);
    }
}

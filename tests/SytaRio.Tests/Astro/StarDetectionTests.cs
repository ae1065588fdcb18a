/*
 * Renders a seeded 25-star field on a 256 by 256 sky, runs background estimation and then star
 * detection on it, and checks the star count, a background level near the rendered sky of 1000,
 * sub-pixel positions within 0.3 and brightest-first order.
 */
using SytaRio.Astro.Measure;
using Xunit;

namespace SytaRio.Tests.Astro;

public class StarDetectionTests
{
    [Fact]
    public void DetectsEveryStarOfASyntheticFrameAtItsPlace()
    {
        var truth = SyntheticSky.Field(25, 256, 256, seed: 7);
        var plane = SyntheticSky.Render(256, 256, truth);

        var background = BackgroundEstimator.Estimate(plane);
        var stars = StarDetector.Detect(plane, background, whiteLevel: 65535);

        Assert.Equal(truth.Length, stars.Count);
        Assert.InRange(background.Median, 995f, 1005f);
        foreach (var (x, y, _) in truth)
        {
            var nearest = stars.MinBy(s => ((s.X - x) * (s.X - x)) + ((s.Y - y) * (s.Y - y)))!;
            Assert.InRange(nearest.X - x, -0.3, 0.3);
            Assert.InRange(nearest.Y - y, -0.3, 0.3);
            Assert.False(nearest.Saturated);
        }

        // Brightest first.
        Assert.True(stars[0].Flux >= stars[^1].Flux);
    }
}

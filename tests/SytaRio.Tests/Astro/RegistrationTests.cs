/*
 * Detects stars in synthetic frames, pairs them with TriangleMatcher and fits a transform with
 * TransformEstimator. The first test checks that a shifted frame's offset is recovered. The second
 * checks that a two-star field gives no matches and a failed fit with a reason.
 */
using SytaRio.Astro.Measure;
using SytaRio.Astro.Register;
using Xunit;

namespace SytaRio.Tests.Astro;

public class RegistrationTests
{
    [Fact]
    public void ShiftedStarFieldRegistersOntoTheReferenceWithTheShiftRecovered()
    {
        var truth = SyntheticSky.Field(30, 320, 240, seed: 11);
        var reference = Detect(SyntheticSky.Render(320, 240, truth, noiseSeed: 2));
        var shifted = Detect(SyntheticSky.Render(320, 240, truth, dx: 7.4, dy: -5.2, noiseSeed: 3));

        var matches = TriangleMatcher.Match(shifted, reference);
        var fit = TransformEstimator.Fit(shifted, reference, matches);

        Assert.True(fit.Succeeded, fit.FailureReason);
        // At least 20 of the 30 rendered stars must be inliers. The offsets checked below are the
        // render's shift negated within 0.1 pixel: +7.4 becomes -7.4, and -5.2 becomes 5.2.
        Assert.True(fit.InlierCount >= 20, $"{fit.InlierCount} inliers");
        // The transform carries the shifted frame's stars back onto the reference.
        Assert.InRange(fit.Transform.Dx, -7.4 - 0.1, -7.4 + 0.1);
        Assert.InRange(fit.Transform.Dy, 5.2 - 0.1, 5.2 + 0.1);
        Assert.InRange(fit.Transform.A, 0.999, 1.001);
        Assert.InRange(fit.Transform.B, -0.001, 0.001);
    }

    [Fact]
    public void TooFewStarsGiveNoMatchAndAFailedFit()
    {
        var truth = SyntheticSky.Field(2, 200, 200, seed: 5);
        var stars = Detect(SyntheticSky.Render(200, 200, truth));

        // The field is matched against itself, so the empty result comes from the star count: two
        // points cannot form a triangle.
        var matches = TriangleMatcher.Match(stars, stars);
        var fit = TransformEstimator.Fit(stars, stars, matches);

        Assert.Empty(matches);
        Assert.False(fit.Succeeded);
        Assert.False(string.IsNullOrEmpty(fit.FailureReason));
    }

    private static StarField Detect(SytaRio.Astro.Imaging.FloatPlane plane)
        => StarDetector.Detect(plane, BackgroundEstimator.Estimate(plane), 65535);
}

using SytaRio.Astro.Imaging;
using SytaRio.Astro.Measure;
using Xunit;

namespace SytaRio.Tests.Astro;

public class DefectTests
{
    private const double Psf = 3.53; // FWHM of the synthetic stars (sigma 1.5)

    /// <summary>Stars, one hot pixel, one cosmic-ray hit, one dead pixel and a streak across the frame.</summary>
    private static FloatPlane Frame()
    {
        var plane = SyntheticSky.Render(400, 300, SyntheticSky.Field(20, 400, 300, seed: 3));
        plane[40, 150] = 3000f; // hot pixel
        plane[250, 30] = 2500f; // cosmic ray: a sharp 2x2 hit
        plane[251, 30] = 2200f;
        plane[250, 31] = 2100f;
        plane[251, 31] = 2000f;
        plane[120, 170] = 900f; // dead pixel, far below the sky of 1000 ± 5
        for (int x = 0; x < 400; x++)
        {
            // A straight streak two pixels wide across the whole frame.
            int y = 20 + (x / 2);
            plane[x, y] += 200f;
            plane[x, y + 1] += 200f;
        }

        return plane;
    }

    [Fact]
    public void DefectsOfAFrameAreFoundByKindAndStarsAreNotDefects()
    {
        var plane = Frame();
        var background = BackgroundEstimator.Estimate(plane);

        var defects = DefectDetector.Detect(plane, background, Psf);

        var kinds = defects.GroupBy(d => d.Kind).ToDictionary(g => g.Key, g => g.Count());
        Assert.Equal(1, kinds.GetValueOrDefault(AstroDefectKind.HotPixel));
        Assert.Equal(1, kinds.GetValueOrDefault(AstroDefectKind.CosmicRay));
        Assert.Equal(1, kinds.GetValueOrDefault(AstroDefectKind.DeadPixel));
        Assert.Equal(1, kinds.GetValueOrDefault(AstroDefectKind.PossibleSatelliteStreak));
        Assert.Equal(4, defects.Count);
        var hot = defects.Single(d => d.Kind == AstroDefectKind.HotPixel);
        Assert.Equal((40.0, 150.0), (hot.X, hot.Y));
    }

    [Fact]
    public void StreakIsMaskedWithItsMarginAndATooLargeClaimIsRefused()
    {
        var plane = Frame();
        var background = BackgroundEstimator.Estimate(plane);

        var survey = DefectDetector.Trails(plane, background, Psf);

        Assert.True(survey.Any);
        Assert.Equal(1, survey.Count);
        Assert.True(survey.Mask!.IsMarked(100, 70));
        Assert.True(survey.Mask.IsMarked(100, 74)); // within the 4-pixel margin
        Assert.False(survey.Mask.IsMarked(100, 120));
        Assert.False(survey.Mask.IsMarked(40, 150)); // the hot pixel is no trail

        var refused = DefectDetector.Trails(plane, background, Psf, DefectOptions.Default with { MaxTrailCoverage = 0.01 });
        Assert.True(refused.Refused);
        Assert.False(refused.Any);
        Assert.Equal(survey.Coverage, refused.Coverage);
    }
}

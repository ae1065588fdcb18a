using System;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>
/// Fits an elliptical Gaussian to a star by second moments of its background-subtracted flux.
/// </summary>
/// <remarks>
/// The fit is closed form: the covariance of the star's intensity distribution is a Gaussian's to first order, so its major and minor widths
/// are the square roots of its eigenvalues and its angle is the eigenvector's. It is cruder than a least-squares Gaussian fit but far cheaper,
/// and two runs over the same frame agree bit for bit, which matters more than the last word of accuracy here.
/// </remarks>
public static class PsfFitter
{
    /// <summary>A Gaussian's standard deviation times this equals its full width at half maximum.</summary>
    private const double FwhmPerSigma = 2.354820045030949; // 2 * sqrt(2 ln 2)

    /// <summary>
    /// Large enough to hold a bright star's wings so that the tail is not silently discarded, capped so that one blown-out star cannot turn a
    /// measurement pass into a full-frame scan.
    /// </summary>
    public const int MaxWindowRadius = 16;
    /// <summary>
    /// The adaptive window never shrinks below this, even for a star whose area suggests a smaller
    /// one.
    /// </summary>
    public const int MinWindowRadius = 3;

    /// <summary>
    /// How many estimated standard deviations the measuring window reaches from the star's centre.
    /// </summary>
    private const double WindowSigmas = 2.5;

    /// <summary>Refines <paramref name="star"/> on <paramref name="plane"/>, or returns null when there is no signal to fit at all.</summary>
    public static StarShape? Fit(FloatPlane plane, BackgroundModel background, DetectedStar star, int? windowRadius = null)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(star);

        if (windowRadius is { } fixedRadius)
        {
            // A fixed radius skips both the refinement and the clamp, so it may exceed
            // MaxWindowRadius.
            ArgumentOutOfRangeException.ThrowIfLessThan(fixedRadius, 2);
            return Measure(plane, background, star, fixedRadius);
        }

        // Up to three passes: each measured width sets the window for the next, until the estimate settles.
        var sigma = 0.5 * Math.Sqrt(Math.Max(star.Area, 1) / Math.PI);
        StarShape? shape = null;
        for (var iteration = 0; iteration < 3; iteration++)
        {
            var radius = Math.Clamp((int)Math.Ceiling(WindowSigmas * sigma), MinWindowRadius, MaxWindowRadius);
            shape = Measure(plane, background, star, radius);
            if (shape is null) return null;

            // The next sigma comes from the mean FWHM. Once it changes by less than 0.05 px the
            // loop stops; otherwise the third pass's shape is returned as it stands.
            var refined = shape.Fwhm / FwhmPerSigma;
            if (refined <= 0) return shape;
            if (Math.Abs(refined - sigma) < 0.05) break;
            sigma = refined;
        }

        return shape;
    }

    private static StarShape? Measure(FloatPlane plane, BackgroundModel background, DetectedStar star, int radius)
    {
        // The window is centred on the rounded detection, and the centroid is then recomputed from
        // the flux.
        var cx = (int)Math.Round(star.X);
        var cy = (int)Math.Round(star.Y);

        double sum = 0, sx = 0, sy = 0;
        for (var y = cy - radius; y <= cy + radius; y++)
        {
            // The unsigned cast rejects both negative rows and rows past the end in a single
            // comparison.
            if ((uint)y >= (uint)plane.Height) continue;
            var row = plane.Row(y);
            for (var x = cx - radius; x <= cx + radius; x++)
            {
                if ((uint)x >= (uint)plane.Width) continue;
                var v = row[x] - background.SampleAt(x, y);
                // Only flux above the background counts, and NaN fails the test too, so noise
                // below the sky cannot cancel out the star.
                if (!(v > 0)) continue;
                sum += v;
                sx += v * x;
                sy += v * y;
            }
        }

        if (sum <= 0) return null;
        var mx = sx / sum;
        var my = sy / sum;

        double mxx = 0, myy = 0, mxy = 0;
        // This second pass needs the final centroid, so the window is read again rather than
        // accumulated in one go.
        for (var y = cy - radius; y <= cy + radius; y++)
        {
            if ((uint)y >= (uint)plane.Height) continue;
            var row = plane.Row(y);
            for (var x = cx - radius; x <= cx + radius; x++)
            {
                if ((uint)x >= (uint)plane.Width) continue;
                var v = row[x] - background.SampleAt(x, y);
                if (!(v > 0)) continue;
                var dx = x - mx;
                var dy = y - my;
                mxx += v * dx * dx;
                myy += v * dy * dy;
                mxy += v * dx * dy;
            }
        }

        mxx /= sum;
        myy /= sum;
        mxy /= sum;

        // A degenerate window, such as stars in a 0 or 1 pixel wide strip, cannot define a width.
        if (mxx <= 0 || myy <= 0) return null;

        // These are the eigenvalues of the symmetric 2x2 covariance. With mxx 4, myy 1 and mxy 0,
        // they are 4 and 1, giving a major FWHM of 4.71 px, a minor of 2.35 px and an eccentricity
        // of 0.866.
        var trace = 0.5 * (mxx + myy);
        var half = 0.5 * (mxx - myy);
        var spread = Math.Sqrt(half * half + mxy * mxy);
        var lambdaMajor = trace + spread;
        // Rounding can push the smaller eigenvalue just below zero, so it is floored at 0.
        var lambdaMinor = Math.Max(trace - spread, 0);

        // The covariance of a Gaussian with axes a and b rolls up to (a^2+b^2)/2 for the sum of the variances and (a^2-b^2)/2 for their
        // difference, so the axes come back out as FWHM = 2.354 * sqrt(eigenvalue) rather than being halved from the sum.
        if (lambdaMajor <= 0 || !double.IsFinite(lambdaMajor) || !double.IsFinite(lambdaMinor)) return null;

        var major = FwhmPerSigma * Math.Sqrt(lambdaMajor);
        var minor = FwhmPerSigma * Math.Sqrt(lambdaMinor);
        var eccentricity = Math.Sqrt(Math.Max(0, 1 - lambdaMinor / lambdaMajor));

        // The angle of the major eigenvector. Eigen vectors lose their direction, so the caller cannot tell +20 degrees from -160 degrees; the
        // value is kept in (-90, 90] for display and axis aggregation rather than as an implied direction of travel.
        var angle = 0.5 * Math.Atan2(2 * mxy, mxx - myy) * 180.0 / Math.PI;

        return new StarShape(major, minor, eccentricity, angle);
    }
}

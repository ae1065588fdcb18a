using SytaRio.Astro.Measure;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Register;

/// <summary>
/// Answers whether two pictures cover the same stretch of sky.
/// </summary>
/// <remarks>
/// The answer may be no even when a transform was found.  When too few stars
/// agree, the transform is still returned with the negative answer, so that a
/// caller that can live with a possible answer can use it.
/// </remarks>
public static class FieldIdentity
{
    /// <summary>Whether the two star lists describe the same field.</summary>
    /// <param name="first">Stars already found, standing still.</param>
    /// <param name="second">Stars from a picture that may be somewhere else.</param>
    /// <param name="firstWidth">Width of the picture the answer is meant for, for the overlap check.</param>
    /// <param name="firstHeight">Height of that picture.</param>
    /// <param name="secondWidth">Width of the other picture.</param>
    /// <param name="secondHeight">Height of the other picture.</param>
    /// <param name="options">Where to draw the line between a coincidence and a field.</param>
    /// <param name="matchOptions">How triangles are built and how much they must agree.</param>
    /// <param name="fitOptions">How the transform is searched for.</param>
    /// <param name="ct">Cancels the work.</param>
    public static FieldMatch Compare(
        IReadOnlyList<DetectedStar> first,
        IReadOnlyList<DetectedStar> second,
        int firstWidth = 0,
        int firstHeight = 0,
        int secondWidth = 0,
        int secondHeight = 0,
        FieldIdentityOptions? options = null,
        TriangleMatchOptions? matchOptions = null,
        TransformFitOptions? fitOptions = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        options ??= FieldIdentityOptions.Default;
        // Three stars are the minimum for one triangle. The candidate count is reported as 0.
        if (first.Count < 3 || second.Count < 3)
            return FieldMatch.Apart(0, "one of the frames has too few stars to make a triangle from");

        // The second frame is the one that is free to move, so it is the one the
        // triangles are built on and the transform is measured from.
        IReadOnlyList<StarMatch> matches = TriangleMatcher.Match(second, first, matchOptions, ct);
        TransformFit fit = TransformEstimator.Fit(second, first, matches, fitOptions, ct);
        fit = TransformEstimator.Refine(second, first, fit, matchOptions, fitOptions, ct);
        if (!fit.Succeeded)
            return FieldMatch.Apart(fit.CandidateCount, fit.FailureReason);

        // Overlap is measured before the verdict, so a negative answer still reports it.
        double overlap = Overlap(fit.Transform, firstWidth, firstHeight, secondWidth, secondHeight);
        // The bar scales with the candidates. With 40 candidates and a share of 0.25, Ceiling
        // gives 10, so 10 inliers are needed even if MinimumInliers is 8.
        int needed = Math.Max(options.MinimumInliers,
            (int)Math.Ceiling(fit.CandidateCount * options.MinimumInlierShare));
        if (fit.InlierCount < needed)
            return new FieldMatch(false, fit.Transform, fit.InlierCount, fit.CandidateCount,
                fit.ResidualRms, overlap,
                $"only {fit.InlierCount} stars agree where {needed} would be needed to be sure");
        return new FieldMatch(true, fit.Transform, fit.InlierCount, fit.CandidateCount,
            fit.ResidualRms, overlap, string.Empty);
    }

    /// <summary>
    /// Groups a night's worth of star lists by the field they come from.
    /// </summary>
    public static IReadOnlyList<int> Cluster(
        IReadOnlyList<IReadOnlyList<DetectedStar>> frames,
        FieldIdentityOptions? options = null,
        TriangleMatchOptions? matchOptions = null,
        TransformFitOptions? fitOptions = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(frames);
        int[] label = new int[frames.Count];
        // -1 marks a frame not yet given a group. Labels count up from 0 in order of each group's
        // first frame.
        Array.Fill(label, -1);
        int next = 0;
        for (int seed = 0; seed < frames.Count; seed++)
        {
            ct.ThrowIfCancellationRequested();
            if (label[seed] >= 0)
                continue;
            label[seed] = next;
            // Membership is tested against the seed only. A frame that matches a group member but
            // not the seed starts a group of its own.
            for (int other = seed + 1; other < frames.Count; other++)
                if (label[other] < 0
                    && Compare(frames[seed], frames[other],
                        options: options, matchOptions: matchOptions, fitOptions: fitOptions, ct: ct).SameField)
                    label[other] = next;
            next++;
        }
        return label;
    }

    /// <summary>
    /// How much of the first picture the second one lands on, from 0 to 1.
    /// </summary>
    /// <remarks>
    /// Computed rather than assumed to be big whenever a match is found at all.
    /// </remarks>
    public static double Overlap(AstroTransform transform, int firstWidth, int firstHeight, int secondWidth, int secondHeight)
    {
        // Widths and heights default to 0, so a caller that leaves them out gets NaN instead of a
        // made-up share.
        if (firstWidth < 1 || firstHeight < 1 || secondWidth < 1 || secondHeight < 1 || !transform.IsValid)
            return double.NaN;

        // Where the four corners of the second picture fall, clipped to the first.
        List<(double x, double y)> polygon =
        [
            transform.Apply(0, 0),
            transform.Apply(secondWidth, 0),
            transform.Apply(secondWidth, secondHeight),
            transform.Apply(0, secondHeight),
        ];
        // Each pass clips against one half-plane of the first picture's rectangle. True means the
        // boundary line is x equal to the given value.
        polygon = Clip(polygon,
            p => p.x >= 0, (a, b) => Cross(a, b, 0, true));
        polygon = Clip(polygon,
            p => p.x <= firstWidth, (a, b) => Cross(a, b, firstWidth, true));
        polygon = Clip(polygon,
            p => p.y >= 0, (a, b) => Cross(a, b, 0, false));
        polygon = Clip(polygon,
            p => p.y <= firstHeight, (a, b) => Cross(a, b, firstHeight, false));
        // Fewer than three vertices encloses no area, for example when the second picture lands
        // wholly outside.
        if (polygon.Count < 3)
            return 0;

        double area = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            (double x, double y) current = polygon[i];
            (double x, double y) after = polygon[(i + 1) % polygon.Count];
            // Shoelace sum. A 100 by 100 square gives 20000 here, which is halved to an area of
            // 10000.
            area += current.x * after.y - after.x * current.y;
        }
        // The area is divided by the first picture's area, so a larger second picture covering all
        // of it gives 1. Min caps any rounding above that.
        return Math.Min(1, Math.Abs(area) / 2 / ((double)firstWidth * firstHeight));
    }

    // Standard Sutherland-Hodgman, one edge of the target rectangle at a time.
    private static List<(double x, double y)> Clip(
        List<(double x, double y)> polygon,
        Func<(double x, double y), bool> inside,
        Func<(double x, double y), (double x, double y), (double x, double y)> crossing)
    {
        var result = new List<(double x, double y)>(polygon.Count + 4);
        for (int i = 0; i < polygon.Count; i++)
        {
            (double x, double y) current = polygon[i];
            (double x, double y) before = polygon[(i + polygon.Count - 1) % polygon.Count];
            bool currentInside = inside(current);
            bool beforeInside = inside(before);
            if (currentInside)
            {
                if (!beforeInside)
                    result.Add(crossing(before, current));
                result.Add(current);
            }
            else if (beforeInside)
                result.Add(crossing(before, current));
        }
        return result;
    }

    // The vertical test and the horizontal test need the same arithmetic with the
    // two coordinates swapped, so one helper does the interpolation either way
    // rather than two near-copies.
    private static (double x, double y) Cross((double x, double y) a, (double x, double y) b, double at, bool vertical)
    {
        if (vertical)
        {
            double along = b.x - a.x;
            // A near-zero run would divide by almost nothing, so the crossing falls back to a's
            // other coordinate.
            double fraction = Math.Abs(along) < 1e-12 ? 0 : (at - a.x) / along;
            return (at, a.y + fraction * (b.y - a.y));
        }
        else
        {
            double along = b.y - a.y;
            double fraction = Math.Abs(along) < 1e-12 ? 0 : (at - a.y) / along;
            return (a.x + fraction * (b.x - a.x), at);
        }
    }
}

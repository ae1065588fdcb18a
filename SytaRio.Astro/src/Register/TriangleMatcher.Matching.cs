using System;
using System.Collections.Generic;
using System.Threading;
using SytaRio.Astro.Measure;

namespace SytaRio.Astro.Register;

/// <summary>
/// Establishes one-to-one star correspondence through invariant triangle
/// descriptors. Matching triangle sides as ratios makes the pattern independent
/// of translation, rotation and scale, which is exactly what an unknown
/// shift-rotate-scale transform requires. Each agreeing triangle votes for its
/// three vertex pairings, so one accidental triangle cannot create a match.
/// </summary>
public static class TriangleMatcher
{
    private readonly record struct Triangle(
        int IndexA,
        int IndexB,
        int IndexC,
        double RatioB,
        double RatioC,
        bool Clockwise);

    /// <param name="source">Measured frame.</param>
    /// <param name="reference">Measured reference frame (catalogue or stacked
    /// master), brightest stars first.</param>
    /// <param name="options">Matching options.</param>
    /// <returns>Accepted one-to-one correspondences, strongest support first.</returns>
    public static IReadOnlyList<StarMatch> Match(
        IReadOnlyList<DetectedStar> source,
        IReadOnlyList<DetectedStar> reference,
        TriangleMatchOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(reference);

        options ??= TriangleMatchOptions.Default;
        // A triangle needs three stars, so a smaller setting is raised to 3.
        int triangleStars = Math.Max(3, options.TriangleStars);

        // Only the first TriangleStars entries of each list are used, because the triangle count
        // grows with the cube of the star count. For example, 30 stars give 4060 triangles.
        int sourceCount = Math.Min(source.Count, triangleStars);
        int referenceCount = Math.Min(reference.Count, triangleStars);
        if (sourceCount < 3 || referenceCount < 3)
        {
            return Array.Empty<StarMatch>();
        }

        var sourceTriangles = BuildTriangles(source, sourceCount, options, ct);
        var referenceTriangles = BuildTriangles(reference, referenceCount, options, ct);
        // Every triangle can be rejected by the shape filters in Describe, and then no votes are
        // possible.
        if (sourceTriangles.Count == 0 || referenceTriangles.Count == 0)
        {
            return Array.Empty<StarMatch>();
        }

        // Bucket the reference triangles on a ratio grid the width of the
        // tolerance, so each source triangle probes only its neighbourhood.
        var grid = new Dictionary<(int, int), List<Triangle>>();
        foreach (var triangle in referenceTriangles)
        {
            // With the cell width equal to the tolerance, two ratios within tolerance of each
            // other differ by at most one cell. The 3×3 probe below therefore cannot miss a
            // compatible triangle. For example, with tolerance 0.01, ratio 0.355 falls in cell 35.
            var cell = Cell(triangle, options.RatioTolerance);
            if (!grid.TryGetValue(cell, out var bucket))
            {
                grid[cell] = bucket = new List<Triangle>();
            }
            bucket.Add(triangle);
        }

        var votes = new Dictionary<(int Source, int Reference), int>();
        foreach (var triangle in sourceTriangles)
        {
            ct.ThrowIfCancellationRequested();
            var (cellRow, cellColumn) = Cell(triangle, options.RatioTolerance);

            for (int row = -1; row <= 1; row++)
            {
                for (int column = -1; column <= 1; column++)
                {
                    if (!grid.TryGetValue((cellRow + row, cellColumn + column), out var bucket))
                    {
                        continue;
                    }

                    foreach (var candidate in bucket)
                    {
                        if (Math.Abs(triangle.RatioB - candidate.RatioB) > options.RatioTolerance
                            || Math.Abs(triangle.RatioC - candidate.RatioC) > options.RatioTolerance)
                        {
                            continue;
                        }

                        // Reflections are excluded: a genuine shift-rotate-scale
                        // preserves orientation.
                        if (triangle.Clockwise != candidate.Clockwise)
                        {
                            continue;
                        }

                        // The vertices were ordered by opposite side length in Describe, so A
                        // pairs with A, B with B and C with C. A star pair seen in many agreeing
                        // triangles builds up votes.
                        Vote(votes, triangle.IndexA, candidate.IndexA);
                        Vote(votes, triangle.IndexB, candidate.IndexB);
                        Vote(votes, triangle.IndexC, candidate.IndexC);
                    }
                }
            }
        }

        return Resolve(votes, options);
    }

    private static void Vote(
        Dictionary<(int Source, int Reference), int> votes,
        int source,
        int reference)
    {
        // GetValueOrDefault starts a new pair at 0, so its first vote stores 1.
        votes[(source, reference)] = votes.GetValueOrDefault((source, reference)) + 1;
    }

    /// <summary>
    /// Greedy mutual-best assignment: a pair survives only if it is the strongest
    /// candidate for both endpoints. This keeps the result injective and ignores
    /// contradictory secondary votes.
    /// </summary>
    private static List<StarMatch> Resolve(
        Dictionary<(int Source, int Reference), int> votes,
        TriangleMatchOptions options)
    {
        var bestForSource = new Dictionary<int, (int Reference, int Votes)>();
        var bestForReference = new Dictionary<int, (int Source, int Votes)>();

        foreach (var ((source, reference), count) in votes)
        {
            int support = count;
            // Pairs below MinimumVotes never become a best candidate, so a star with only weak
            // pairings gets no match at all.
            if (support < options.MinimumVotes)
            {
                continue;
            }

            // A strict comparison means the pair met first keeps the place on equal support.
            if (!bestForSource.TryGetValue(source, out var current) || support > current.Votes)
            {
                bestForSource[source] = (reference, support);
            }

            if (!bestForReference.TryGetValue(reference, out var mirror) || support > mirror.Votes)
            {
                bestForReference[reference] = (source, support);
            }
        }

        var matches = new List<StarMatch>(bestForSource.Count);
        foreach (var (source, (reference, support)) in bestForSource)
        {
            // A source whose best reference prefers another source is dropped, not moved to its
            // second choice. For example, source 4 → ref 7 (9 votes) is lost when ref 7's best is
            // source 2 with 12.
            if (bestForReference.TryGetValue(reference, out var mirror) && mirror.Source == source)
            {
                matches.Add(new StarMatch(source, reference, support));
            }
        }

        // Ties on votes are broken by index, so the output order does not depend on dictionary
        // enumeration order.
        matches.Sort((x, y) =>
        {
            int byVotes = y.Votes.CompareTo(x.Votes);
            if (byVotes != 0)
            {
                return byVotes;
            }

            int bySource = x.SourceIndex.CompareTo(y.SourceIndex);
            return bySource != 0 ? bySource : x.ReferenceIndex.CompareTo(y.ReferenceIndex);
        });

        return matches;
    }

    /// <summary>
    /// Cell of the ratio grid. Uses floor rather than truncation so cell
    /// neighbourhoods remain valid for negative coordinates.
    /// </summary>
    private static (int Row, int Column) Cell(Triangle triangle, double tolerance)
    {
        return (
            (int)Math.Floor(triangle.RatioB / tolerance),
            (int)Math.Floor(triangle.RatioC / tolerance));
    }

    /// <summary>
    /// Enumerates triangles over the brightest <paramref name="count"/> stars.
    /// Brightness order puts the most distinctive, best-measured triangles first
    /// and guarantees deterministic output. Triangles that are too flat, too
    /// small or near-isoceles are skipped because their vertex order is not
    /// recoverable from noise.
    /// </summary>
    private static List<Triangle> BuildTriangles(
        IReadOnlyList<DetectedStar> stars,
        int count,
        TriangleMatchOptions options,
        CancellationToken ct)
    {
        // count³/6 approximates the number of triples. For example, 30 stars give 4500 against an
        // exact 4060.
        var result = new List<Triangle>(count * count * count / 6);

        for (int a = 0; a < count - 2; a++)
        {
            ct.ThrowIfCancellationRequested();

            for (int b = a + 1; b < count - 1; b++)
            {
                for (int c = b + 1; c < count; c++)
                {
                    var triangle = Describe(stars, a, b, c, options);
                    if (triangle is not null)
                    {
                        result.Add(triangle.Value);
                    }
                }
            }
        }

        return result;
    }

    private static Triangle? Describe(
        IReadOnlyList<DetectedStar> stars,
        int i,
        int j,
        int k,
        TriangleMatchOptions options)
    {
        var sa = stars[i];
        var sb = stars[j];
        var sc = stars[k];

        double ab = Distance(sa, sb);
        double ac = Distance(sa, sc);
        double bc = Distance(sb, sc);

        // Order vertices by the length of the side they oppose, longest first.
        int longA = i;
        int longB = j;
        int longC = k;
        double side = bc;
        double longSide = ac;
        double shortSide = ab;

        // These three compare-and-swap steps sort the sides longest first. Each vertex index
        // travels with the side it opposes, so longA ends up opposite the longest side.
        if (longSide > side)
        {
            (side, longSide) = (longSide, side);
            (longA, longB) = (longB, longA);
        }
        if (shortSide > longSide)
        {
            (longSide, shortSide) = (shortSide, longSide);
            (longB, longC) = (longC, longB);
        }
        if (longSide > side)
        {
            (side, longSide) = (longSide, side);
            (longA, longB) = (longB, longA);
        }

        // This check is on the longest side, in the same units as the star X/Y coordinates.
        if (side < options.MinimumLongestSide)
        {
            return null;
        }

        // Both ratios lie in (0, 1], with ratioC ≤ ratioB. For example, sides 100, 80 and 30 give
        // (0.8, 0.3).
        double ratioB = longSide / side;
        double ratioC = shortSide / side;

        // When the shortest side is a small fraction of the longest, the ratios depend mostly on
        // the position error of its two close vertices.
        if (ratioC < options.MinimumThinness)
        {
            return null;
        }

        // A triangle whose middle side nearly equals the longest or the shortest
        // side is near-isoceles, leaving its vertex assignment to noise.
        if (Math.Abs(ratioB - 1.0) < options.RatioTolerance
            || Math.Abs(ratioB - ratioC) < options.RatioTolerance)
        {
            return null;
        }

        var vertexA = stars[longA];
        var vertexB = stars[longB];
        var vertexC = stars[longC];
        // The cross product of AB and AC is taken after the vertices are ordered, so the
        // orientation flag compares the same corners in both frames. A mirrored pattern flips its
        // sign.
        double cross = (vertexB.X - vertexA.X) * (vertexC.Y - vertexA.Y)
                     - (vertexB.Y - vertexA.Y) * (vertexC.X - vertexA.X);

        return new Triangle(longA, longB, longC, ratioB, ratioC, cross < 0);
    }

    private static double Distance(DetectedStar a, DetectedStar b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

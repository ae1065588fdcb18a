using System ;
using System.Collections.Generic ;
using System.Linq ;
using System.Threading ;

using SytaRio.Astro.Measure ;
using SytaRio.Core.Models ;

namespace SytaRio.Astro.Register ;

/// <summary>
/// Tells a correspondence of stars from a model of how two frames are related.
/// </summary>
/// <remarks>
/// Two correspondences drawn at random propose a transform, and every other
/// correspondence is asked whether it agrees (RANSAC).  The proposal most of
/// them agree with is kept and fitted again from all of its agreeing stars.
/// </remarks>
public static class TransformEstimator
{
    /// <summary>
    /// Tells the transform between two sets of measured stars.
    /// </summary>
    public static TransformFit Fit ( IReadOnlyList <DetectedStar> source ,
                                     IReadOnlyList <DetectedStar> reference ,
                                     IReadOnlyList <StarMatch> matches ,
                                     TransformFitOptions? options = null ,
                                     CancellationToken ct = default )
    {
        ArgumentNullException.ThrowIfNull ( source ) ;
        ArgumentNullException.ThrowIfNull ( reference ) ;
        ArgumentNullException.ThrowIfNull ( matches ) ;

        var pairs = new List <( (double X, double Y) Source, (double X, double Y) Reference )> ( matches.Count ) ;
        foreach ( var match in matches )
        {
            // The unsigned cast turns a negative index into a huge value, so one comparison
            // rejects both negative and too-large indexes. Such matches are skipped rather than
            // thrown on.
            if ( ( unchecked ( ( uint ) match.SourceIndex ) ) >= source.Count
              || ( unchecked ( ( uint ) match.ReferenceIndex ) ) >= reference.Count ) continue ;

            var s = source [ match.SourceIndex ] ;
            var r = reference [ match.ReferenceIndex ] ;

            pairs.Add ( ( ( s.X, s.Y ), ( r.X, r.Y ) ) ) ;
        }

        return Fit ( pairs, options, ct ) ;
    }

    /// <summary>
    /// Tells the transform from correspondences in image coordinates.
    /// </summary>
    public static TransformFit Fit ( IReadOnlyList <((double X, double Y) Source, (double X, double Y) Reference)> pairs,
                                     TransformFitOptions? options = null,
                                     CancellationToken ct = default )
    {
        ArgumentNullException.ThrowIfNull ( pairs ) ;
        options ??= TransformFitOptions.Default ;

        // Two correspondences are the fewest that fix a similarity.
        if ( pairs.Count < 2 )
            return TransformFit.Failed ( pairs.Count, "fewer than two correspondences" ) ;

        var (transform, inliers) = FindConsensus ( pairs, options, ct ) ;

        if ( inliers.Count < 2 )
            return TransformFit.Failed ( pairs.Count, "no transform matched more than one star" ) ;

        // Computed before judging, so rejected fits still report their residual.
        var residual = ResidualRms ( pairs, inliers, transform ) ;

        if ( inliers.Count < options.MinimumInliers )
        {
            return new TransformFit (
                transform,
                inliers.Count,
                pairs.Count,
                residual,
                false,
                $"only {inliers.Count} stars agreed, {options.MinimumInliers} needed" ) ;
        }

        // A NaN residual makes the greater-than test false, so without the finiteness check it
        // would pass.
        if ( ! double.IsFinite ( residual ) || residual > options.MaximumResidualRms )
        {
            return new TransformFit (
                transform,
                inliers.Count,
                pairs.Count,
                residual,
                false,
                $"stars agreed only to {residual:0.00} px, {options.MaximumResidualRms:0.00} px allowed" ) ;
        }

        // For example, a scale of 1.03 gives 0.03, reported as 3.0%.
        var deviation = Math.Abs ( transform.Scale - 1.0 ) ;
        if ( deviation > options.MaximumScaleDeviation )
        {
            return new TransformFit (
                transform,
                inliers.Count,
                pairs.Count,
                residual,
                false,
                $"the fit implies a scale change of {deviation * 100.0:0.0}%, which one lens cannot do" ) ;
        }

        return new TransformFit ( transform, inliers.Count, pairs.Count, residual, true, string.Empty ) ;
    }

    /// <summary>
    /// Tightens a fit by matching the frames against the fit itself.
    /// </summary>
    /// <remarks>
    /// Having a fit, the frames can be matched again — this time by position,
    /// against the fit's own prediction.  A new fit is kept only while it
    /// succeeds and agrees with more stars, or with as many at a smaller
    /// residual.
    /// </remarks>
    public static TransformFit Refine ( IReadOnlyList <DetectedStar> source,
                                        IReadOnlyList <DetectedStar> reference,
                                        TransformFit initial,
                                        TriangleMatchOptions? matchOptions = null,
                                        TransformFitOptions? options = null,
                                        CancellationToken ct = default )
    {
        ArgumentNullException.ThrowIfNull ( source ) ;
        ArgumentNullException.ThrowIfNull ( reference ) ;
        ArgumentNullException.ThrowIfNull ( initial ) ;

        // A failed or invalid fit is returned unchanged.
        if ( ! initial.Succeeded || ! initial.Transform.IsValid )
            return initial ;

        matchOptions ??= TriangleMatchOptions.Default ;
        options      ??= TransformFitOptions.Default ;

        // Takes the first stars of each list up to the larger of the two limits, 200 by default.
        var stars = Math.Max ( matchOptions.TriangleStars, matchOptions.MatchStars ) ;

        var a = source.Take ( stars ).ToList () ;
        var b = reference.Take ( stars ).ToList () ;

        var fit = initial ;

        // At most two rounds, each matching against the latest accepted fit.
        for ( var round = 0 ; round < 2 ; round++ )
        {
            ct.ThrowIfCancellationRequested () ;

            // The search radius is never narrower than the inlier tolerance, and a factor below 1
            // counts as 1. For example, a 2 px tolerance with factor 3 searches 6 px.
            var pairs = NearestMatches ( a, b, fit.Transform, ( options.InlierTolerance * Math.Max ( 1.0, options.RefineSearchFactor ) ), ct ) ;

            // Too few mutual matches keeps the current fit.
            if ( pairs.Count < options.MinimumInliers ) break ;

            var candidate = Fit ( pairs, options, ct ) ;

            // The candidate must gain stars, or keep as many at a smaller residual. A finite
            // residual beats a non-finite one.
            var improved =
                ( candidate.InlierCount > fit.InlierCount )
                || ( candidate.InlierCount == fit.InlierCount
                  && double.IsFinite ( candidate.ResidualRms )
                  && ( ! double.IsFinite ( fit.ResidualRms ) || ( candidate.ResidualRms < fit.ResidualRms ) ) ) ;

            // Stops at the first round that fails or does not improve, so the last accepted fit is
            // returned.
            if ( ! candidate.Succeeded || ! improved ) break ;

            fit = candidate ;
        }

        return fit ;
    }

    /// <summary>
    /// Binds every star to the nearest star the transform predicts for it.
    /// </summary>
    private static List <((double X, double Y) Source, (double X, double Y) Reference)> NearestMatches (
        IReadOnlyList <DetectedStar> source,
        IReadOnlyList <DetectedStar> reference,
        AstroTransform transform,
        double tolerance,
        CancellationToken ct )
    {
        // The cell is never smaller than the tolerance, so every reference star within tolerance
        // of a prediction lies in the 3×3 block of cells around it. The 1 px floor keeps cell
        // indexes bounded when the tolerance is tiny.
        var cell = Math.Max ( tolerance, 1.0 ) ;

        var buckets = new Dictionary <(int X, int Y), List <int>> () ;

        for ( var i = 0 ; i < reference.Count ; i++ )
        {
            // Floor rather than an int cast, which truncates toward zero and would merge the cells
            // on either side of zero. For example, X = -3 with a 6 px cell gives cell -1, not 0.
            var key = ( ( int ) Math.Floor ( reference [ i ].X / cell ),
                          ( int ) Math.Floor ( reference [ i ].Y / cell ) ) ;

            if ( ! buckets.TryGetValue ( key, out var list ) )
                buckets [ key ] = list = new() ;

            list.Add ( i ) ;
        }

        var forward       = new int    [ source.Count ] ;
        var forwardSquare = new double [ source.Count ] ;
        Array.Fill ( forward, - 1 ) ;
        Array.Fill ( forwardSquare, double.MaxValue ) ;

        var backward       = new int    [ reference.Count ] ;
        var backwardSquare = new double [ reference.Count ] ;
        Array.Fill ( backward, - 1 ) ;
        Array.Fill ( backwardSquare, double.MaxValue ) ;

        var squared = tolerance * tolerance ;

        for ( var s = 0 ; s < source.Count ; s++ )
        {
            ct.ThrowIfCancellationRequested () ;

            var (px, py) = transform.Apply ( source [ s ].X, source [ s ].Y ) ;

            var cx = ( int ) Math.Floor ( px / cell ) ;
            var cy = ( int ) Math.Floor ( py / cell ) ;

            for ( var dx = - 1 ; dx <= 1 ; dx++ )
            {
                for ( var dy = - 1 ; dy <= 1 ; dy++ )
                {
                    if ( ! buckets.TryGetValue ( ( cx + dx, cy + dy ), out var list ) ) continue ;

                    foreach ( var r in list )
                    {
                        var ex = reference [ r ].X - px ;
                        var ey = reference [ r ].Y - py ;
                        var d  = ex * ex + ey * ey ;

                        // Cells in the 3×3 block reach past the tolerance at their corners, so
                        // distance still has to be checked.
                        if ( d > squared ) continue ;

                        // Strict less-than, so among equal distances the first star found is kept.
                        if ( d < forwardSquare [ s ] )
                        {
                            forwardSquare [ s ] = d ;
                            forward       [ s ] = r ;
                        }

                        // A reference star keeps the closest source over all sources. Together
                        // with forward this gives the mutual-nearest test below.
                        if ( d < backwardSquare [ r ] )
                        {
                            backwardSquare [ r ] = d ;
                            backward       [ r ] = s ;
                        }
                    }
                }
            }
        }

        var result = new List <((double X, double Y) Source, (double X, double Y) Reference)> ( source.Count ) ;

        for ( var s = 0 ; s < source.Count ; s++ )
        {
            var r = forward [ s ] ;

            //
            // Both nearest :  a crowded patch does not bind twice

            if ( r < 0 || backward [ r ] != s ) continue ;

            result.Add ( ( ( source [ s ].X, source [ s ].Y ), ( reference [ r ].X, reference [ r ].Y ) ) ) ;
        }

        return result ;
    }

    /// <summary>
    /// Tells every transform a correspondence implies, populations apart.
    /// </summary>
    /// <remarks>
    /// A frame from a broken capture has fragments at two or three
    /// displacements that all fit.  Fitting the largest of them alone decides
    /// the whole sequence, so every fragment is fitted and each is judged the
    /// way the single fit is judged.
    /// </remarks>
    public static IReadOnlyList <TransformFit> FitAll (
        IReadOnlyList <((double X, double Y) Source, (double X, double Y) Reference)> pairs,
        TransformFitOptions? options = null,
        int maximumPopulations = 3,
        int minimumPopulationSize = 4,
        CancellationToken ct = default )
    {
        ArgumentNullException.ThrowIfNull ( pairs ) ;

        options ??= TransformFitOptions.Default ;

        var remaining = pairs.ToList () ;
        var fits      = new List <TransformFit> () ;

        for ( var population = 0 ; population < maximumPopulations && remaining.Count >= 2 ; population++ )
        {
            ct.ThrowIfCancellationRequested () ;

            var (transform, inliers) = FindConsensus ( remaining, options, ct ) ;

            // Stops the whole search, so no smaller population after this one is looked for.
            if ( inliers.Count < minimumPopulationSize ) break ;

            // Inlier indexes refer to remaining, so the subset is taken before remaining is
            // replaced.
            var subset = inliers.Select ( index => remaining [ index ] ).ToList () ;

            // Falls back to the consensus transform when the least-squares solve is invalid.
            var refined  = Solve ( subset ) ;
            var residual = ResidualRms (
                subset,
                Enumerable.Range ( 0, subset.Count ).ToList (),
                refined.IsValid ? refined : transform ) ;

            // Success needs enough inliers, a small enough residual and a scale within the allowed
            // deviation. The pair count passed is
            // what remained at this population, not the original total.
            fits.Add (
                new TransformFit (
                    refined.IsValid ? refined : transform,
                    inliers.Count,
                    remaining.Count,
                    residual,
                    inliers.Count >= options.MinimumInliers && residual <= options.MaximumResidualRms
                        && Math.Abs ( ( refined.IsValid ? refined : transform ).Scale - 1.0 ) <= options.MaximumScaleDeviation,
                    string.Empty ) ) ;

            // Removes this population so the next search sees only the rest. Indexes shift after
            // removal.
            var consumed = inliers.ToHashSet () ;

            remaining = remaining
                .Where ( (_, index) => ! consumed.Contains ( index ) )
                .ToList () ;
        }

        return fits ;
    }

    /// <summary>
    /// Finds the transform shared by the most correspondences.
    /// </summary>
    private static (AstroTransform Transform, List <int> Inliers) FindConsensus (
        IReadOnlyList <((double X, double Y) Source, (double X, double Y) Reference)> pairs,
        TransformFitOptions options,
        CancellationToken ct )
    {
        // A fresh generator with the configured seed, so the same pairs and options always give
        // the same result.
        var random          = new Random ( options.Seed ) ;
        var squaredTolerance = options.InlierTolerance * options.InlierTolerance ;

        var bestInliers   = new List <int> () ;
        var bestTransform = AstroTransform.Identity ;

        for ( var iteration = 0 ; iteration < options.Iterations ; iteration++ )
        {
            ct.ThrowIfCancellationRequested () ;

            var i = random.Next ( pairs.Count ) ;
            var j = random.Next ( pairs.Count ) ;

            // A draw of the same index twice still uses up an iteration.
            if ( i == j ) continue ;

            // Two correspondences determine a similarity exactly.
            var hypothesis = Solve ( new [] { pairs [ i ], pairs [ j ] } ) ;

            if ( ! hypothesis.IsValid ) continue ;

            var inliers = Consensus ( pairs, hypothesis, squaredTolerance ) ;

            // Strictly more, so the earliest hypothesis with a given count wins.
            if ( inliers.Count <= bestInliers.Count ) continue ;

            bestInliers   = inliers ;
            bestTransform = hypothesis ;

            //
            // As soon as a pair agrees with all the others there is nothing
            // left to search for.

            if ( inliers.Count == pairs.Count ) break ;
        }

        // With 24 pairs or fewer, trying every pair costs at most 276 hypotheses.
        if ( bestInliers.Count < options.MinimumInliers && pairs.Count <= 24 )
        {
            //
            // Few pairs and too little agreement, so try every pair of them.

            for ( var i = 0 ; i < pairs.Count - 1 ; i++ )
            {
                for ( var j = i + 1 ; j < pairs.Count ; j++ )
                {
                    ct.ThrowIfCancellationRequested () ;

                    var hypothesis = Solve ( new [] { pairs [ i ], pairs [ j ] } ) ;

                    if ( ! hypothesis.IsValid ) continue ;

                    var inliers = Consensus ( pairs, hypothesis, squaredTolerance ) ;

                    if ( inliers.Count <= bestInliers.Count ) continue ;

                    bestInliers   = inliers ;
                    bestTransform = hypothesis ;
                }
            }
        }

        // Returned unrefitted. Callers treat fewer than two inliers as failure or as the end of
        // the search.
        if ( bestInliers.Count < 2 )
            return ( bestTransform, bestInliers ) ;

        var final = Solve ( bestInliers.Select ( index => pairs [ index ] ).ToList () ) ;

        if ( final.IsValid )
        {
            //
            // Accept the refined fit only if it keeps at least as much.

            var refined = Consensus ( pairs, final, squaredTolerance ) ;

            // On an equal count the least-squares version is preferred. The transform is then
            // re-solved from the new inlier set.
            if ( refined.Count >= bestInliers.Count )
            {
                bestInliers   = refined ;
                bestTransform = Solve ( refined.Select ( index => pairs [ index ] ).ToList () ) ;
            }
        }

        return ( bestTransform, bestInliers ) ;
    }

    /// <summary>
    /// Tells the transform that takes every source point to its reference point.
    /// </summary>
    /// <remarks>
    /// A similarity (translation, rotation, scale) is fitted by least squares
    /// about the centroids of both point sets.
    /// </remarks>
    public static AstroTransform Solve (
        IReadOnlyList <((double X, double Y) Source, (double X, double Y) Reference)> pairs)
    {
        ArgumentNullException.ThrowIfNull ( pairs ) ;

        // An empty set gives identity rather than dividing by zero.
        if ( pairs.Count == 0 )
            return AstroTransform.Identity ;

        double sx = 0, sy = 0, rx = 0, ry = 0 ;

        foreach ( var (source, reference) in pairs )
        {
            sx += source.X ;
            sy += source.Y ;
            rx += reference.X ;
            ry += reference.Y ;
        }

        sx /= pairs.Count ;
        sy /= pairs.Count ;
        rx /= pairs.Count ;
        ry /= pairs.Count ;

        double numeratorA = 0, numeratorB = 0, denominator = 0 ;

        foreach ( var (source, reference) in pairs )
        {
            var dxs = source.X    - sx ;
            var dys = source.Y    - sy ;
            var dxr = reference.X - rx ;
            var dyr = reference.Y - ry ;

            // These sums give a = scale·cos θ and b = scale·sin θ about the centroids. For
            // example, sources (0,0),(1,0) and references (0,0),(0,2) give a = 0 and b = 2, a 90°
            // turn at scale 2.
            numeratorA  += dxr * dxs + dyr * dys ;
            numeratorB  += dyr * dxs - dxr * dys ;
            denominator += dxs * dxs + dys * dys ;
        }

        // Coinciding source points, a single pair among them, leave nothing to fix rotation or
        // scale, so identity is returned.
        if ( denominator <= 0.0 || ! double.IsFinite ( denominator ) )
            return AstroTransform.Identity ;

        var a = numeratorA / denominator ;
        var b = numeratorB / denominator ;

        // The translation carries the source centroid onto the reference centroid. In the example
        // above both offsets are 0.
        return new AstroTransform (
            a,
            b,
            rx - ( a * sx - b * sy ),
            ry - ( b * sx + a * sy ) ) ;
    }

    /// <summary>
    /// Tells which correspondences a transform agrees with.
    /// </summary>
    private static List <int> Consensus (
        IReadOnlyList <((double X, double Y) Source, (double X, double Y) Reference)> pairs,
        AstroTransform transform,
        double squaredTolerance)
    {
        var result = new List <int>() ;

        for ( int i = 0 ; i < pairs.Count ; i++ )
        {
            var (source, reference) = pairs [ i ] ;

            var (px, py) = transform.Apply ( source.X, source.Y ) ;

            var dx = px - reference.X ;
            var dy = py - reference.Y ;

            // Compared squared to avoid a square root. A point exactly at the tolerance counts.
            if ( dx * dx + dy * dy <= squaredTolerance )
                result.Add ( i ) ;
        }

        return result ;
    }

    /// <summary>
    /// Root mean square residual of a transform over its inliers.
    /// </summary>
    private static double ResidualRms (
        IReadOnlyList <((double X, double Y) Source, (double X, double Y) Reference)> pairs,
        IReadOnlyList <int> inliers,
        AstroTransform transform )
    {
        // NaN with no inliers, which the finiteness check in Fit rejects.
        if ( inliers.Count == 0 ) return double.NaN ;

        double sum = 0.0 ;

        foreach ( var index in inliers )
        {
            var (source, reference) = pairs [ index ] ;

            var (px, py) = transform.Apply ( source.X, source.Y ) ;

            var dx = px - reference.X ;
            var dy = py - reference.Y ;

            sum += dx * dx + dy * dy ;
        }

        // For example, residuals of 3 and 4 px give sqrt((9 + 16) / 2) ≈ 3.54 px.
        return Math.Sqrt ( sum / inliers.Count ) ;
    }
}

using System ;

using SytaRio.Astro.Measure ;
using SytaRio.Core.Models ;

namespace SytaRio.Astro.Register ;

/// <summary>
/// One candidate correspondence :  a star in the frame to align paired with a
/// star in the reference it should land on.
/// </summary>
/// <param name="SourceIndex">Index into the source stars.</param>
/// <param name="ReferenceIndex">Index into the reference stars.</param>
/// <param name="Votes">
/// How many triangles agreed on this correspondence.  A correspondence held
/// together by a single triangle is very likely an accident.
/// </param>
public readonly record struct StarMatch ( int SourceIndex, int ReferenceIndex, int Votes ) ;

/// <summary>
/// How triangle matching proposes correspondences.
/// </summary>
public sealed record TriangleMatchOptions
{
    /// <summary>
    /// Brightest stars used to build triangles.  Kept small because the number
    /// of triangles grows with the cube of the star count.
    /// </summary>
    public int TriangleStars { get ; init ; } = 30 ;

    /// <summary>
    /// Brightest stars published as the matchable catalogue of a frame.
    /// </summary>
    /// <remarks>
    /// Far larger than <see cref="TriangleStars"/>, because the catalogue is
    /// not enumerated by triangles.  It is looked up : every star in one frame
    /// finds the stars in the other that lie within the registration
    /// tolerance.
    /// </remarks>
    public int MatchStars { get ; init ; } = 200 ;

    /// <summary>
    /// Longest relative difference between matching side ratios.  Translation,
    /// rotation and a single scale leave these exact, so the tolerance only has
    /// to absorb measurement noise.  Kept tight, because every extra candidate
    /// is a possible false match.
    /// </summary>
    public double RatioTolerance { get ; init ; } = 0.006 ;

    /// <summary>
    /// Smallest triangle accepted, in pixels on its longest side.  Very small
    /// triangles are a handful of pixels across, so their ratios are dominated
    /// by centroiding noise and they agree with far too many other triangles.
    /// </summary>
    public double MinimumLongestSide { get ; init ; } = 40.0 ;

    /// <summary>
    /// Triangles thinner than this are rejected.  A near collinear triplet has
    /// its ratios freely chosen by noise and it is a chance match against
    /// everything else.
    /// </summary>
    public double MinimumThinness { get ; init ; } = 0.04 ;

    /// <summary>
    /// Minimum vote a correspondence needs before it seeds a transform.
    /// </summary>
    public int MinimumVotes { get ; init ; } = 2 ;

    /// <summary>
    /// Defaults.
    /// </summary>
    public static TriangleMatchOptions Default { get ; } = new () ;
}

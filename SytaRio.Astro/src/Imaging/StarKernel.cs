using System;
using SytaRio.Astro.Measure;
namespace SytaRio.Astro.Imaging;

/// <summary>
/// The frame's own stellar PSF—the shape a star's light took in it—as one normalised
/// two-dimensional kernel.
/// </summary>
/// <remarks>
/// <para>
/// A deconvolution apportions a background-free frame between the stars and a smooth
/// sky residual, and without this it had one answer for both: a single row profile,
/// replicated down every row. Done to a real star field that can only be widening, so
/// a star came out as a one-pixel-tall sliver and rang horizontally across the frame.
/// A frame's stellar shape is one of its defining signatures and must stay that way
/// through the final statement of the frame, which is a rendering—the artistic branch
/// closes by reconstructing every non-stellar signal with a kernel and stacking it back
/// over a separate stellar layer (a <c>StarMask</c>), and it can only do that faithfully
/// if it has the kernel.
/// </para>
/// <para>
/// A value with equality rather than an interface: it is a small immutable measurement —
/// the radius, the taps, and whether they are a measurement at all—held in a bundle and
/// compared in a definition downstream, and none of that belongs behind a polymorphic
/// surface. The taps hold the measured FWHM, orientation and ellipticity in any
/// orientation, by construction, so "align to the traversal" has nothing to align and is
/// not a branch anywhere—the lesson the tilt handler was rewritten to apply. This is an
/// established statement about stellar shape and orientation (STN-009 through STN-013),
/// and this file's one concern is expressing it as numbers the archive can carry.
/// </para>
/// </remarks>
public readonly record struct StarKernel(int Radius, float[] Taps, bool Measured)
{
    /// <summary>
    /// The measured kernel for a frame, or <see cref="None"/> where the stellar shape
    /// was not measured—the same distinction <see cref="SkyFlatModel"/> and
    /// <see cref="RadialGain.Measured"/> make, so a defect in the measurement and a star
    /// that merely has broad wings are not confused.
    /// </summary>
    /// <remarks>
    /// The radius is 2.5 sigma, where a Gaussian still has about four per cent of its
    /// peak and a kernel truncated any shorter starts to shorten the wings and understate
    /// a bloom. It is capped at twenty-four pixels—longer than any defensible stellar
    /// profile, and what keeps a wing contaminated by a neighbour or a companion star from
    /// being taken as the star's own extent, which would inflate the kernel over most of
    /// the frame and in doing so flatten the very detail the deconvolution is recovering.
    /// A FWHM that is not a real positive number is returned as <see cref="None"/>: there
    /// is no shape to place, and every caller that takes off a stellar profile already
    /// falls back on a path that produces nothing.
    /// </remarks>
    public static StarKernel From(StarShape shape)
    {
        ArgumentNullException.ThrowIfNull(shape);

        // For example a FWHM of 3 pixels is a sigma of about 1.27.
        double sigmaMajor = shape.FwhmMajor / FwhmPerSigma;
        double sigmaMinor = shape.FwhmMinor / FwhmPerSigma;

        // A NaN or infinite FWHM fails IsFinite, and a zero or negative one fails the sign tests,
        // so only a real Gaussian is built.
        if (!double.IsFinite(sigmaMajor) ||
            !double.IsFinite(sigmaMinor) ||
            sigmaMajor <= 0.0 ||
            sigmaMinor <= 0.0)
        {
            return None;
        }

        // Sized from the major axis, so the square box also contains the narrower one. For example
        // a FWHM of 4 gives sigma ≈ 1.70, 2.5σ = 4.25, radius 5 and an 11 × 11 kernel; the cap of
        // 24 gives at most 49 × 49.
        int radius = Math.Clamp((int)Math.Ceiling(2.5 * sigmaMajor), 1, 24);
        int size = (2 * radius) + 1;
        var taps = new float[size * size];

        // PositionAngle gives the major axis: along = x cos θ + y sin θ runs along it,
        // and across = y cos θ − x sin θ is the orthogonal one.
        double theta = (shape.PositionAngleDegrees * Math.PI) / 180.0;
        double cosTheta = Math.Cos(theta);
        double sinTheta = Math.Sin(theta);

        double totalMass = 0;

        for (int row = -radius; row <= radius; row++)
        {
            for (int col = -radius; col <= radius; col++)
            {
                // The offset rotated into the star's own axes, so ellipticity in any orientation
                // is built into the taps.
                double along = (col * cosTheta) + (row * sinTheta);
                double across = (-col * sinTheta) + (row * cosTheta);

                double weight = Math.Exp(-0.5 *
                    (((along * along) / (sigmaMajor * sigmaMajor)) +
                     ((across * across) / (sigmaMinor * sigmaMinor))));

                // Row-major with the centre at index radius × size + radius, so a consumer can
                // index taps by offset alone.
                taps[((row + radius) * size) + (col + radius)] = (float)weight;
                totalMass += weight;
            }
        }

        if (totalMass <= 0)
        {
            return None;
        }

        // Normalised to unit sum, so convolving a frame does not shift its flux.
        for (int i = 0; i < taps.Length; i++)
        {
            taps[i] = (float)(taps[i] / totalMass);
        }

        // The kernel is always odd-sized and centred, so convolving with it does not shift stars
        // by half a pixel.
        return new StarKernel(radius, taps, Measured: true);
    }


    /// <summary>
    /// FWHM of a Gaussian in sigma, sqrt(8 ln 2)–derived: the same factor
    /// <c>StarMeasurement</c> uses to turn its fitted sigmas into FWHM, now stated once.
    /// </summary>
    private const double FwhmPerSigma = 2.354820045030949;


    /// <summary>
    /// No defensible stellar kernel: the shape was not measured, or it is not a real
    /// Gaussian. A deconvolution given this falls back on the frame's own row profile,
    /// and a final step given it refuses rather than widening an unmeasured shape.
    /// </summary>
    public static StarKernel None { get; } = new(0, [1f], Measured: false);
}

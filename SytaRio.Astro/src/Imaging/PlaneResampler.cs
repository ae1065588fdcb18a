using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Imaging;

/// <summary>
/// Reprojects a <see cref="FloatPlane"/> into the reference frame.
/// </summary>
/// <remarks>
/// <para>
/// One plane at a time, this is a different statement about memory from
/// registration. Stacking is column-major—every row must be open at once—because
/// every (column, sigma-clip) position is an independent problem. A resampled frame
/// has no such use: each output line, once written, is never read again. So
/// resampling writes rows strictly in order and holds the source a band at a time,
/// which is all registration of frame N+1 needs.
/// </para>
/// <para>
/// It is also the one place per-frame work earns a barrier. Registration's three
/// passes each sweep all frames, which forced an exchange barrier between them; done
/// here the three steps—debayer, correct, resample—are all per-frame and can be
/// chained through the scheduler without a pipeline stall at all.
/// </para>
/// <para>
/// The transform is taken as source-to-output and inverted for sampling; supporting
/// both directions would be a way to be wrong in two places. The interpolation runs
/// over linear values, gamma not yet applied.
/// </para>
/// <para>
/// A target any of whose taps would fall outside the source takes
/// <c>outside</c> instead of a value. The default is NaN,
/// not a clamp, black or zero: spill needs a kernel's width across a real boundary,
/// and where nothing projects there is nothing to sample, and a number would mean
/// "zero signal" downstream where NaN means what this means. NaN rather than 0 so a
/// blank collar can never be mistaken for a dark measurement later.
/// </para>
/// </remarks>
public static class PlaneResampler
{
    /// <summary>
    /// Resample <paramref name="source"/> through <paramref name="sourceToOutput"/>,
    /// which maps source pixels to output pixels, with no allocation per output
    /// pixel.
    /// </summary>
    public static FloatPlane Resample(FloatPlane source,
                                      AstroTransform sourceToOutput,
                                      int outputWidth,
                                      int outputHeight,
                                      ResampleKernel kernel = ResampleKernel.Lanczos3,
                                      float outside = float.NaN,
                                      CancellationToken ct = default)
    {
        // A zero-sized output would leave nothing to return, so both dimensions must be at least
        // one; a null source throws before any allocation.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputHeight, 1);

        // Checked before Inverse is read, because a degenerate transform has no inverse to sample
        // through.
        if (!sourceToOutput.IsValid)
        {
            throw new ArgumentException("The transform is degenerate.", nameof(sourceToOutput));
        }

        var output = FloatPlane.Allocate(outputWidth, outputHeight);
        AstroTransform outputToSource = sourceToOutput.Inverse;

        // Only A, B, Dx and Dy are read: the output-to-source map is x' = a·x − b·y + dx, y' = b·x
        // + a·y + dy, a rotation and scale plus shift, with no shear or perspective term.
        double a = outputToSource.A,
               b = outputToSource.B,
               dx = outputToSource.Dx,
               dy = outputToSource.Dy;

        // Radius and the two weight spans are fixed once for the whole plane; only their contents
        // change per pixel.
        int radius = Radius(kernel);

        // Eight taps cover the widest kernel here, Lanczos3 at 2 × 3 = 6. A kernel whose radius
        // exceeded four would overrun these spans.
        Span<float> weightsX = stackalloc float[8];
        Span<float> weightsY = stackalloc float[8];

        for (int outY = 0; outY < outputHeight; outY++)
        {
            ct.ThrowIfCancellationRequested();

            // Stepping each axis along its own vector, rather than multiplying the
            // absolute coordinates out on every pixel. The former is a double
            // addition; the latter is two multiply-subtracts a pixel, and this loop
            // runs width times height times the taps of a separable 2-D kernel.
            Span<float> outputRow = output.Row(outY);
            // The row's start is the map at outX = 0; the "a * 0" and "b * 0" terms are that zero
            // column written out.
            double srcX = a * 0 - b * outY + dx;
            double srcY = b * 0 + a * outY + dy;

            for (int outX = 0; outX < outputWidth; outX++)
            {
                outputRow[outX] = Sample(source,
                                         srcX,
                                         srcY,
                                         kernel,
                                         radius,
                                         weightsX,
                                         weightsY,
                                         outside);

                // One output column is (a, b) in source space. For example a = 1, b = 0, dx = 5
                // gives srcX = 5, 6, 7 … along the row.
                srcX += a;
                srcY += b;
            }
        }

        return output;
    }

    /// <summary>
    /// Sample at a fractional source position with a separable kernel, returning
    /// <paramref name="outside"/> when any tap would fall off the source.
    /// </summary>
    private static float Sample(FloatPlane source,
                                double x,
                                double y,
                                ResampleKernel kernel,
                                int radius,
                                Span<float> weightsX,
                                Span<float> weightsY,
                                float outside)
    {
        // Floor rather than truncation, so a position such as −0.3 goes to −1 and is rejected as
        // off the plane instead of rounding to 0.
        int baseX = (int)Math.Floor(x);
        int baseY = (int)Math.Floor(y);

        // The kernel is (2 * radius) wide starting at the floor, so it spans
        // [baseX - radius + 1, baseX + radius]. Every tap must be inside the
        // plane, because the row reader makes no guarantee for coordinates it was
        // not asked for and this is the level where summing zeros stops being
        // wrong: a clamped or zeroed tap here is a correlated dark edge across the
        // whole border of the image once the frames are stacked.
        if (baseX - radius + 1 < 0 ||
            baseX + radius >= source.Width ||
            baseY - radius + 1 < 0 ||
            baseY + radius >= source.Height)
        {
            return outside;
        }

        // Each fraction is in [0, 1) because the base is the floor, which is the range Weights is
        // written for.
        double fractionX = x - baseX;
        double fractionY = y - baseY;
        int size = 2 * radius;

        Weights(kernel, fractionX, radius, weightsX);
        Weights(kernel, fractionY, radius, weightsY);

        double value = 0;

        for (int tapY = 0; tapY < size; tapY++)
        {
            // Source rows are reached only through Row, one per vertical tap, and each row is
            // summed horizontally before the vertical weight is applied.
            Span<float> row = source.Row(baseY - radius + 1 + tapY);

            double line = 0;

            for (int tapX = 0; tapX < size; tapX++)
            {
                line += weightsX[tapX] * row[baseX - radius + 1 + tapX];
            }

            value += weightsY[tapY] * line;
        }

        // Summed in double and narrowed once, so rounding from the 36 Lanczos taps is not
        // accumulated in float.
        return (float)value;
    }

    /// <summary>
    /// The support of <paramref name="kernel"/> in pixels, in each direction from
    /// the floor of the source position.
    /// </summary>
    private static int Radius(ResampleKernel kernel)
    {
        // An unrecognised kernel gets 3, matching the Lanczos fallback in Weights, so radius and
        // weights always agree.
        return kernel switch
        {
            ResampleKernel.Lanczos3 => 3,
            ResampleKernel.CatmullRom => 2,
            ResampleKernel.Bilinear => 1,
            _ => 3,
        };
    }

    /// <summary>
    /// The (2 * radius) one-dimensional weights for a source coordinate with the
    /// given fractional offset from its floor. Weights are renormalised to sum to
    /// one, which is what makes a star whose phase differs between frames neither
    /// brighten nor fade once co-added.
    /// </summary>
    private static void Weights(ResampleKernel kernel,
                                double offset,
                                int radius,
                                Span<float> weights)
    {
        int size = 2 * radius;
        double total = 0;

        for (int tap = 0; tap < size; tap++)
        {
            // Tap 0 reaches to -(radius - 1), the last to radius, so the kernel is
            // centred on the position rather than leaning left by one pixel.
            double distance = offset - (tap - radius + 1);

            double weight = kernel switch
            {
                ResampleKernel.Lanczos3 => Lanczos(distance, radius),
                ResampleKernel.CatmullRom => CatmullRom(distance),
                ResampleKernel.Bilinear => Math.Max(0, 1 - Math.Abs(distance)),
                _ => Lanczos(distance, radius),
            };

            // Raw weights are stored first and divided afterwards, so the sum is taken over the
            // same values the taps receive.
            weights[tap] = (float)weight;
            total += weight;
        }

        if (total == 0)
        {
            // Unreachable for the kernels above at any offset in [0,1), but a
            // zero sum would make every tap NaN and there is no defensible value.
            return;
        }

        for (int tap = 0; tap < size; tap++)
        {
            weights[tap] = (float)(weights[tap] / total);
        }
    }

    /// <summary>The Catmull-Rom cubic.</summary>
    private static double CatmullRom(double distance)
    {
        distance = Math.Abs(distance);

        if (distance < 1)
        {
            // With the usual half-slope parameter: 1 at distance 0, and 1.5 − 2.5 + 1 = 0 at
            // distance 1.
            return 1.5 * distance * distance * distance
                 - 2.5 * distance * distance
                 + 1;
        }

        if (distance < 2)
        {
            // At distance 2 this is −4 + 10 − 8 + 2 = 0, so the cubic meets zero where support
            // ends.
            return -0.5 * distance * distance * distance
                 + 2.5 * distance * distance
                 - 4 * distance
                 + 2;
        }

        return 0;
    }

    /// <summary>
    /// The windowed sinc, sinc(x) * sinc(x / radius).
    /// </summary>
    private static double Lanczos(double distance, int radius)
    {
        distance = Math.Abs(distance);

        // The limit at zero is 1; the formula below would divide 0 by 0 there.
        if (distance < 1e-9)
        {
            return 1;
        }

        // Outside the window the weight is zero, which also keeps the taps at distance equal to
        // radius from carrying a value.
        if (distance >= radius)
        {
            return 0;
        }

        double pi = Math.PI * distance;

        return radius * Math.Sin(pi) * Math.Sin(pi / radius) / (pi * pi);
    }
}

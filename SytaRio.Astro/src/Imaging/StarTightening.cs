using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.Astro.Imaging;

/// <summary>
/// PSF-matched sharpening of star profiles: a Richardson–Lucy iteration against a Gaussian
/// star kernel estimated from the field.
/// </summary>
public static class StarTightening
{
    /// <summary>The iteration count at full strength.</summary>
    public const int MaximumIterations = 20;

    /// <summary>The catalogue eccentricity ceiling above which a star is left alone.</summary>
    public const double MaximumEccentricity = 0.8;

    /// <summary>The margin a tile's window extends past the tile's own edge, in star radii.</summary>
    public const int TileMarginRadii = 4;

    /// <summary>The side length of an interior tile, in pixels, before its margin.</summary>
    public const int TileSize = 768;

    /// <summary>The number of iterations at a 0–100 strength.</summary>
    public static int IterationsFor(int strengthPercent) =>
        (int)Math.Round(Math.Clamp(strengthPercent, 0, 100) / 100d * MaximumIterations);

    /// <summary>
    /// Sharpens a plane by the spatially varying model recorded for it: every tile is deconvolved
    /// against the Gaussian recorded for its own centre, from a window that reaches the whole star.
    /// </summary>
    /// <param name="pass">
    /// Reports the number of processed tiles after each one. Unmeasurable tiles are copied and
    /// not reported.
    /// </param>
    public static FloatPlane SharpenField(
        FloatPlane plane,
        Measure.PsfField field,
        int iterations,
        double floor = 0,
        IProgress<int> pass = null,
        IPlaneConvolver convolver = null,
        System.Threading.CancellationToken ct = default)
    {
        // A null field throws here even when iterations is zero and the plane would come back
        // untouched.
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(field);
        iterations = Math.Clamp(iterations, 0, MaximumIterations);

        // With nothing to do, the input instance itself is returned, not a copy, so a caller must
        // not write to the result expecting the input to survive.
        if (iterations == 0)
            return plane;

        // Ceiling division: a 2000-pixel width gives (2000 + 767) / 768 = 3 tiles, the last 464
        // wide. An empty plane still yields one tile, of zero width.
        int tilesX = Math.Max(1, (plane.Width + TileSize - 1) / TileSize);
        int tilesY = Math.Max(1, (plane.Height + TileSize - 1) / TileSize);
        // Every tile is either sharpened or copied into this plane, so no pixel of it is left
        // unwritten.
        FloatPlane result = FloatPlane.Allocate(plane.Width, plane.Height);
        int unitsDone = 0;

        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                ct.ThrowIfCancellationRequested();

                int x0 = tx * TileSize;
                int y0 = ty * TileSize;
                int tileW = Math.Min(TileSize, plane.Width - x0);
                int tileH = Math.Min(TileSize, plane.Height - y0);

                // The model is sampled at the tile's centre: for the 464-wide last tile starting
                // at 1536 that is x = 1768.
                StarKernel kernel = StarKernel.From(field.At(x0 + tileW / 2d, y0 + tileH / 2d));
                if (!kernel.Measured)
                {
                    // A tile with no recorded star is copied unchanged.
                    CopyInto(plane, result, x0, y0, tileW, tileH);
                    continue;
                }

                // The window extends TileMarginRadii star radii past the tile, so the stars at
                // its edge are deconvolved whole; trimming back keeps only the tile itself.
                int margin = kernel.Radius * TileMarginRadii;
                // The window is clipped to the plane, so at the image border it reaches less far;
                // the convolution's edge replication covers what lies beyond.
                int wx0 = Math.Max(0, x0 - margin);
                int wy0 = Math.Max(0, y0 - margin);
                int wx1 = Math.Min(plane.Width, x0 + tileW + margin);
                int wy1 = Math.Min(plane.Height, y0 + tileH + margin);

                // The window is a copy, so sharpening never writes into the source plane.
                FloatPlane window = Cut(plane, wx0, wy0, wx1 - wx0, wy1 - wy0);
                // Sharpen may hand back the window itself when the kernel's radius is below one;
                // the crop below reads it the same way.
                FloatPlane sharpened = Sharpen(window, kernel, iterations, floor, ct: ct, convolver: convolver);

                // The crop offset equals the margin except where the window was clipped: for x0 =
                // 0 it is 0; with radius 3 and x0 = 768 it is 12.
                int cropX = x0 - wx0;
                int cropY = y0 - wy0;
                for (int y = 0; y < tileH; y++)
                {
                    var source = sharpened.Row(y + cropY);
                    var destination = result.Row(y0 + y);
                    for (int x = 0; x < tileW; x++)
                        destination[x0 + x] = source[x + cropX];
                }

                // Only sharpened tiles advance the count, so when some tiles are copied the last
                // report falls short of TileCount.
                if (pass != null)
                    pass.Report(++unitsDone);
            }
        }

        return result;
    }

    /// <summary>The number of tiles a field sharpening will process: its progress denominator.</summary>
    public static int TileCount(int width, int height) =>
        Math.Max(1, (width + TileSize - 1) / TileSize) * Math.Max(1, (height + TileSize - 1) / TileSize);

    /// <summary>Copies a rectangle out of a plane, replicating its edges where the rectangle runs off it.</summary>
    static FloatPlane Cut(FloatPlane source, int x0, int y0, int width, int height)
    {
        FloatPlane window = FloatPlane.Allocate(width, height);
        for (int y = 0; y < height; y++)
        {
            // Clamping the row and column replicates the nearest edge sample; SharpenField only
            // asks for rectangles inside the plane, so there it is a plain copy.
            var row = source.Row(Math.Clamp(y0 + y, 0, source.Height - 1));
            var destination = window.Row(y);
            for (int x = 0; x < width; x++)
                destination[x] = row[Math.Clamp(x0 + x, 0, source.Width - 1)];
        }

        return window;
    }

    /// <summary>Copies a rectangle between planes of the same geometry.</summary>
    static void CopyInto(FloatPlane source, FloatPlane target, int x0, int y0, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            var from = source.Row(y0 + y);
            var to = target.Row(y0 + y);
            for (int x = 0; x < w; x++)
                to[x0 + x] = from[x0 + x];
        }
    }

    /// <summary>
    /// Sharpens a plane into a new one. Returns the plane itself where there is nothing to do.
    /// </summary>
    /// <param name="pass">Reports one unit per completed iteration.</param>
    public static FloatPlane Sharpen(
        FloatPlane plane,
        StarKernel kernel,
        int iterations,
        double floor = 0,
        IProgress<int> pass = null,
        IPlaneConvolver convolver = null,
        System.Threading.CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plane);
        iterations = Math.Clamp(iterations, 0, MaximumIterations);

        // Zero iterations, an unmeasured kernel or a radius below one return the input instance
        // unchanged.
        if (iterations == 0 || !kernel.Measured || kernel.Radius < 1)
            return plane;

        int width = plane.Width;
        int height = plane.Height;
        int count = width * height;

        // The background is subtracted first, so that outside the star the estimate sits near
        // zero rather than on the pedestal the data were stretched onto.
        double offset = double.IsFinite(floor) ? Math.Min(floor, LowPercentile(plane)) : 0;

        // The offset is never above the 0.5th percentile, so only about half a percent of samples
        // fall below zero and are clamped. With the default floor of 0 and non-negative data it is
        // 0; a non-finite floor disables the shift.
        float[] observed = new float[count];
        float[] estimate = new float[count];
        for (int y = 0; y < height; y++)
        {
            var row = plane.Row(y);
            for (int x = 0; x < width; x++)
            {
                // Non-finite samples enter as zero and, since the update is multiplicative, stay
                // zero, so they leave the function equal to the offset.
                float value = float.IsFinite(row[x]) ? (float)(row[x] - offset) : 0f;
                // Richardson–Lucy needs non-negative data; the multiplicative update keeps the
                // sign of what it starts from.
                if (value < 0f)
                    value = 0f;

                observed[y * width + x] = value;
                estimate[y * width + x] = value;
            }
        }

        // The three work buffers are allocated once and reused by every iteration.
        float[] blurred = new float[count];
        float[] ratio = new float[count];
        float[] correction = new float[count];
        for (int iteration = 0; iteration < iterations; iteration++)
        {
            ct.ThrowIfCancellationRequested();

            // Predict the observation from the current estimate. The kernel is even, so
            // this is deliberately the same convolution, not the adjoint of it.
            Convolve(estimate, blurred, width, height, kernel, convolver, ct);

            // Divide, without letting a vanished prediction beget an infinite ratio: over
            // black sky the prediction and the observation are both zero, and 0/0 adds
            // nothing.
            for (int i = 0; i < count; i++)
            {
                float predicted = blurred[i];
                // Where prediction and observation both vanish, a ratio of 1 keeps the correction
                // near 1 instead of dividing by zero.
                ratio[i] = predicted > 1e-6f ? observed[i] / predicted : 1f;
            }

            Convolve(ratio, correction, width, height, kernel, convolver, ct);

            for (int i = 0; i < count; i++)
            {
                // A zero estimate stays zero in every later iteration; an overflow or NaN is reset
                // to zero rather than carried on.
                float value = estimate[i] * correction[i];
                estimate[i] = float.IsFinite(value) && value > 0f ? value : 0f;
            }

            if (pass != null)
                pass.Report(iteration + 1);
        }

        // The finished estimate is shifted back by the subtracted background.
        FloatPlane result = FloatPlane.Allocate(width, height);
        for (int y = 0; y < height; y++)
        {
            var row = result.Row(y);
            for (int x = 0; x < width; x++)
                row[x] = (float)(estimate[y * width + x] + offset);
        }

        return result;
    }

    /// <summary>
    /// The 0.5th percentile of a plane's finite samples, decimated to about 200,000 samples for speed.
    /// </summary>
    static double LowPercentile(FloatPlane plane)
    {
        float[] data = plane.Data;
        // For 24,000,000 samples the step is 120, keeping 200,000 of them; below 400,000 samples
        // every one is kept.
        int step = Math.Max(1, data.Length / 200000);

        var samples = new List<float>(200000);
        for (int index = 0; index < data.Length; index += step)
        {
            if (float.IsFinite(data[index]))
                samples.Add(data[index]);
        }

        if (samples.Count == 0)
            return 0;

        samples.Sort();
        // With 200,000 samples this picks index 1000; with fewer than 200 it picks index 0, the
        // minimum.
        return samples[(int)(samples.Count * 0.005)];
    }

    static void Convolve(
        float[] source,
        float[] destination,
        int width,
        int height,
        StarKernel kernel,
        IPlaneConvolver? convolver,
        CancellationToken ct)
    {
        // An absent or declining convolver falls back to the CPU loop below; both fill destination
        // row-major, width × height.
        if (convolver != null && convolver.TryConvolve(source, destination, width, height, kernel, ct))
            return;

        // SYTARIO_SHARPEN_THREADS, when set to a positive number, caps the degree of parallelism.
        var options = new ParallelOptions { CancellationToken = ct };
        // The variable is read on every call, twice per iteration; an unset, unparsable or
        // non-positive value leaves the default parallelism.
        if (int.TryParse(Environment.GetEnvironmentVariable("SYTARIO_SHARPEN_THREADS"),
                out int requested) && requested > 0)
            options.MaxDegreeOfParallelism = requested;

        int radius = kernel.Radius;
        int size = (2 * radius) + 1;
        // Taps are a row-major size × size grid: radius 3 gives size 7 and 49 taps.
        float[] taps = kernel.Taps;

        // Each row writes only its own slice of destination, so rows run independently; source and
        // destination must be different arrays.
        Parallel.For(0, height, options, y =>
        {
            // Rows closer than radius to the top or bottom need clamped reads and go to Border.
            bool interior = y >= radius && y < height - radius;
            int rowOffset = y * width;

            for (int x = 0; x < width; x++)
            {
                double sum;

                if (interior && x >= radius && x < width - radius)
                {
                    // Four accumulators break the loop-carried dependency of a single sum.
                    double ss = 0, st = 0, sc = 0, sd = 0;

                    for (int o = -radius; o <= radius; o++)
                    {
                        // For an interior pixel the kernel row lies wholly inside the source row,
                        // so one contiguous span serves.
                        var row = source.AsSpan((y + o) * width + (x - radius), size);
                        var tapRow = taps.AsSpan((o + radius) * size, size);

                        int t = 0;
                        // With size 7 the unrolled loop covers taps 0 to 3 and the tail loop 4 to
                        // 6.
                        for (; t + 4 <= size; t += 4)
                        {
                            ss += row[t] * tapRow[t];
                            st += row[t + 1] * tapRow[t + 1];
                            sc += row[t + 2] * tapRow[t + 2];
                            sd += row[t + 3] * tapRow[t + 3];
                        }

                        for (; t < size; t++)
                            ss += row[t] * tapRow[t];
                    }

                    sum = ss + st + (sc + sd);
                }
                else
                {
                    sum = Border(source, width, height, taps, radius, size, x, y);
                }

                destination[rowOffset + x] = (float)sum;
            }
        });
    }

    /// <summary>
    /// One output pixel near the border. The plane extends by replication, so a star at the edge
    /// does not find a zero-padded cliff to ring against.
    /// </summary>
    static double Border(float[] source, int width, int height, float[] taps, int radius, int size, int x, int y)
    {
        double sum = 0;
        for (int o = -radius; o <= radius; o++)
        {
            // Clamping both coordinates replicates the edge, so even a plane narrower than the
            // kernel reads only valid samples.
            int row = Math.Clamp(y + o, 0, height - 1) * width;
            // tapRow points at the kernel's centre column, so taps[tapRow + t] takes t from
            // -radius to radius.
            int tapRow = (o + radius) * size + radius;

            for (int t = -radius; t <= radius; t++)
                sum += source[row + Math.Clamp(x + t, 0, width - 1)] * taps[tapRow + t];
        }

        return sum;
    }
}

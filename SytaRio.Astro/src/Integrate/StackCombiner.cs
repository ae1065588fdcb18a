using System.Runtime.CompilerServices;
using SytaRio.Astro.Measure;

namespace SytaRio.Astro.Integrate;

/// <summary>The combined value of one pixel, with how many samples contributed and how many screens discarded.</summary>
public readonly record struct CombinedSample(float Value, int Contributing, int Rejected);

/// <summary>How a stack settles a pixel that appears in several registered images.</summary>
public enum StackMethod
{
    /// <summary>The arithmetic mean. Deepest result, but every outlier reaches the output.</summary>
    Average,

    /// <summary>The arithmetic mean after discarding samples lying far from their own median.</summary>
    SigmaClip,

    /// <summary>The median. The most outlier-proof and the noisiest; for very few images.</summary>
    Median,
}

/// <summary>How to settle a stack.</summary>
/// <remarks>
/// <para>
/// <b>Clipping</b> gets to know the stack <i>after</i> normalisation, where an honest sample
/// and a meteor trail differ only in value. The screen uses a robust estimate of scatter
/// computed from the samples themselves — the median absolute deviation — and widens it by
/// the small-sample correction, because a sample of four is not ninety-five percent coverage
/// the way a sample of two hundred is. When the screen would empty the pixel it is switched
/// off rather than trusted.
/// </para>
/// <para>
/// <b>No clipping is applied below <see cref="MinimumSamplesToClip"/> samples</b>, because a
/// screen on one or two values cannot tell a genuine sample from an outlier.
/// </para>
/// </remarks>
public sealed record StackOptions
{
    /// <summary>The default: robust clipping, which is what nearly every recipe wants.</summary>
    public static StackOptions Default { get; } = new();

    /// <summary>How the surviving samples are averaged.</summary>
    public StackMethod Method { get; init; } = StackMethod.SigmaClip;

    /// <summary>The screen threshold, in robust deviations. Three is the familiar default.</summary>
    public double ClipSigma { get; init; } = 3.0;

    /// <summary>
    /// How many samples a pixel needs before clipping is permitted at all.
    /// </summary>
    /// <remarks>
    /// Four is a small stack by any reckoning, which is the point.
    /// </remarks>
    public int MinimumSamplesToClip { get; init; } = 4;
}

/// <summary>Weighted, optionally outlier-rejecting combination of one pixel across frames.</summary>
public static class StackCombiner
{
    /// <summary>Combines a pixel's samples.</summary>
    /// <param name="samples">One sample per usable frame; non-finite entries are frames that didn't cover this pixel.</param>
    /// <param name="weights">One weight per sample, or empty for equal weights. Non-positive weights exclude a sample.</param>
    /// <param name="scratch">Working space, at least <c>samples.Length</c> long, so nothing is allocated per pixel.</param>
    public static CombinedSample Combine(ReadOnlySpan<float> samples, ReadOnlySpan<double> weights, Span<float> scratch, StackOptions? options = null)
    {
        // A null options argument falls back to StackOptions.Default, which sigma-clips at 3.
        options ??= StackOptions.Default;
        // An empty set returns before the argument checks, so it yields NaN with nothing counted
        // even when the weights or scratch have the wrong length.
        if (samples.Length == 0) return new CombinedSample(float.NaN, 0, 0);
        // Weights pair with samples by index; any other non-empty length is rejected rather than
        // truncated.
        if (!weights.IsEmpty && weights.Length != samples.Length)
            throw new ArgumentException("There must be one weight per sample, or none.", nameof(weights));
        if (scratch.Length < samples.Length)
            throw new ArgumentException("The scratch buffer is smaller than the sample set.", nameof(scratch));

        // Settle on which samples will be used. Clipping and the median both need to know,
        // and deciding once keeps them from disagreeing about how many survived.
        int present = 0;
        for (int i = 0; i < samples.Length; i++)
            if (float.IsFinite(samples[i])) present++;
        // When every sample is non-finite, no frame covered this pixel: the result is NaN, with
        // nothing counted as rejected.
        if (present == 0) return new CombinedSample(float.NaN, 0, 0);

        // Average and any unlisted method value both take the plain weighted mean.
        return options.Method switch
        {
            StackMethod.Median => Median(samples, scratch, present),
            StackMethod.SigmaClip => Clipped(samples, weights, scratch, present, options),
            _ => Averaged(samples, weights, present, rejected: 0),
        };
    }

    /// <summary>Flags the samples a screen would discard, without averaging anything.</summary>
    /// <param name="samples">
    /// The samples, for one pixel across frames, in whatever scale the caller wants screened.
    /// Screening is done on whatever scale the caller passes in, and it matters that the screen
    /// and the average nominate the same samples — so a caller averaging <i>normalised</i> must
    /// screen <i>normalised</i>. Screening raw values while averaging corrected ones does not
    /// reject what gets averaged, it decorrelates the two.
    /// </param>
    /// <param name="rejected">Set to <see langword="true"/> for each discarded sample; must be at least as long as <paramref name="samples"/>.</param>
    public static int Reject(ReadOnlySpan<float> samples, Span<bool> rejected, Span<float> scratch, StackOptions? options = null)
    {
        options ??= StackOptions.Default;
        if (rejected.Length < samples.Length)
            throw new ArgumentException("The rejection buffer is smaller than the sample set.", nameof(rejected));
        if (scratch.Length < samples.Length)
            throw new ArgumentException("The scratch buffer is smaller than the sample set.", nameof(scratch));

        int present = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            // Every flag is written here, so the buffer's prior contents never affect the result;
            // finite samples are packed to the front of scratch.
            rejected[i] = !float.IsFinite(samples[i]);
            if (!rejected[i]) scratch[present++] = samples[i];
        }
        // With too few finite samples only the non-finite ones stay flagged, and zero screen
        // rejections are reported.
        if (present < options.MinimumSamplesToClip) return 0;

        Span<float> work = scratch[..present];
        float median = Selection.Median(work);
        // The packed values are overwritten with absolute deviations from the median, so scratch
        // holds no samples after this.
        for (int i = 0; i < present; i++) work[i] = MathF.Abs(work[i] - median);

        // 1.4826 converts a median absolute deviation into the standard deviation it estimates
        // for a Gaussian, and the small-sample correction widens the screen back out to where
        // honest samples sit.
        float scatter = 1.4826f * SmallSampleCorrection(present) * Selection.Median(work);
        if (scatter <= 0f)
        {
            // Heavily quantised data — typically stacked dark frames, where a pixel takes the
            // same value over and over. The MAD is then zero and would screen out nothing.
            // Fall back to the mean absolute deviation rather than to a screen that does nothing.
            double spread = 0;
            for (int i = 0; i < samples.Length; i++)
                if (!rejected[i]) spread += MathF.Abs(samples[i] - median);
            // 0.7979 is √(2/π); mean deviations of 0.5 give a scatter near 0.63. This fallback
            // carries no small-sample widening.
            scatter = (float)(spread / present / 0.7978845608028654); // E|x−m| for a Gaussian
            if (scatter <= 0f) return 0; // every sample is identical: nothing to reject
        }

        double limit = options.ClipSigma * scatter;
        int newlyRejected = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            // The test is strict, so a sample exactly at the limit survives; samples already
            // flagged as non-finite are not counted again.
            if (!rejected[i] && MathF.Abs(samples[i] - median) > limit)
            {
                rejected[i] = true;
                newlyRejected++;
            }
        }
        // A screen that would discard every sample is switched off rather than trusted.
        if (newlyRejected >= present)
        {
            // Restoring the flags clears only screen rejections; non-finite samples stay flagged.
            for (int i = 0; i < samples.Length; i++) rejected[i] = !float.IsFinite(samples[i]);
            return 0;
        }
        return newlyRejected;
    }

    /// <summary>Widens a robust scatter estimate for a small sample.</summary>
    /// <remarks>
    /// The median absolute deviation is computed from the samples themselves, and with only a
    /// few of them it is itself an uncertain quantity, so the unwidened screen throws away a
    /// healthy fraction of clean faint data. These are finite-sample corrections for Gaussian
    /// data; beyond nine samples a closed form takes over.
    /// </remarks>
    private static float SmallSampleCorrection(int count) => count switch
    {
        <= 2 => 1.0f,
        3 => 1.363f,
        4 => 1.206f,
        5 => 1.200f,
        6 => 1.140f,
        7 => 1.129f,
        8 => 1.107f,
        9 => 1.101f,
        _ => (float)(count / (count - 0.8)),
    };

    /// <summary>Standalone screening for callers that only want the rejects.</summary>
    public static int Reject(ReadOnlySpan<float> samples, Span<bool> rejected, StackOptions? options = null)
        => Reject(samples, rejected, new float[samples.Length], options);

    private static CombinedSample Clipped(ReadOnlySpan<float> samples, ReadOnlySpan<double> weights, Span<float> scratch, int present, StackOptions options)
    {
        // Below MinimumSamplesToClip no screen runs and nothing is reported rejected.
        if (present < options.MinimumSamplesToClip)
            return Averaged(samples, weights, present, rejected: 0);

        // Up to 256 flags live on the stack and larger sets go to the heap, keeping stack use
        // bounded. Reject overwrites every entry.
        Span<bool> rejected = samples.Length <= 256 ? stackalloc bool[samples.Length] : new bool[samples.Length];
        // Reject also repacks and overwrites scratch.
        int discarded = Reject(samples, rejected, scratch, options);

        double sum = 0, weight = 0;
        int count = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            // The flags cover both non-finite and screened samples. Rejected in the result counts
            // only screened ones; samples dropped for a non-positive weight are counted nowhere.
            if (rejected[i]) continue;
            double w = weights.IsEmpty ? 1.0 : weights[i];
            if (w <= 0) continue;
            sum += w * samples[i];
            weight += w;
            count++;
        }
        // If every survivor had a non-positive weight the value is NaN, but the screen's count is
        // still reported.
        if (weight <= 0) return new CombinedSample(float.NaN, 0, discarded);
        return new CombinedSample((float)(sum / weight), count, discarded);
    }

    /// <summary>
    /// Weighted mean of the finite samples with positive weight; the rejected count passes through
    /// unchanged.
    /// </summary>
    private static CombinedSample Averaged(ReadOnlySpan<float> samples, ReadOnlySpan<double> weights, int present, int rejected)
    {
        double sum = 0, weight = 0;
        int count = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            if (!float.IsFinite(samples[i])) continue;
            double w = weights.IsEmpty ? 1.0 : weights[i];
            if (w <= 0) continue;
            sum += w * samples[i];
            weight += w;
            count++;
        }
        // The negated test also treats a NaN weight total as no weight, reporting zero
        // contributors instead of a count.
        if (!(weight > 0)) return new CombinedSample(float.NaN, 0, rejected);
        return new CombinedSample((float)(sum / weight), count, rejected);
    }

    /// <summary>
    /// Weights are ignored here; finite samples are copied into scratch and sorted in place,
    /// overwriting it.
    /// </summary>
    private static CombinedSample Median(ReadOnlySpan<float> samples, Span<float> scratch, int present)
    {
        int count = 0;
        for (int i = 0; i < samples.Length; i++)
            if (float.IsFinite(samples[i])) scratch[count++] = samples[i];

        Span<float> sorted = scratch[..count];
        sorted.Sort();
        // An even count averages the two middle values: 1, 2, 4, 9 gives 3.
        float value = count % 2 != 0 ? sorted[count / 2] : 0.5f * (sorted[count / 2 - 1] + sorted[count / 2]);
        return new CombinedSample(value, present, Rejected: 0);
    }
}

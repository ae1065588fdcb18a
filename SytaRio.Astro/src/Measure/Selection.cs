using System;

namespace SytaRio.Astro.Measure;

/// <summary>
/// Order statistics that partition in place and allocate nothing.
/// </summary>
/// <remarks>
/// Nearly every number the measurement stage reports is a median or a quantile, and a 32 megapixel frame yields well
/// over a million background samples. Sorting would cost O(n log n) and allocate a buffer per frame, both of which
/// matter once thousands of frames are measured in parallel. These run in expected O(n) and reuse the caller's scratch.
///
/// The pivot is the median of three evenly spaced samples rather than a random sample so that results are
/// reproducible; background luminance is smooth enough that this splits near the middle in practice.
/// </remarks>
internal static class Selection
{
    /// <summary>The element that would sit at <paramref name="k"/> (zero-based) if the span were sorted, leaving the span partitioned around it.</summary>
    public static float NthOrderStatistic(Span<float> values, int k)
    {
        if (values.Length == 0) throw new ArgumentException("Cannot select from an empty span.", nameof(values));
        ArgumentOutOfRangeException.ThrowIfNegative(k);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(k, values.Length);

        int left = 0, right = values.Length - 1;
        // After each partition, indices up to j hold values at or below the pivot and indices from
        // i hold values at or above it. Anything in between equals the pivot, so a k that lands
        // there is already the answer.
        while (left < right)
        {
            // The inner scans have no bounds checks; they stop because the pivot is a value taken
            // from the range itself.
            var pivot = MedianOfThree(values, left, right);
            int i = left, j = right;
            while (i <= j)
            {
                while (values[i] < pivot) i++;
                while (values[j] > pivot) j--;
                if (i <= j)
                {
                    (values[i], values[j]) = (values[j], values[i]);
                    i++;
                    j--;
                }
            }

            if (k <= j) right = j;
            else if (k >= i) left = i;
            else return values[k];
        }

        return values[k];
    }

    /// <summary>The median, averaging the two middle elements when the count is even. Mutates the span.</summary>
    public static float Median(Span<float> values)
    {
        if (values.Length == 0) throw new ArgumentException("Cannot take the median of an empty span.", nameof(values));
        // k is the upper middle index: for 4 values it selects the third smallest.
        var k = values.Length / 2;
        var upper = NthOrderStatistic(values, k);
        if (values.Length % 2 != 0) return upper;

        // After the partition everything below index k is <= it, so the lower middle element is their maximum.
        var lower = float.NegativeInfinity;
        for (var i = 0; i < k; i++) if (values[i] > lower) lower = values[i];
        return 0.5f * (lower + upper);
    }

    /// <summary>
    /// The scaled median absolute deviation: an estimate of sigma that stars barely affect, because they occupy few pixels.
    /// 1.4826 is 1 / Phi^-1(0.75), which makes it agree with the standard deviation for a Gaussian.
    /// </summary>
    public static float MedianAbsoluteDeviationSigma(ReadOnlySpan<float> values, float median, Span<float> scratch)
    {
        if (values.Length == 0) return 0f;
        if (scratch.Length < values.Length)
            throw new ArgumentException("The scratch buffer is smaller than the sample.", nameof(scratch));

        // Only the first values.Length entries of scratch are overwritten, and values itself is
        // left untouched.
        for (var i = 0; i < values.Length; i++) scratch[i] = MathF.Abs(values[i] - median);
        return 1.4826f * Median(scratch[..values.Length]);
    }

    private static float MedianOfThree(Span<float> values, int left, int right)
    {
        // Computing the midpoint this way avoids overflowing left + right.
        var mid = left + (right - left) / 2;
        var a = values[left];
        var b = values[mid];
        var c = values[right];
        // The three values are sorted as local copies, so the span itself is not reordered here.
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return b;
    }
}

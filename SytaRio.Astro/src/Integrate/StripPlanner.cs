namespace SytaRio.Astro.Integrate;

/// <summary>
/// Sizes the horizontal bands <see cref="StackEngine"/> stacks, so a band of every frame fits the
/// memory budget.
/// </summary>
public static class StripPlanner
{
    /// <summary>
    /// Rows read beyond a strip's mapped range on each side: <see cref="StackEngine"/> widens every
    /// band by two rows above and below for the bilinear neighbours.
    /// </summary>
    private const int BandMarginRows = 4;

    /// <summary>
    /// The largest strip whose band of every frame (32-bit samples) stays within
    /// <paramref name="maxBufferBytes"/>, never less than one row nor more than the frame.
    /// Every method is combined from all the samples at a pixel, a strip at a time in one pass,
    /// so the plan is <see cref="StackMode.FullStack"/> with no state carried between strips.
    /// </summary>
    public static StripPlan Plan(int width, int height, int frameCount, long maxBufferBytes, StackMethod method)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(frameCount, 1);

        long rowBytes = (long)width * sizeof(float) * frameCount;
        long fit = Math.Max(0, maxBufferBytes) / rowBytes - BandMarginRows;
        int stripRows = (int)Math.Clamp(fit, 1, height);
        int stripCount = (height + stripRows - 1) / stripRows;

        long bandBytes = (stripRows + BandMarginRows) * rowBytes;
        long readPerPass = (height + ((long)stripCount * BandMarginRows)) * rowBytes;
        return new StripPlan(StackMode.FullStack, stripRows, stripCount, Passes: 1, bandBytes, AccumulatorBytes: 0, readPerPass);
    }
}

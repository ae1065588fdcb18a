namespace SytaRio.Astro.Integrate;

/// <summary>
/// How overlapping frame samples are combined. Quality, speed and memory all differ across
/// these, and none is free.
/// </summary>
public enum StackMethod
{
    /// <summary>
    /// A mean can be kept as a running sum per pixel, unlike Median and SigmaClip.
    /// </summary>
    Mean,

    WeightedMean,

    /// <summary>The median depends on every sample.</summary>
    Median,

    /// <summary>Rejection cannot be decided until all samples are known.</summary>
    SigmaClip,
}

/// <summary>
/// This splits StackMethod by whether a pass can work one row window at a time.
/// </summary>
public enum StackMethodKind
{
    /// <summary>Can be computed one row window of every source at a time, holding only running
    /// state per pixel.</summary>
    Streamable,

    /// <summary>Needs every sample at a pixel at once.</summary>
    NeedsAllSamples,
}

public enum StackMode
{
    /// <summary>Full per-pass stack output for the current method.</summary>
    FullStack,

    StreamingMoments,
}

namespace SytaRio.Astro.Integrate;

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

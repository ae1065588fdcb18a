namespace SytaRio.Services.Astro;

/// <summary>
/// Progress of an in-flight registration.
/// </summary>
public sealed record AstroRegistrationProgress
{
    /// <summary>
    /// Gets the number of frames already registered during the pass.
    /// </summary>
    public int Registered { get; init; }

    /// <summary>
    /// Gets the total number of frames scheduled for registration.
    /// </summary>
    public int Total { get; init; }

    /// <summary>
    /// Gets the current source file name.
    /// </summary>
    public string CurrentFileName { get; init; }

    /// <summary>
    /// Gets the current session name.
    /// </summary>
    public string CurrentSession { get; init; }
}

/// <summary>
/// The assembled registration across every session.
/// </summary>
public sealed record AstroRegistrationResult
{
    /// <summary>
    /// Gets the number of frames that are registered.
    /// </summary>
    public int FramesRegistered { get; init; }

    /// <summary>
    /// Gets the number of frames that failed.
    /// </summary>
    public int FramesFailed { get; init; }

    /// <summary>
    /// Gets the number of sessions that were processed.
    /// </summary>
    public int SessionsProcessed { get; init; }

    /// <summary>
    /// Gets the number of frames with second field.
    /// </summary>
    public int SecondFieldFrameCount { get; init; }

    /// <summary>
    /// Gets the chosen references by session key.
    /// </summary>
    public IReadOnlyDictionary<string, string> References { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Gets a value indicating whether the operation has been cancelled.</summary>
    public bool Cancelled { get; init; }
}

namespace SytaRio.Services.Astro;

/// <summary>One progress report from an integration run.</summary>
public sealed record AstroIntegrationProgress
{
    /// <summary>Current phase.</summary>
    public AstroIntegrationStage Stage { get; init; }

    /// <summary>The channel currently integrating (0-based).</summary>
    public int Channel { get; init; }

    /// <summary>Total channels once known.</summary>
    public int ChannelCount { get; init; }

    /// <summary>Completed units within the stage.</summary>
    public int Completed { get; init; }

    /// <summary>Total units within the stage.</summary>
    public int Total { get; init; }

    /// <summary>The frame being processed, when there is one.</summary>
    public string? CurrentFileName { get; init; }

    /// <summary>Estimated time remaining within the stage, when it can be derived.</summary>
    public TimeSpan? Remaining { get; init; }
}

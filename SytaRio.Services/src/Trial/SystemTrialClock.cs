namespace SytaRio.Services.Trial;

/// <summary>Default wall clock; injected so tests pin time without touching the real clock.</summary>
public sealed class SystemTrialClock : ITrialClock
{
    /// <summary>
    /// Always returns UTC. Consumers compare against UTC-stored record times.
    /// </summary>
    public DateTime UtcNow => DateTime.UtcNow;
}

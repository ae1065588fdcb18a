namespace SytaRio.Services.Trial;

/// <summary>
/// The trial's fixed terms and the pace of the countdown shown while it runs. Only
/// <see cref="Default"/> is used by the program; the values travel to the desktop through the
/// engine so it shows the same terms.
/// </summary>
public sealed record TrialOptions
{
    /// <summary>14 days from the first start.</summary>
    public static TrialOptions Default { get; } = new();

    public TimeSpan Duration { get; init; } = TimeSpan.FromDays(14);

    /// <summary>
    /// A stored last-seen time this far ahead of the clock is taken as "now", so turning the clock
    /// back cannot lengthen the trial while small drift is ignored.
    /// </summary>
    public TimeSpan ClockRollbackTolerance { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>The title bar warns once this little time is left.</summary>
    public TimeSpan WarningThreshold { get; init; } = TimeSpan.FromDays(3);

    /// <summary>Above this the countdown shows days.</summary>
    public TimeSpan DaysThreshold { get; init; } = TimeSpan.FromDays(1);

    /// <summary>Above this (and up to <see cref="DaysThreshold"/>) it shows hours; below, minutes.</summary>
    public TimeSpan HoursThreshold { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Re-check interval while days are shown.</summary>
    public TimeSpan CoarseInterval { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Re-check interval while hours are shown.</summary>
    public TimeSpan MediumInterval { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Re-check interval while minutes are shown.</summary>
    public TimeSpan FineInterval { get; init; } = TimeSpan.FromSeconds(15);
}

/*
 * Turns the time left in a trial into a countdown whose unit and re-check interval depend on
 * TrialOptions thresholds, and records a trial status snapshot with one shared licensed value.
 */
using System;

namespace SytaRio.Services.Trial;

public readonly record struct TrialCountdown(
    int Value,
    TrialCountdownUnit Unit,
    TimeSpan NextCheck)
{
    public static TrialCountdown FromRemaining(TimeSpan remaining, TrialOptions options)
    {
        // Negative time is clamped, so an overdue trial reads as 0 minutes.
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

        // Comparisons are strict, so remaining time equal to a threshold drops to the finer unit;
        // 36 hours above a one-day threshold gives Ceiling(1.5) = 2 days.
        if (remaining > options.DaysThreshold)
            return new(Value: (int)Math.Ceiling(remaining.TotalDays),
                        Unit: TrialCountdownUnit.Days,
                        NextCheck: options.CoarseInterval);
        if (remaining > options.HoursThreshold)
            return new(Value: (int)Math.Ceiling(remaining.TotalHours),
                        Unit: TrialCountdownUnit.Hours,
                        NextCheck: options.MediumInterval);
        return new(Value: (int)Math.Ceiling(remaining.TotalMinutes),
                    Unit: TrialCountdownUnit.Minutes,
                    NextCheck: options.FineInterval);
    }
}

public sealed record TrialStatus(
    TrialState State,
    TimeSpan Remaining,
    DateTime ExpiresUtc)
{
    public static TrialStatus Licensed { get; } =
        new(TrialState.Licensed, TimeSpan.MaxValue, DateTime.MaxValue);

    public bool IsExpired => State is TrialState.Expired;
    public bool IsLicensed => State is TrialState.Licensed;
    /// <summary>
    /// Only active trials warn, and remaining time exactly at the threshold counts.
    /// </summary>
    public bool ShouldWarn(TimeSpan warningThreshold)
        => State is TrialState.Active && Remaining <= warningThreshold;
}

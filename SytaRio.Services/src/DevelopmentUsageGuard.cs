/*
 * Declares data shapes only: an immutable result of a development-usage check, covering whether
 * use is allowed and the trial window, and a state record set through initializers.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace SytaRio.Services;

/// <summary>
/// Positional record, so all nine values are fixed at construction and compared by value.
/// </summary>
public sealed record DevelopmentUsagePolicyEvaluation(
    bool IsAllowed,
    string CurrentVersion,
    string HighestLaunchedVersion,
    string CurrentTrialVersion,
    DateTimeOffset TrialStartedUtc,
    DateTimeOffset ExpiresUtc,
    int RemainingDays,
    string MachineFingerprintHash,
    string Message);

public sealed record DevelopmentUsageState
{
    /// <summary>
    /// Unset members keep these defaults: schema 1, empty strings rather than null, and
    /// default(DateTimeOffset) for the dates.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string HighestLaunchedVersion { get; init; } = string.Empty;
    public string CurrentTrialVersion { get; init; } = string.Empty;
    public string LastLaunchedVersion { get; init; } = string.Empty;
    public DateTimeOffset TrialStartedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public string MachineFingerprintHash { get; init; } = string.Empty;
}

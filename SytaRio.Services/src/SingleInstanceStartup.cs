namespace SytaRio.Services;

/// <summary>
/// Result of the single-instance startup check: the outcome, the acquired
/// <see cref="Lease"/>, and the flavor and process id of an already running instance.
/// </summary>
public sealed record SingleInstanceStartup(
    InstanceStartupOutcome Outcome,
    SingleInstanceLease? Lease,
    SytaRioAppFlavor? RunningFlavor,
    int RunningProcessId);

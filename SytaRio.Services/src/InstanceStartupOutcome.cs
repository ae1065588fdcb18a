namespace SytaRio.Services;

/// <summary>Outcome of <see cref="SingleInstanceGuard.TryAcquire"/>.</summary>
public enum InstanceStartupOutcome
{
    /// <summary>This process now holds the profile; the startup carries its lease.</summary>
    Acquired,
    /// <summary>Another process holds the profile; the startup names its flavor and process id.</summary>
    AlreadyRunning,
    /// <summary>An application update has reserved the installation; no instance may start.</summary>
    UpdateReserved,
}

namespace SytaRio.Services.Trial;

/// <summary>
/// Runs the trial: the first evaluation without a stored record starts it, each later one counts
/// down from that start. A licence reported by the licence gate replaces the trial. The clock is
/// never trusted to go back: a stored last-seen time ahead of it is used as "now".
/// </summary>
public sealed class TrialService(
    ITrialStore store,
    ILicenseGate licenseGate,
    ITrialClock clock,
    long versionOrdinal) : ITrialService
{
    private readonly Lock _gate = new();

    public TrialOptions Options { get; } = TrialOptions.Default;

    public TrialStatus Evaluate()
    {
        if (licenseGate.IsLicensed())
            return TrialStatus.Licensed;

        lock (_gate)
        {
            var now = clock.UtcNow;
            var record = store.Read();
            if (record is null)
            {
                record = new TrialRecord { InstallUtc = now, VersionOrdinal = versionOrdinal, LastSeenUtc = now };
                store.Write(record);
            }

            var effectiveNow = record.LastSeenUtc > now + Options.ClockRollbackTolerance ? record.LastSeenUtc : now;
            var expires = record.InstallUtc + Options.Duration;
            var remaining = expires - effectiveNow;

            if (effectiveNow > record.LastSeenUtc || versionOrdinal > record.VersionOrdinal)
            {
                store.Write(record with
                {
                    LastSeenUtc = effectiveNow > record.LastSeenUtc ? effectiveNow : record.LastSeenUtc,
                    VersionOrdinal = Math.Max(versionOrdinal, record.VersionOrdinal),
                });
            }

            return remaining <= TimeSpan.Zero
                ? new TrialStatus(TrialState.Expired, TimeSpan.Zero, expires)
                : new TrialStatus(TrialState.Active, remaining, expires);
        }
    }
}

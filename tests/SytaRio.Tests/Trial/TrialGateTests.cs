using SytaRio.Services.Trial;
using Xunit;

namespace SytaRio.Tests.Trial;

/// <summary>
/// The trial as the engine runs it: TrialService over a reconciling store of file slots, with the
/// trial-only feature gate on top. Each test keeps its slots in its own temp folder.
/// </summary>
public sealed class TrialGateTests : IDisposable
{
    private static readonly DateTime Start = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _folder = Directory.CreateTempSubdirectory("sytario-trial-").FullName;
    private readonly FixedClock _clock = new() { UtcNow = Start };

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void FreshStoreStartsTheTrialAndAllowsGatedModules()
    {
        var gate = new TrialFeatureGate(Service(), _clock);

        Assert.True(gate.IsEntitled("ai.tagging"));
        Assert.True(gate.AiFeaturesEnabled);
        // The start was stored: a second service over the same slots counts from it.
        _clock.UtcNow = Start.AddDays(4);
        var status = Service().Evaluate();
        Assert.Equal(TrialState.Active, status.State);
        Assert.Equal(Start + TrialOptions.Default.Duration, status.ExpiresUtc);
        Assert.Equal(TrialOptions.Default.Duration - TimeSpan.FromDays(4), status.Remaining);
    }

    [Fact]
    public void RecordPastItsDurationRefusesGatedModulesButNotCore()
    {
        Store().Write(new TrialRecord { InstallUtc = Start, VersionOrdinal = 1, LastSeenUtc = Start });
        _clock.UtcNow = Start + TrialOptions.Default.Duration + TimeSpan.FromMinutes(1);
        var gate = new TrialFeatureGate(Service(), _clock);

        Assert.False(gate.IsEntitled("ai.tagging"));
        Assert.False(gate.IsEntitled("geo"));
        Assert.False(gate.AiFeaturesEnabled);
        Assert.True(gate.IsEntitled("core"));
    }

    [Theory]
    // The clock turned back below the last evaluation does not give the days back.
    [InlineData(-240, 5 * 24 * 60, 0)]
    // Drift within the tolerance is ignored: the clock counts as it is.
    [InlineData(-96, 3, 240)]
    public void TheClockCannotLengthenTheTrial(int installOffsetHours, int lastSeenOffsetMinutes, int expectedRemainingHours)
    {
        Store().Write(new TrialRecord
        {
            InstallUtc = Start.AddHours(installOffsetHours),
            VersionOrdinal = 1,
            LastSeenUtc = Start.AddMinutes(lastSeenOffsetMinutes),
        });

        var status = Service().Evaluate();

        Assert.Equal(TimeSpan.FromHours(expectedRemainingHours), status.Remaining);
        Assert.Equal(expectedRemainingHours == 0 ? TrialState.Expired : TrialState.Active, status.State);
    }

    [Fact]
    public void LosingOneSlotDoesNotRestartTheTrial()
    {
        Service().Evaluate();
        File.Delete(Path.Combine(_folder, "a.bin"));
        _clock.UtcNow = Start.AddDays(20);

        Assert.Equal(TrialState.Expired, Service().Evaluate().State);
        // The evaluation wrote the record back to the lost slot.
        Assert.True(File.Exists(Path.Combine(_folder, "a.bin")));
    }

    [Fact]
    public void UnreadableSlotContentIsIgnored()
    {
        Service().Evaluate();
        File.WriteAllBytes(Path.Combine(_folder, "b.bin"), [1, 2, 3, 4]);
        _clock.UtcNow = Start.AddDays(15);

        Assert.Equal(TrialState.Expired, Service().Evaluate().State);
    }

    private ReconcilingTrialStore Store() => new(
        [new FileTrialSlot(Path.Combine(_folder, "a.bin")), new FileTrialSlot(Path.Combine(_folder, "b.bin"))]);

    private TrialService Service() => new(
        Store(), LicenseFileGate.CreateDefault(_folder), _clock, versionOrdinal: 1);

    private sealed class FixedClock : ITrialClock
    {
        public DateTime UtcNow { get; set; }
    }
}

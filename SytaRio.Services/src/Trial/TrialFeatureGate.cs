using SytaRio.Core.Interfaces;

namespace SytaRio.Services.Trial;

/// <summary>
/// Module gate of the trial alone: every module while the trial runs or a licence file is present,
/// only "core" once it has expired. The status is kept until the countdown's next check is due on
/// the trial clock, or until <see cref="Refresh"/>.
/// </summary>
public sealed class TrialFeatureGate(ITrialService trial, ITrialClock clock) : ITrialFeatureGate
{
    private readonly Lock _gate = new();
    private TrialStatus? _status;
    private DateTime _nextCheckUtc;

    public event EventHandler? Changed;

    public bool IsEntitled(string module) =>
        string.Equals(module, "core", StringComparison.Ordinal) || !Current().IsExpired;

    public bool AiFeaturesEnabled => !Current().IsExpired;

    public void Refresh()
    {
        TrialState? before;
        TrialState after;
        lock (_gate)
        {
            before = _status?.State;
            after = EvaluateCore().State;
        }
        if (before is not null && before != after)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private TrialStatus Current()
    {
        TrialState? before;
        TrialStatus status;
        lock (_gate)
        {
            if (_status is not null && clock.UtcNow < _nextCheckUtc)
                return _status;
            before = _status?.State;
            status = EvaluateCore();
        }
        if (before is not null && before != status.State)
            Changed?.Invoke(this, EventArgs.Empty);
        return status;
    }

    private TrialStatus EvaluateCore()
    {
        var status = trial.Evaluate();
        var now = clock.UtcNow;
        var next = status.State == TrialState.Active
            ? now + TrialCountdown.FromRemaining(status.Remaining, trial.Options).NextCheck
            : now + trial.Options.CoarseInterval;
        _nextCheckUtc = status.State == TrialState.Active && status.ExpiresUtc < next ? status.ExpiresUtc : next;
        _status = status;
        return status;
    }
}

using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Thread-safe store of the current <see cref="WorkflowStateInfo"/> per scope. StateChanged is
/// raised on the thread that made the change.
/// </summary>
public sealed class WorkflowStateService : IWorkflowStateService
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, WorkflowStateInfo> _states = new(StringComparer.Ordinal);

    public event EventHandler<WorkflowStateInfo>? StateChanged;

    public void SetState(WorkflowStateInfo state)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(state.ScopeId);
        lock (_gate)
        {
            _states[state.ScopeId] = state;
        }

        StateChanged?.Invoke(this, state);
    }

    public void ClearState(string scopeId)
    {
        if (string.IsNullOrWhiteSpace(scopeId))
        {
            return;
        }

        bool removed;
        lock (_gate)
        {
            removed = _states.Remove(scopeId);
        }

        if (removed)
        {
            StateChanged?.Invoke(this, new WorkflowStateInfo { ScopeId = scopeId });
        }
    }

    public WorkflowStateInfo GetState(string scopeId)
    {
        lock (_gate)
        {
            return _states.TryGetValue(scopeId, out var state) ? state : new WorkflowStateInfo { ScopeId = scopeId };
        }
    }
}

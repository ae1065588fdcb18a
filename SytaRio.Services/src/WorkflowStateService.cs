/*
 * Keeps the latest workflow state for each scope id, guarded by one lock.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Thread-safe store of the current <see cref="WorkflowStateInfo"/> per scope.
/// </summary>
public sealed class WorkflowStateService : IWorkflowStateService
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, WorkflowStateInfo> _states = new(StringComparer.Ordinal);

    public void SetState(WorkflowStateInfo state)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(state.ScopeId);
        lock (_gate)
        {
            // The last write for a scope replaces the earlier one. Ids compare ordinally, so
            // "Main" and "main" are separate scopes.
            _states[state.ScopeId] = state;
        }
    }

    public void ClearState(string scopeId)
    {
        // A blank id is ignored here, while SetState throws on one.
        if (string.IsNullOrWhiteSpace(scopeId))
        {
            return;
        }

        lock (_gate)
        {
            _states.Remove(scopeId);
        }
    }
}

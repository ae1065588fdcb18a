using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Busy and warning state per scope (a window, a catalog, an operation), set while long work runs.
/// </summary>
public interface IWorkflowStateService
{
    event EventHandler<WorkflowStateInfo>? StateChanged;

    void SetState(WorkflowStateInfo state);

    /// <summary>
    /// Forgets the scope; its state reads as idle afterwards.
    /// </summary>
    void ClearState(string scopeId);

    WorkflowStateInfo GetState(string scopeId);
}

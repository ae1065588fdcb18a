using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Holds the busy/warning state of each workflow scope.</summary>
public interface IWorkflowStateService
{
    void SetState(WorkflowStateInfo state);

    void ClearState(string scopeId);
}

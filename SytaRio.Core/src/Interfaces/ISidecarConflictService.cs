namespace SytaRio.Core.Interfaces;

/// <summary>
/// Core-owned Image/XMP reconciliation service.
/// </summary>
public interface ISidecarConflictService
{
    /// <summary>
    /// Reconciles the master image with its XMP sidecar for one master path.
    /// </summary>
    Task<SidecarReconciliation> ReconcileAsync(string masterPath, CancellationToken ct = default);
}

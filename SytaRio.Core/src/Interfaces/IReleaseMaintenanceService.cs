/*
 * Runs two maintenance passes, rechecking release documents and recomputing validation snapshots,
 * each returning its own result type.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IReleaseMaintenanceService
{
    Task<ReleaseDocumentMaintenanceResult> RecheckReleaseDocumentsAsync(CancellationToken ct = default);

    Task<ReleaseValidationMaintenanceResult> RecomputeValidationSnapshotsAsync(CancellationToken ct = default);
}

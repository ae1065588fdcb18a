using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Drives the bounded local analysis of an opened catalog's still files. The
/// implementation owns every native resource its engine uses and every torn
/// temporary artefact this operation created: it deletes them before an open-
/// lease wait begins, on every error path, and on task cancellation. A passive
/// observer cannot cancel a request a host has upgraded to takeover, so it sees
/// a ReadinessUncertain outcome instead of true; a supervisor that initiates
/// takeover cancels its own request token and sees true.
/// </summary>
public interface IFocusCatalogAnalysisService
{
    /// <summary>
    /// Reads the resume state for the opened catalog without acquiring its
    /// shared open lease or writing any analysis data. A null result means no
    /// resumable analysis is recorded there.
    /// </summary>
    Task<FocusCatalogAnalysisResumeState?> GetIncompleteRunAsync(string catalogFolderPath, CancellationToken ct = default);

    /// <summary>
    /// Analyzes the opened catalog's indexed still files under the shared open
    /// lease. On resume the run identity, selected page sequence, and page
    /// pins supplied in <paramref name="options"/> are checked against the
    /// recorded checkpoint; a checkpoint made before the per-page probe
    /// fingerprints existed is refused because it cannot be compared.
    /// </summary>
    Task<FocusCatalogAnalysisSummary> AnalyzeAsync(string catalogFolderPath, FocusCatalogAnalysisOptions? options = null, IProgress<FocusCatalogAnalysisProgress>? progress = null, CancellationToken ct = default);
}

using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Builds a per-photo delivery package — the cleaned file(s) plus their
/// metadata document — and writes it as a zip to a user-chosen location.
/// Only attributions that <see cref="IMetadataValidationService"/>
/// passes are exported; failures are skipped entirely, with a count
/// returned, rather than shipped or silently repaired.
/// </summary>
public interface IMetadataExportService
{
    /// <summary>
    /// Exports only attributions that pass validation; failed ones are skipped and counted, never
    /// repaired or shipped.
    /// </summary>
    Task<MetadataExportResult> ExportAsync(MetadataExportRequest request, CancellationToken ct = default);
}

/*
 * Runs a CSV export described by a request and returns its result.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ICsvExportService
{
    Task<CsvExportResult> ExportAsync(
        CsvExportRequest request,
        CancellationToken ct = default);
}

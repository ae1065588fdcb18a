/*
 * Runs a batch export of stock metadata: it rejects requests with no items or no formats, loads
 * the provider's profile, validates every item, and then writes metadata into files, a CSV, or
 * both. Validation combines the metadata validator and the banned-word scanner for each item, tags
 * each issue with the item's file name, and merges duplicates into one ValidationResult. When
 * BlockOnErrors is set and any issue blocks, nothing is written. Otherwise the selected writers
 * run, EXIF first and then CSV, and their outcomes are folded into one success flag and a
 * space-joined summary. The profile is fetched once and shared by validation and EXIF writing.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Coordinates validation and export operations for prepared stock metadata.
/// </summary>
internal sealed class MetadataExportService : IMetadataExportService
{
    private readonly IStockProfileService _stockProfileService;
    private readonly IMetadataValidationService _metadataValidationService;
    private readonly IBannedWordService _bannedWordService;
    private readonly IExifWriterService _exifWriterService;
    private readonly ICsvExportService _csvExportService;

    public MetadataExportService(
        IStockProfileService stockProfileService,
        IMetadataValidationService metadataValidationService,
        IBannedWordService bannedWordService,
        IExifWriterService exifWriterService,
        ICsvExportService csvExportService)
    {
        _stockProfileService = stockProfileService;
        _metadataValidationService = metadataValidationService;
        _bannedWordService = bannedWordService;
        _exifWriterService = exifWriterService;
        _csvExportService = csvExportService;
    }

    public async Task<MetadataExportResult> ExportAsync(
        MetadataExportRequest request,
        CancellationToken ct = default)
    {
        // A null request throws, while an empty item list or format list is reported as a failed
        // result rather than an exception.
        ArgumentNullException.ThrowIfNull(request);

        // Both early exits return before the profile lookup, so no service is called for an empty
        // request.
        if (request.Items.Count == 0)
        {
            return new MetadataExportResult
            {
                Success = false,
                Validation = new ValidationResult
                {
                    IsValid = false,
                    Issues = new[]
                    {
                        new ValidationIssue
                        {
                            Severity = ValidationSeverity.Error,
                            Field = "Export",
                            Message = "No metadata items were provided for export.",
                            RuleId = "export.items.required"
                        }
                    },
                    ErrorCount = 1
                },
                Message = "Export aborted because there were no items to export."
            };
        }

        if (request.Formats.Count == 0)
        {
            return new MetadataExportResult
            {
                Success = false,
                Validation = new ValidationResult
                {
                    IsValid = false,
                    Issues = new[]
                    {
                        new ValidationIssue
                        {
                            Severity = ValidationSeverity.Error,
                            Field = "Export",
                            Message = "Select at least one export format.",
                            RuleId = "export.formats.required"
                        }
                    },
                    ErrorCount = 1
                },
                Message = "Export aborted because no output format was selected."
            };
        }

        // Validation and EXIF writing both receive this one profile, so all items in the batch are
        // checked and written against the same rules.
        var profile = await _stockProfileService.GetProfileAsync(request.Provider, ct).ConfigureAwait(false);
        var validation = await ValidateBatchAsync(request, profile, ct).ConfigureAwait(false);
        // With BlockOnErrors false, blocking issues are still reported in the result, but the
        // export goes ahead.
        if (request.BlockOnErrors && validation.BlockingCount > 0)
        {
            return new MetadataExportResult
            {
                Success = false,
                Validation = validation,
                Message = "Export blocked because validation found problems that stop a submission."
            };
        }

        ExifWriteResult? exifWriteResult = null;
        CsvExportResult? csvExportResult = null;

        // Both file-based formats lead to the same single pass over the items, so choosing both
        // does not write the files twice.
        if (request.Formats.Contains(ExportFormat.WriteToFiles) || request.Formats.Contains(ExportFormat.ExiftoolSidecar))
        {
            exifWriteResult = await WriteMetadataAsync(request.Items, profile, ct).ConfigureAwait(false);
        }

        // The CSV receives every item, including any that failed the EXIF write, because the two
        // steps do not share per-item outcomes.
        if (request.Formats.Contains(ExportFormat.Csv))
        {
            csvExportResult = await _csvExportService.ExportAsync(
                new CsvExportRequest
                {
                    Provider = request.Provider,
                    Items = request.Items,
                    DestinationPath = request.DestinationPath
                },
                ct).ConfigureAwait(false);
        }

        // Any blocking case under BlockOnErrors has already returned, so at this point success
        // depends on whichever writers ran; a writer that was not selected counts as successful.
        var success = (!request.BlockOnErrors || validation.BlockingCount == 0)
                      && (exifWriteResult?.Success ?? true)
                      && (csvExportResult?.Success ?? true);

        return new MetadataExportResult
        {
            Success = success,
            Validation = validation,
            ExifWrite = exifWriteResult,
            CsvExport = csvExportResult,
            Message = BuildResultMessage(success, validation, exifWriteResult, csvExportResult)
        };
    }

    private async Task<ValidationResult> ValidateBatchAsync(
        MetadataExportRequest request,
        StockProfile profile,
        CancellationToken ct)
    {
        // Items are processed one at a time, and each item's two result sets are added in order.
        var issues = new List<ValidationIssue>();
        foreach (var item in request.Items)
        {
            // A cancellation between items throws, and results gathered for earlier items are
            // discarded.
            ct.ThrowIfCancellationRequested();

            var validation = await _metadataValidationService.ValidateAsync(
                new MetadataValidationRequest
                {
                    Provider = request.Provider,
                    Payload = item,
                    Profile = profile
                },
                ct).ConfigureAwait(false);

            // Prefixing happens before deduplication, so the same issue on two files with
            // different names stays as two entries.
            issues.AddRange(PrefixIssues(item, validation.Issues));

            var bannedWordResult = await _bannedWordService.ScanAsync(
                new BannedWordScanRequest
                {
                    Provider = request.Provider,
                    Payload = item
                },
                ct).ConfigureAwait(false);
            issues.AddRange(PrefixIssues(item, bannedWordResult.Issues));
        }

        // The grouping key leaves out BlocksSubmission, so of two issues that differ only in that
        // flag, the first one seen is kept.
        var deduplicated = issues
            .GroupBy(issue => new { issue.Severity, issue.Field, issue.Message, issue.RuleId })
            .Select(group => group.First())
            .ToArray();

        // The counts are taken after deduplication. For example, if a prefixed issue appears twice
        // for the same file name, it is counted once.
        var errorCount = deduplicated.Count(issue => issue.Severity == ValidationSeverity.Error);
        var warningCount = deduplicated.Count(issue => issue.Severity == ValidationSeverity.Warning);
        // IsValid is based on each issue's Blocks, not on severity, so an error that does not
        // block leaves the batch valid.
        return new ValidationResult
        {
            IsValid = !deduplicated.Any(issue => issue.Blocks),
            Issues = deduplicated,
            WarningCount = warningCount,
            ErrorCount = errorCount
        };
    }

    private async Task<ExifWriteResult> WriteMetadataAsync(
        IReadOnlyList<StockMetadataPayload> items,
        StockProfile profile,
        CancellationToken ct)
    {
        // Files are written in sequence, and a failed file does not stop the remaining files from
        // being written.
        var successes = 0;
        var failures = new List<string>();

        foreach (var item in items)
        {
            // Cancelling here throws, but files that have already been written keep their new
            // metadata.
            ct.ThrowIfCancellationRequested();

            var result = await _exifWriterService.WriteAsync(
                new ExifWriteRequest
                {
                    Payload = item,
                    Profile = profile,
                    PreferAtomicWrite = true
                },
                ct).ConfigureAwait(false);

            if (result.Success)
            {
                successes++;
            }
            else
            {
                // Failures are named by file name only, without the directory, so that the summary
                // stays short.
                failures.Add($"[{Path.GetFileName(item.FilePath)}] {result.Message}");
            }
        }

        // Only the first three failures are listed. For example, with 5 items and 4 failures the
        // message reads "1/5 file(s)" and names three of them.
        return new ExifWriteResult
        {
            Success = failures.Count == 0,
            Message = failures.Count == 0
                ? $"Metadata writing completed for {successes} file(s)."
                : $"Metadata writing completed for {successes}/{items.Count} file(s). Failures: {string.Join(" | ", failures.Take(3))}"
        };
    }

    private static IReadOnlyList<ValidationIssue> PrefixIssues(
        StockMetadataPayload item,
        IReadOnlyList<ValidationIssue> issues)
    {
        // An empty list is returned unchanged, which avoids building a file name for items that
        // have no issues.
        if (issues.Count == 0)
        {
            return issues;
        }

        // A blank path is shown as "Unknown file" so that every prefixed message still carries a
        // bracketed tag.
        var fileName = string.IsNullOrWhiteSpace(item.FilePath)
            ? "Unknown file"
            : Path.GetFileName(item.FilePath);

        // New issue objects are created, so the validator's own results are not changed.
        return issues.Select(issue => new ValidationIssue
        {
            Severity = issue.Severity,
            Field = issue.Field,
            Message = $"[{fileName}] {issue.Message}",
            RuleId = issue.RuleId,
            BlocksSubmission = issue.BlocksSubmission
        }).ToArray();
    }

    private static string BuildResultMessage(
        bool success,
        ValidationResult validation,
        ExifWriteResult? exifWriteResult,
        CsvExportResult? csvExportResult)
    {
        // The overall status always comes first, followed only by the sections that have something
        // to report.
        var parts = new List<string>
        {
            success ? "Export completed." : "Export completed with problems."
        };

        // The validation counts are left out when the batch is free of errors and warnings.
        if (validation.ErrorCount > 0 || validation.WarningCount > 0)
        {
            parts.Add($"Validation: {validation.ErrorCount} error(s), {validation.WarningCount} warning(s).");
        }

        if (exifWriteResult is not null && !string.IsNullOrWhiteSpace(exifWriteResult.Message))
        {
            parts.Add(exifWriteResult.Message);
        }

        // A CSV failure is reported with a fixed phrase, not with the CSV service's own details.
        if (csvExportResult is not null)
        {
            parts.Add(csvExportResult.Success
                ? $"CSV exported: {csvExportResult.OutputPath}"
                : "CSV export failed.");
        }

        // The parts are joined with single spaces into one line, because each part already ends
        // its own sentence.
        return string.Join(" ", parts);
    }
}

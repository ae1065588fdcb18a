/*
 * Counts and IsValid are stored values set at creation, while BlockingCount and BlockingIssues are
 * recomputed from each issue's Blocks on every access.
 */
namespace SytaRio.Core.Models;

public sealed class ValidationResult
{
    public bool IsValid { get; init; }
    public IReadOnlyList<ValidationIssue> Issues { get; init; } = [];
    public int WarningCount { get; init; }
    public int ErrorCount { get; init; }
    public int BlockingCount => Issues.Count(issue => issue.Blocks);
    public IReadOnlyList<ValidationIssue> BlockingIssues => [.. Issues.Where(issue => issue.Blocks)];
}

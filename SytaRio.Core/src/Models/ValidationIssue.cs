namespace SytaRio.Core.Models;

public sealed class ValidationIssue
{
    public ValidationSeverity Severity { get; init; } = ValidationSeverity.Warning;
    public string Field { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string>? Arguments { get; init; }
    /// <summary>Null preserves the severity convention for ordinary issues. A
    /// true value is the rule's contract; in particular, a commit-time-only
    /// check stays a warning and cannot block the advisory preflight surface.</summary>
    public bool? BlocksSubmission { get; init; }
    /// <summary>
    /// An explicit BlocksSubmission overrides severity either way. Without it, only errors block.
    /// </summary>
    public bool Blocks => BlocksSubmission ?? Severity == ValidationSeverity.Error;
}

namespace SytaRio.Core.Models;

/// <summary>
/// Descriptor for one provider validation/preparation rule. This is the
/// bridge format before a full StockRuleRegistry exists:
/// - baked rules can be converted into this descriptor today;
/// - a future signed remote registry can emit the same shape;
/// - stock_preparation code can consume StockRuleDescriptor without
///   hard-coding any external provider requirement literal.
///
/// This does not make remote registry fetching part of the Desktop 1.0
/// MVP. It is deliberately a local core model ready for that later work.
/// </summary>
public sealed record StockRuleDescriptor
{
    public required string RuleId { get; init; }

    public required StockProviderType Provider { get; init; }

    /// <summary>
    /// Logical field affected by this rule: filename, title,
    /// description, keywords, category, model_release_ids,
    /// property_release_ids, explicit_material, editorial_source,
    /// ai_generated_disclosure, copyright_ownership, etc.
    /// </summary>
    public required string Field { get; init; }

    public required ValidationSeverity Severity { get; init; }

    /// <summary>
    /// Not derived from Severity; each rule must set both.
    /// </summary>
    public required bool BlocksSubmission { get; init; }

    /// <summary>
    /// Primary provider/source page for the rule. Optional, but every
    /// future externally imposed rule should include it.
    /// </summary>
    public string? SourceUrl { get; init; }

    /// <summary>
    /// Human-readable source/title, e.g. "Provider portal upload limits".
    /// </summary>
    public string? SourceTitle { get; init; }

    public DateOnly? EffectiveDate { get; init; }

    public DateOnly? VerifiedDate { get; init; }

    /// <summary>
    /// Suggested review interval in days. Used by the future registry
    /// to raise rule_verification_may_be_stale without inventing
    /// provider requirements locally.
    /// </summary>
    public int? ReviewIntervalDays { get; init; }

    /// <summary>
    /// User-facing message, keyed by language where available.
    /// Core should not decide how to format time or numbers; message
    /// args can be layered on later when rule tokens become structured.
    /// </summary>
    public IReadOnlyDictionary<string, string> Messages { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lookup order is the requested language, then "en", then null. Case-insensitive matching
    /// holds only while Messages keeps its default comparer; an init-supplied dictionary brings its
    /// own.
    /// </summary>
    public string? MessageFor(string? language)
    {
        if (!string.IsNullOrWhiteSpace(language) &&
            Messages.TryGetValue(language, out var value))
            return value;

        // Null when neither key exists, so callers supply their own fallback text.
        return Messages.TryGetValue("en", out value) ? value : null;
    }

    /// <summary>
    /// Stored independently of BlocksSubmission; nothing here combines the two into an effective
    /// blocking flag.
    /// </summary>
    public bool BlockingWaivedByUser { get; init; }

    /// <summary>
    /// Either field is enough: a title with no URL still counts as sourced.
    /// </summary>
    public bool IsSourced =>
        !string.IsNullOrWhiteSpace(SourceUrl) ||
        !string.IsNullOrWhiteSpace(SourceTitle);
}

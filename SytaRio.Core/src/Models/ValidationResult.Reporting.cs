using System.Linq;
using SytaRio.Core.Interfaces;

namespace SytaRio.Core.Models;

/// <summary>
/// A validation issue attributed back to the catalogue rule that produced it,
/// together with the rule's freshness as judged against "today".
/// </summary>
public sealed record ValidationIssueReport
{
    public required ValidationIssue Issue { get; init; }

    /// <summary>
    /// Null when the issue carries no rule id or names a rule the catalogue does
    /// not hold.
    /// </summary>
    public StockRuleDescriptor? Rule { get; init; }

    public required StockRuleFreshness Freshness { get; init; }

    /// <summary>
    /// This is the detector's own flag, so a waived rule does not clear it; IsBlockingWaived
    /// reports the waiver separately.
    /// </summary>
    public bool Blocks => Issue.Blocks;

    /// <summary>True only for issues that trace back to a sourced catalogue rule.</summary>
    public bool IsSourced => Rule?.IsSourced ?? false;

    /// <summary>
    /// False when no rule matched, so an issue with an unknown rule is never treated as waived.
    /// </summary>
    public bool IsBlockingWaived => Rule?.BlockingWaivedByUser ?? false;
}

/// <summary>
/// The panel's whole picture of one validation: the issues, plus the state of
/// the rule set that produced them. The rule-set fields are what let the panel
/// say "rules predate this release" beside a clean result instead of letting a
/// clean result read as stale confidence.
/// </summary>
public sealed record ValidationReport
{
    public required IReadOnlyList<ValidationIssueReport> Issues { get; init; }

    public required int RuleSetVersion { get; init; }

    public required bool RuleSetLoaded { get; init; }

    public required int NeverVerifiedRules { get; init; }

    public required int StaleRules { get; init; }

    public required int TotalRules { get; init; }

    public required int WaivedRules { get; init; }

    /// <summary>
    /// This also counts blocking issues whose rule waives blocking.
    /// </summary>
    public int BlockingCount => Issues.Count(issue => issue.Blocks);

    /// <summary>True when judging the rules declares part of the panel's picture unverified.</summary>
    public bool RuleSetNeedsAttention =>
        !RuleSetLoaded ||
        NeverVerifiedRules > 0 ||
        StaleRules > 0 ||
        WaivedRules > 0;
}

/// <summary>
/// Builds <see cref="ValidationReport"/>s from detector output and a catalogue,
/// so the panel and the quality gate cannot attribute the same detector result
/// to different rules or different freshness.
/// </summary>
public static class ValidationReporting
{
    public static ValidationReport Describe(
        ValidationResult result,
        StockRuleCatalogue catalogue,
        DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(catalogue);

        // ToList runs the catalogue lookups once, so reading Issues again does not repeat them.
        var issues = result.Issues
            .Select(issue =>
            {
                // An issue whose rule id is missing or unknown gets no rule and is reported as
                // NeverVerified, so it never looks fresh.
                var rule = catalogue.Find(issue.RuleId);
                return new ValidationIssueReport
                {
                    Issue = issue,
                    Rule = rule,
                    Freshness = rule is null
                        ? StockRuleFreshness.NeverVerified
                        : catalogue.FreshnessOf(rule, today)
                };
            })
            .ToList();

        // Review gives a count for each freshness, and GetValueOrDefault reads any freshness it
        // omits as zero.
        var review = catalogue.Review(today);

        return new ValidationReport
        {
            Issues = issues,
            RuleSetVersion = catalogue.Version,
            RuleSetLoaded = catalogue.Loaded,
            NeverVerifiedRules = review.GetValueOrDefault(StockRuleFreshness.NeverVerified),
            StaleRules = review.GetValueOrDefault(StockRuleFreshness.Stale),
            TotalRules = catalogue.Rules.Count,
            WaivedRules = catalogue.Waived.Count
        };
    }
}

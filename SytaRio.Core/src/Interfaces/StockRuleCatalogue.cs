using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// The generation's validation rule catalogue - what an image must carry to clear each agency's prescribed
/// bar, that bar's provenance (every attribute cites its source), how closely that provenance has been
/// re-checked (the currency ladder the admin review board reads) and what a photographer has chosen
/// to waive. Presented by <see cref="IStockPublishService.GetStockRulesAsync" />; the several kinds diverge
/// and every descriptor carries its own <c>Kind</c>. A regenerated catalogue does NOT silently
/// replace a waiver or the review stamped against its predecessor: the waiver and the review record each
/// carry the body <c>(RuleId, SourceVersion)</c> they were made against, so a body whose provenance changed
/// is deliberately and VISIBLY back in need of attention (both <see cref="StockRuleDescriptor.BlockingWaivedByUser" /> and
/// <see cref="StockRuleDescriptor.VerifiedAgainstSourceVersion" /> report absence on the mismatch) - never a quiet carry-forward.
/// The reference body ships with its provenance not yet confirmed (<see cref="StockRuleDescriptor.IsSourced" />), so reading it
/// through this catalogue tells the truth about that gap instead of looking like a clean bill of health.
/// </summary>
/// <remarks>
/// Distinct from <see cref="StockTargetDescriptor.UploadRulesChecked" />: a catalogue body is supplied
/// reference material the engine transcribes, while <c>UploadRulesChecked</c> is an assurance the
/// agency's perpetually-changing upload form has been looked at - so the
/// <see cref="UploadRuleAssuranceState.NotConfigured" />/<see cref="UploadRuleAssuranceState.Stale" />
/// states stay specific to the latter and this reference body's own honesty is never conflated with it.
/// </remarks>
public sealed record StockRuleCatalogue
{
    /// <summary>The engine's format epoch for this body (schema-evolution discipline).</summary>
    public required int Version { get; init; }

    /// <summary>
    /// The body's review cadence in whole days, or <c>null</c> where it has no declared cadence. Per-rule
    /// <see cref="StockRuleDescriptor.ReviewIntervalDays" /> wins where a rule carries its own; this is the
    /// fallback <see cref="FreshnessOf" /> reads where it does not, so nothing outside the review machinery
    /// restates an interval that belongs in one place.
    /// </summary>
    public int? ReviewIntervalDays { get; init; }

    /// <summary>Every rule, regardless of <see cref="StockRuleDescriptor.Kind" />; empty where nothing ships.</summary>
    public required IReadOnlyList<StockRuleDescriptor> Rules { get; init; }

    /// <summary>
    /// Whether the reference body genuinely shipped, as opposed to this being an empty placeholder the
    /// application substitutes where the bundled resource is absent (i.e. a build the packaging CI did
    /// not produce, not the shipping path).
    /// </summary>
    public required bool Loaded { get; init; } = false;

    /// <summary>The rule a catalogue identifier names, or <c>null</c> where the body does not carry it.</summary>
    public StockRuleDescriptor? Find(string ruleId) => Rules.FirstOrDefault(rule => string.Equals(rule.RuleId, ruleId, StringComparison.Ordinal));

    /// <summary>
    /// Every body that has not cleared its own <see cref="StockRuleDescriptor.IsSourced" /> bar - the
    /// transcription/verification hand-off the admin review board surfaces. An
    /// <see cref="StockRuleDescriptor.ImportantNote" /> is separately recommended-only and explicitly exempt
    /// from citing a source; this list is the complement of that exemption, not an overlapping notion.
    /// </summary>
    public IReadOnlyList<StockRuleDescriptor> Unsourced => [.. Rules.Where(rule => !rule.IsSourced)];

    /// <summary>
    /// Every body a photographer has chosen to waive against its current provenance. A body that has
    /// never been assessable at all surfaces in <see cref="Unsourced" /> rather than here -
    /// <see cref="StockRuleDescriptor.BlockingWaivedByUser" /> never reports absence as a positive waiver.
    /// </summary>
    public IReadOnlyList<StockRuleDescriptor> Waived => [.. Rules.Where(rule => rule.BlockingWaivedByUser)];

    /// <summary>
    /// How closely <paramref name="rule" />'s provenance has been re-checked as of <paramref name="today" />
    /// (the admin review board's machinery). The interval is the rule's own
    /// <see cref="StockRuleDescriptor.ReviewIntervalDays" />, falling back to this body's own
    /// <see cref="ReviewIntervalDays" />, then to <see cref="StockRuleFreshness.NotAssessable" /> where
    /// neither declares one. The calendar day is passed in rather than read here.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="rule" /> is <c>null</c>.</exception>
    public StockRuleFreshness FreshnessOf(StockRuleDescriptor rule, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // An unverified rule reports NeverVerified even when no cadence is declared anywhere,
        // because this check runs before the interval is resolved. NotAssessable therefore only
        // ever describes a rule that has been verified.
        if (rule.VerifiedDate is not { } verified)
        {
            return StockRuleFreshness.NeverVerified;
        }

        // A rule's own interval wins only when it is positive. A zero or negative per-rule value
        // falls back to the catalogue's interval, just as null does.
        var interval = rule.ReviewIntervalDays is { } ownInterval && ownInterval > 0
                ? rule.ReviewIntervalDays
                : ReviewIntervalDays;

        // `is not > 0` also matches null, so a missing interval and a non-positive catalogue
        // interval both end here.
        if (interval is not > 0)
        {
            return StockRuleFreshness.NotAssessable;
        }

        // The difference is in whole calendar days. If today is before the verification day, the
        // result is negative, which reads as Current.
        var elapsedDays = today.DayNumber - verified.DayNumber;

        // The bound is inclusive. With an interval of 30 and verification on day 100, day 130
        // gives 30 elapsed days and is Current, while day 131 gives 31 and is Stale.
        return elapsedDays <= interval ? StockRuleFreshness.Current : StockRuleFreshness.Stale;
    }

    /// <summary>
    /// How many of this body's rules sit at each freshness grade as of <paramref name="today" /> - the
    /// grade-coded summary the admin review board's "review status summary" presents. Only grades that
    /// at least one rule currently occupies appear.
    /// </summary>
    public IReadOnlyDictionary<StockRuleFreshness, int> Review(DateOnly today) =>
        Rules.GroupBy(rule => FreshnessOf(rule, today))
            .ToDictionary(group => group.Key, group => group.Count());

    /// <summary>
    /// The rules whose freshness warrants attention - <see cref="StockRuleFreshness.NeverVerified" /> and
    /// <see cref="StockRuleFreshness.Stale" /> - as of <paramref name="today" />; the review board's
    /// "rules needing attention" list. <see cref="StockRuleFreshness.NotAssessable" /> is deliberately
    /// excluded: having no declared cadence is not, on its own, a finding.
    /// </summary>
    public IReadOnlyList<StockRuleDescriptor> NeedingAttention(DateOnly today) =>
        [.. Rules.Where(rule => FreshnessOf(rule, today) is StockRuleFreshness.NeverVerified or StockRuleFreshness.Stale)];
}

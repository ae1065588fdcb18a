/*
 * Checks a stock-metadata payload against a provider profile and returns a result listing the
 * issues found, with counts of errors and warnings. ValidateAsync substitutes empty objects for a
 * missing payload or metadata, loads the profile when the request does not carry one, then runs
 * the field validators in a fixed order into one shared issue list. When a rule catalogue is
 * present and loaded, each issue whose rule it knows is rebuilt with the catalogue's localized
 * message and blocking flag. Validity depends only on whether any final issue blocks, not on
 * severity.
 */
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class MetadataValidationService : IMetadataValidationService
{
    /// <summary>
    /// Required source of the profile when the request carries none.
    /// </summary>
    private readonly IStockProfileService _stockProfileService;
    /// <summary>
    /// Optional; when absent, issues keep their built-in messages and blocking flags.
    /// </summary>
    private readonly IStockRuleCatalog? _ruleCatalog;
    /// <summary>
    /// Optional; only its current language code is read, to pick catalogue messages.
    /// </summary>
    private readonly ILocalizationService? _localization;

    public MetadataValidationService(
        IStockProfileService stockProfileService,
        IStockRuleCatalog? ruleCatalog = null,
        ILocalizationService? localization = null)
    {
        _stockProfileService = stockProfileService;
        _ruleCatalog = ruleCatalog;
        _localization = localization;
    }

    public async Task<ValidationResult> ValidateAsync(
        MetadataValidationRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Substituting empty objects lets every validator run without null checks. An empty
        // payload is not editorial, so only the metadata and profile rules can report issues.
        var payload = request.Payload ?? new StockMetadataPayload();
        var metadata = payload.Metadata ?? new FinalMetadata();
        // A profile supplied in the request takes precedence, so the profile service is called
        // only when none is given.
        var profile = request.Profile ?? await _stockProfileService.GetProfileAsync(request.Provider, ct).ConfigureAwait(false);
        var issues = new List<ValidationIssue>();

        // All validators append to the same list, so issue order follows this call order; a blank
        // required title yields only title.required, because the length check passes for an empty
        // string.
        ValidateTitle(metadata, profile, issues);
        ValidateHeadline(metadata, profile, issues);
        ValidateDescription(metadata, profile, issues);
        ValidateKeywords(metadata, profile, issues);
        ValidateRequiredFields(metadata, profile, issues);
        ValidateCategories(metadata, profile, issues);
        ValidateEditorial(payload, profile, issues);

        // The counts and the validity flag are taken from the list after catalogue overrides, so
        // they reflect the catalogue's blocking decisions.
        var finalIssues = await ApplyBlockingDecisionsAsync(issues, ct).ConfigureAwait(false);
        var errorCount = finalIssues.Count(issue => issue.Severity == ValidationSeverity.Error);
        var warningCount = finalIssues.Count(issue => issue.Severity == ValidationSeverity.Warning);
        return new ValidationResult
        {
            IsValid = !finalIssues.Any(issue => issue.Blocks),
            Issues = finalIssues,
            WarningCount = warningCount,
            ErrorCount = errorCount
        };
    }

    private async Task<IReadOnlyList<ValidationIssue>> ApplyBlockingDecisionsAsync(
        List<ValidationIssue> issues,
        CancellationToken ct)
    {
        // The input list is returned unchanged when there is no catalogue, no issue, or the
        // catalogue failed to load.
        if (_ruleCatalog is null || issues.Count == 0)
            return issues;

        var catalogue = await _ruleCatalog.GetAsync(ct).ConfigureAwait(false);
        if (!catalogue.Loaded)
            return issues;

        // Stays null when no localization service was given; the catalogue descriptor then chooses
        // its own message.
        var language = _localization?.CurrentLanguageCode;
        var overridden = new List<ValidationIssue>();
        overridden.AddRange(issues.Select(issue =>
        {
            // Issues whose rule id is not in the catalogue are passed through untouched.
            var descriptor = catalogue.Find(issue.RuleId);
            if (descriptor is null)
                return issue;

            return new ValidationIssue
            {
                Severity = issue.Severity,
                Field = issue.Field,
                Message = RuleMessages.Render(descriptor.MessageFor(language), issue.Arguments) ?? issue.Message,
                RuleId = issue.RuleId,
                Arguments = issue.Arguments,
                BlocksSubmission = descriptor.BlocksSubmission
            };
        }));

        return overridden;
    }

    private static void ValidateTitle(FinalMetadata metadata, StockProfile profile, List<ValidationIssue> issues)
    {
        // Length is measured after trimming, so surrounding whitespace does not count toward the
        // limit; a missing title counts as length 0.
        var title = metadata.Title?.Trim() ?? string.Empty;
        if (title.Length <= profile.TitleMaxLength)
            return;

        issues.Add(CreateIssue(
            ValidationSeverity.Error,
            "Title",
            $"Title exceeds the {profile.TitleMaxLength}-character limit for {profile.Provider}.",
            "title.max_length",
            ("limit", profile.TitleMaxLength),
            ("provider", profile.Provider)));
    }

    private static void ValidateHeadline(FinalMetadata metadata, StockProfile profile, List<ValidationIssue> issues)
    {
        var headline = metadata.Headline?.Trim() ?? string.Empty;
        // An empty headline is skipped outright, because no rule requires a headline.
        if (headline.Length == 0 || headline.Length <= profile.HeadlineMaxLength)
            return;

        issues.Add(CreateIssue(
            ValidationSeverity.Error,
            "Headline",
            $"Headline exceeds the {profile.HeadlineMaxLength}-character limit for {profile.Provider}.",
            "headline.max_length",
            ("limit", profile.HeadlineMaxLength),
            ("provider", profile.Provider)));
    }

    private static void ValidateDescription(FinalMetadata metadata, StockProfile profile, List<ValidationIssue> issues)
    {
        var description = metadata.Description?.Trim() ?? string.Empty;
        if (description.Length <= profile.DescriptionMaxLength)
            return;

        issues.Add(CreateIssue(
            ValidationSeverity.Error,
            "Description",
            $"Description exceeds the {profile.DescriptionMaxLength}-character limit for {profile.Provider}.",
            "description.max_length",
            ("limit", profile.DescriptionMaxLength),
            ("provider", profile.Provider)));
    }

    private static void ValidateKeywords(FinalMetadata metadata, StockProfile profile, List<ValidationIssue> issues)
    {
        // Blank or whitespace-only keywords are not counted, so ["a", " ", ""] counts as 1.
        var keywordCount = metadata.Keywords.Count(keyword => !string.IsNullOrWhiteSpace(keyword));
        if (keywordCount > profile.MaxKeywords)
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "Keywords",
                $"Keyword count exceeds the {profile.MaxKeywords}-keyword limit for {profile.Provider}.",
                "keywords.max_count",
                ("limit", profile.MaxKeywords),
                ("provider", profile.Provider)));
        }

        // Only a warning, and only when the profile requires keywords. With MinKeywords 5 and no
        // keywords, this warning appears alongside the keywords.required error.
        if (profile.RequiresKeywords && keywordCount < profile.MinKeywords)
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Warning,
                "Keywords",
                $"Keyword count is below the preferred minimum of {profile.MinKeywords} for {profile.Provider}.",
                "keywords.min_count",
                ("min", profile.MinKeywords),
                ("provider", profile.Provider)));
        }
    }

    private static void ValidateRequiredFields(FinalMetadata metadata, StockProfile profile, List<ValidationIssue> issues)
    {
        // Checks the untrimmed value for blankness; the length check elsewhere covers titles that
        // are too long.
        if (profile.RequiresTitle && string.IsNullOrWhiteSpace(metadata.Title))
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "Title",
                "Title is required for stock metadata export.",
                "title.required",
                ("provider", profile.Provider)));
        }

        if (profile.RequiresDescription && string.IsNullOrWhiteSpace(metadata.Description))
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "Description",
                "Description is required for stock metadata export.",
                "description.required",
                ("provider", profile.Provider)));
        }

        // Also true for an empty keyword list, because All returns true on an empty sequence.
        if (profile.RequiresKeywords && metadata.Keywords.All(string.IsNullOrWhiteSpace))
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "Keywords",
                "At least one keyword is required for stock metadata export.",
                "keywords.required",
                ("provider", profile.Provider)));
        }
    }

    private static void ValidateCategories(FinalMetadata metadata, StockProfile profile, List<ValidationIssue> issues)
    {
        if (!profile.RequiresCategories)
            return;

        // Any single non-blank category, primary or supplemental, satisfies the requirement.
        var hasPrimaryCategory = !string.IsNullOrWhiteSpace(metadata.PrimaryCategory);
        var hasSupplementalCategory = metadata.SupplementalCategories.Any(category => !string.IsNullOrWhiteSpace(category));
        if (hasPrimaryCategory || hasSupplementalCategory)
            return;

        issues.Add(CreateIssue(
            ValidationSeverity.Error,
            "Categories",
            $"{profile.Provider} requires category metadata, but no category values were provided.",
            "categories.required",
            ("provider", profile.Provider)));
    }

    private static void ValidateEditorial(StockMetadataPayload payload, StockProfile profile, List<ValidationIssue> issues)
    {
        // Editorial rules apply only to payloads marked editorial.
        if (!payload.IsEditorial)
            return;

        if (!profile.SupportsEditorial)
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "Editorial",
                $"{profile.Provider} profile does not support editorial metadata export.",
                "editorial.unsupported",
                ("provider", profile.Provider)));
            // Returning early avoids reporting caption, location or date issues for a profile that
            // cannot export editorial at all.
            return;
        }

        if (profile.RequiresEditorialCaption && string.IsNullOrWhiteSpace(payload.EditorialCaption))
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "EditorialCaption",
                $"{profile.Provider} editorial exports require an editorial caption.",
                "editorial.caption.required",
                ("provider", profile.Provider)));
        }

        // A location can come from either the payload or the metadata's place.
        if (profile.RequiresLocationForEditorial && string.IsNullOrWhiteSpace(ResolveLocation(payload)))
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "Location",
                $"{profile.Provider} editorial exports require location metadata.",
                "editorial.location.required",
                ("provider", profile.Provider)));
        }

        if (profile.RequiresEventDateForEditorial && !payload.EventDateUtc.HasValue)
        {
            issues.Add(CreateIssue(
                ValidationSeverity.Error,
                "EventDateUtc",
                $"{profile.Provider} editorial exports require an event or capture date.",
                "editorial.date.required",
                ("provider", profile.Provider)));
        }
    }

    /// <summary>
    /// Prefers the payload's own location and falls back to the metadata place. Both are trimmed,
    /// and an empty string is returned when neither is set.
    /// </summary>
    private static string ResolveLocation(StockMetadataPayload payload)
    {
        if (!string.IsNullOrWhiteSpace(payload.Location))
            return payload.Location.Trim();

        return payload.Metadata?.Place?.Trim() ?? string.Empty;
    }

    private static ValidationIssue CreateIssue(
        ValidationSeverity severity,
        string field,
        string message,
        string ruleId,
        params (string Key, object? Value)[] arguments)
    {
        return new ValidationIssue
        {
            Severity = severity,
            Field = field,
            Message = message,
            RuleId = ruleId,
            Arguments = arguments.Length == 0
                ? null
                : arguments.ToDictionary(
                    argument => argument.Key,
                    argument => Convert.ToString(argument.Value, CultureInfo.InvariantCulture) ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
        };
    }
}

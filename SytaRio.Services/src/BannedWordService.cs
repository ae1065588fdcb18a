/*
 * Checks stock metadata text against banned-word rules read from a JSON file and returns every hit
 * plus deduplicated validation issues. ScanAsync asks GetRulesAsync for the rules, which reloads
 * and maps the file only when its last-write time differs from the cached one. It then tests each
 * rule for the request's provider against each flattened field value with a case-insensitive
 * substring search. Issue messages follow the current UI language and fall back to the rule's
 * English text.
 */
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Scans multilingual metadata using local banned-word rules with per-language constraint messages.
/// Rules defined in AiContext\\BannedWords\\rules.json apply to their own provider, Generic rules apply to every provider.
/// </summary>
internal sealed class BannedWordService : IBannedWordService
{
    private const string RulesDirectoryName = "BannedWords";
    private const string RulesFileName = "rules.json";

    private readonly string _rulesPath;
    private readonly ILocalizationService? _localization;
    /// <summary>
    /// Timestamp of the file that produced _cachedRules; both are written together under _sync so a
    /// reader never sees one without the other.
    /// </summary>
    private DateTime _lastWriteUtc;
    private IReadOnlyList<BannedWordRule>? _cachedRules;
    /// <summary>
    /// Guards only the cache pair; file reading runs outside it, so two callers missing the cache
    /// together may both load, and the last to store wins.
    /// </summary>
    private readonly Lock _sync = new();

    public BannedWordService(ILocalizationService? localization = null)
    {
        _rulesPath = ResolveRulesPath();
        _localization = localization;
    }

    public async Task<BannedWordScanResult> ScanAsync(BannedWordScanRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        IReadOnlyList<BannedWordRule> rules = await GetRulesAsync(ct).ConfigureAwait(false);

        (string Field, string Value)[] fieldValues = EnumerateFields(request.Payload).ToArray();
        var matches = new List<BannedWordMatch>();
        var issues = new List<ValidationIssue>();

        // Field values are materialized once above, so the payload is walked a single time however
        // many rules apply.
        foreach (BannedWordRule rule in rules.Where(rule => RuleAppliesToProvider(rule, request.Provider)))
        {
            foreach ((string field, string value) in fieldValues)
            {
                // Blank values never match, and a rule with no listed fields applies to every
                // field name.
                if (string.IsNullOrWhiteSpace(value) || !RuleAppliesToField(rule, field))
                {
                    continue;
                }

                // Plain substring test, not whole-word: a term "art" also matches "party".
                if (value.IndexOf(rule.Term, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                matches.Add(new BannedWordMatch
                {
                    Term = rule.Term,
                    Field = field,
                    MatchedText = value,
                    RuleId = rule.RuleId
                });

                // Uses the message for the current language when one exists, otherwise the English
                // or default text fixed in MapRule.
                issues.Add(new ValidationIssue
                {
                    Severity = rule.Severity,
                    Field = field,
                    Message = RuleMessages.Pick(rule.Messages, _localization?.CurrentLanguageCode) ?? rule.Message,
                    RuleId = rule.RuleId
                });
            }
        }

        // Matches keep every hit, but issues sharing severity, field, message and rule id collapse
        // to the first, so a term found in three keywords gives three matches and one issue.
        return new BannedWordScanResult
        {
            Matches = matches,
            Issues = issues.GroupBy(issue => (issue.Severity, issue.Field, issue.Message, issue.RuleId))
                .Select(group => group.First())
                .ToArray()
        };
    }

    private async Task<IReadOnlyList<BannedWordRule>> GetRulesAsync(CancellationToken ct)
    {
        // Read before locking; a missing file yields DateTime.MinValue, which cannot equal the
        // time of a file that was loaded.
        DateTime lastWriteUtc = File.Exists(_rulesPath)
            ? File.GetLastWriteTimeUtc(_rulesPath)
            : DateTime.MinValue;

        using (_sync.EnterScope())
        {
            // Cache hit only while the file's write time is unchanged; any edit forces a reload.
            if (_cachedRules is not null && _lastWriteUtc == lastWriteUtc)
            {
                return _cachedRules;
            }
        }

        // A missing file returns no rules and leaves the cache as it was.
        if (!File.Exists(_rulesPath))
        {
            return [];
        }

        await using FileStream stream = File.OpenRead(_rulesPath);
        // Web defaults make property names case-insensitive and camelCase; malformed JSON throws
        // JsonException to the ScanAsync caller without touching the cache, and a JSON null
        // document yields no rules.
        RulesDocument? document = await JsonSerializer.DeserializeAsync<RulesDocument>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct).ConfigureAwait(false);
        // Entries with a blank term are dropped before mapping, since MapRule trims and uses the
        // term unconditionally.
        BannedWordRule[] loadedRules = (document?.Rules ?? [])
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Term))
            .Select(MapRule)
            .Where(rule => rule is not null)
            .Cast<BannedWordRule>()
            .ToArray();

        // Publishes the new rules with the timestamp read before loading, so a write during
        // loading triggers another reload next time.
        using (_sync.EnterScope())
        {
            _cachedRules = loadedRules;
            _lastWriteUtc = lastWriteUtc;
            return _cachedRules;
        }
    }

    /// <summary>
    /// Optional fields become empty strings, which ScanAsync skips; each keyword and supplemental
    /// category is yielded on its own under a shared field name.
    /// </summary>
    private static IEnumerable<(string Field, string Value)> EnumerateFields(StockMetadataPayload payload)
    {
        FinalMetadata metadata = payload.Metadata ?? new FinalMetadata();
        yield return ("Title", metadata.Title);
        yield return ("Headline", metadata.Headline);
        yield return ("Description", metadata.Description);
        yield return ("PrimaryCategory", metadata.PrimaryCategory);
        yield return ("Place", metadata.Place ?? string.Empty);
        yield return ("Subject", metadata.Subject ?? string.Empty);
        yield return ("Scene", metadata.Scene ?? string.Empty);
        yield return ("Location", payload.Location ?? string.Empty);
        yield return ("EditorialCaption", payload.EditorialCaption ?? string.Empty);

        foreach (string keyword in metadata.Keywords) yield return ("Keywords", keyword);
        foreach (string category in metadata.SupplementalCategories) yield return ("SupplementalCategories", category);
    }

    private static bool RuleAppliesToProvider(BannedWordRule rule, StockProviderType provider)
        => rule.Provider == StockProviderType.Generic || rule.Provider == provider;

    /// <summary>
    /// Listed names are compared case-insensitively with the names produced by EnumerateFields, so
    /// "title" matches "Title".
    /// </summary>
    private static bool RuleAppliesToField(BannedWordRule rule, string field)
        => rule.Fields.Count == 0 || rule.Fields.Contains(field, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Turns a raw JSON entry into a rule; an unknown provider becomes Generic and an unknown
    /// severity becomes Warning.
    /// </summary>
    private static BannedWordRule? MapRule(RuleDocument document)
    {
        if (!TryParseProvider(document.Provider, out StockProviderType provider))
        {
            provider = StockProviderType.Generic;
        }

        if (!Enum.TryParse(document.Severity, true, out ValidationSeverity severity))
        {
            severity = ValidationSeverity.Warning;
        }

        // Field names are trimmed and deduplicated ignoring case; an absent or all-blank list
        // means the rule covers every field.
        string[] fields = (document.Fields ?? [])
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .Select(field => field.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Without a rule id one is built from the term, e.g. " Drone Shot " gives
        // "banned.drone_shot"; only spaces are replaced.
        return new BannedWordRule
        {
            Provider = provider,
            Term = document.Term.Trim(),
            RuleId = string.IsNullOrWhiteSpace(document.RuleId) ? $"banned.{document.Term.Trim().ToLowerInvariant().Replace(' ', '_')}" : document.RuleId.Trim(),
            Severity = severity,
            Messages = RuleMessages.Read(document.Message),
            Message = RuleMessages.Pick(RuleMessages.Read(document.Message), "en") ?? $"Metadata contains a banned or risky term: {document.Term.Trim()}.",
            Fields = fields
        };
    }

    /// <summary>
    /// Known aliases are matched first, e.g. "Adobe" or "adobe_stock" give AdobeStock; anything
    /// else goes to a case-insensitive enum parse, and blank input returns false.
    /// </summary>
    private static bool TryParseProvider(string? rawProvider, out StockProviderType provider)
    {
        provider = StockProviderType.Generic;
        string? value = rawProvider?.Trim();
        if (string.IsNullOrWhiteSpace(value)) return false;

        return value.ToLowerInvariant() switch
        {
            "shutterstock" => SetProvider(StockProviderType.Shutterstock, out provider),
            "adobestock" or "adobe_stock" or "adobe" => SetProvider(StockProviderType.AdobeStock, out provider),
            "getty_images" or "gettyimages" or "getty" => SetProvider(StockProviderType.GettyImages, out provider),
            "freepik" => SetProvider(StockProviderType.Freepik, out provider),
            "storyblocks" => SetProvider(StockProviderType.Storyblocks, out provider),
            "generic" => SetProvider(StockProviderType.Generic, out provider),
            _ => Enum.TryParse(value, true, out provider)
        };
    }

    /// <summary>
    /// Lets each switch arm assign the out parameter and report success in one expression.
    /// </summary>
    private static bool SetProvider(StockProviderType value, out StockProviderType provider)
    {
        provider = value;
        return true;
    }

    /// <summary>
    /// Rules live at AiContext/BannedWords/rules.json beneath the resolved content root; the path
    /// is fixed at construction.
    /// </summary>
    private static string ResolveRulesPath()
    {
        string aiContextDirectory = AiContentDirectory.Resolve("AiContext");
        return Path.Combine(aiContextDirectory, RulesDirectoryName, RulesFileName);
    }

    /// <summary>
    /// Normalized rule after MapRule has applied defaults and trimming.
    /// </summary>
    private sealed class BannedWordRule
    {
        public StockProviderType Provider { get; init; } = StockProviderType.Generic;

        public string Term { get; init; } = string.Empty;

        public string RuleId { get; init; } = string.Empty;

        public ValidationSeverity Severity { get; init; } = ValidationSeverity.Warning;

        public string Message { get; init; } = string.Empty;

        public IReadOnlyDictionary<string, string> Messages { get; init; } = new Dictionary<string, string>();

        public IReadOnlyList<string> Fields { get; init; } = [];
    }

    /// <summary>
    /// Top-level shape of rules.json.
    /// </summary>
    private sealed class RulesDocument
    {
        public int Version { get; set; }

        public List<RuleDocument> Rules { get; set; } = [];
    }

    /// <summary>
    /// Raw rule entry; property defaults apply when the JSON omits them.
    /// </summary>
    private sealed class RuleDocument
    {
        public string Provider { get; set; } = "Generic";

        public string Term { get; set; } = string.Empty;

        public string? RuleId { get; set; }

        public string Severity { get; set; } = "Warning";

        // Accept either a plain string (English fallback) or a per-language dictionary.
        public JsonElement? Message { get; set; }

        /// <summary>
        /// Null or empty means the rule applies to every field.
        /// </summary>
        public List<string>? Fields { get; set; }
    }
}

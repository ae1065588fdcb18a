using System.Globalization;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.Services;

/// <summary>
/// Loads the stock-rule catalogue data file and keeps one parsed copy until the
/// file or the user's overrides change.
/// </summary>
/// <remarks>
/// <para>
/// The catalogue is data, not code: which rules exist and what attributes they
/// carry live in the data file (<c>StockRules/rules.json</c>), so editing it
/// needs no code change.
/// </para>
/// <para>
/// A missing, unreadable, or malformed file is not a crash: it yields the empty
/// catalogue descriptor.
/// </para>
/// </remarks>
internal sealed class StockRuleCatalog : IStockRuleCatalog
{
    private const string RulesDirectoryName = "StockRules";
    private const string RulesFileName = "rules.json";
    private const string OverridesFileName = "rules.user.json";

    private readonly string _rulesPath;
    private readonly string _overridesPath;
    private readonly Lock _sync = new();
    private DateTime _lastWriteUtc;
    private DateTime _overridesLastWriteUtc;
    private StockRuleCatalogue? _cached;

    public StockRuleCatalog()
        : this(Path.Combine(AiContentDirectory.Resolve("AiContext"), RulesDirectoryName, RulesFileName))
    {
    }

    /// <summary>Test seam: parse a catalogue file at an explicit path.</summary>
    internal StockRuleCatalog(string rulesPath)
    {
        _rulesPath = rulesPath;
        _overridesPath = Path.Combine(Path.GetDirectoryName(rulesPath) ?? ".", OverridesFileName);
    }

    public async Task<StockRuleCatalogue> GetAsync(CancellationToken ct = default)
    {
        // A missing file stamps as DateTime.MinValue, so deleting or adding either file changes
        // the key and forces a reload; the stamps are read before loading, so a write during the
        // load is picked up on the next call.
        var lastWriteUtc = File.Exists(_rulesPath) ? File.GetLastWriteTimeUtc(_rulesPath) : DateTime.MinValue;
        var overridesLastWriteUtc = File.Exists(_overridesPath)
            ? File.GetLastWriteTimeUtc(_overridesPath)
            : DateTime.MinValue;
        lock (_sync)
        {
            // Both stamps must match: a change to the waivers alone must rebuild the catalogue
            // even when rules.json is untouched.
            if (_cached != null && _lastWriteUtc == lastWriteUtc && _overridesLastWriteUtc == overridesLastWriteUtc)
            {
                return _cached;
            }
        }

        // Loading runs outside the lock, so two callers that miss together may both parse; the
        // last to finish stores its copy, and both copies come from the same files.
        var parsed = await LoadAsync(ct).ConfigureAwait(false);
        var catalogue = ApplyOverrides(parsed);
        if (parsed.Loaded || lastWriteUtc == DateTime.MinValue)
        {
            lock (_sync)
            {
                _cached = catalogue;
                _lastWriteUtc = lastWriteUtc;
                _overridesLastWriteUtc = overridesLastWriteUtc;
            }
        }

        return catalogue;
    }

    private async Task<StockRuleCatalogue> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(_rulesPath))
        {
            Log.Warning("No stock rule catalogue at '{RulesPath}'. Validation still runs; nothing can say where its rules came from.", _rulesPath);
            return Empty();
        }

        try
        {
            await using var stream = File.OpenRead(_rulesPath);
            var document = await JsonSerializer
                .DeserializeAsync<RulesDocument>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct)
                .ConfigureAwait(false);

            // Rows without a RuleId are dropped by Map; the rest are sorted by ordinal RuleId so
            // the catalogue order never depends on the file's row order.
            var rules = (document?.Rules ?? [])
                .Select(Map)
                .Where(rule => rule is not null)
                .Cast<StockRuleDescriptor>()
                // A duplicate row keeps the first one: a later edit must not silently
                // replace a rule's provenance with a copy-paste's.
                .DistinctBy(rule => rule.RuleId, StringComparer.Ordinal)
                .OrderBy(rule => rule.RuleId, StringComparer.Ordinal)
                .ToArray();

            return new StockRuleCatalogue
            {
                Version = document?.Version ?? 0,
                ReviewIntervalDays = document?.ReviewIntervalDays is > 0 and var days ? days : null,
                Rules = rules,
                Loaded = true,
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The stock rule catalogue at '{RulesPath}' could not be read.", _rulesPath);
            return Empty();
        }
    }

    /// <summary>
    /// Applies the user's waivers from <c>rules.user.json</c>: a rule listed there
    /// keeps its reported finding, severity and provenance, but stops holding an
    /// upload, and is marked as waived by the user.
    /// </summary>
    /// <remarks>
    /// Nothing a waiver names can be invented here — this method only changes rules
    /// it finds in the data file, whatever IDs <see cref="ReadWaivedRuleIds"/>
    /// yields. A missing or unreadable overrides file is no waivers at all.
    /// </remarks>
    private StockRuleCatalogue ApplyOverrides(StockRuleCatalogue catalogue)
    {
        var waived = ReadWaivedRuleIds();
        if (waived.Count == 0)
        {
            return catalogue;
        }

        return catalogue with
        {
            Rules = catalogue.Rules.Select(rule =>
                waived.Contains(rule.RuleId) && rule.BlocksSubmission
                    ? rule with { BlocksSubmission = false, BlockingWaivedByUser = true }
                    : rule).ToArray(),
        };
    }

    /// <summary>The rule IDs <c>rules.user.json</c> waives; empty when there is no file.</summary>
    private HashSet<string> ReadWaivedRuleIds()
    {
        var waived = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_overridesPath))
            {
                return waived;
            }

            var document = JsonSerializer.Deserialize<OverridesDocument>(
                File.ReadAllText(_overridesPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            foreach (var entry in document?.Overrides ?? [])
            {
                // A null BlocksSubmission or true is not a waiver; only an explicit false counts.
                // IDs are trimmed to match the trimmed IDs Map produces, and duplicates collapse
                // in the set.
                if (!string.IsNullOrWhiteSpace(entry.RuleId) && entry.BlocksSubmission == false)
                {
                    waived.Add(entry.RuleId.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            // A malformed overrides file must not stop validation or blind the user:
            // it is logged and every rule keeps blocking.
            Log.Warning(ex, "The stock rule overrides at '{OverridesPath}' could not be read; every rule keeps blocking.", _overridesPath);
        }

        return waived;
    }

    /// <summary>
    /// The overrides file sits next to <c>rules.json</c> and holds only the user's
    /// own decisions, so editing the shipped file and the waivers never collide.
    /// <c>BlocksSubmission: false</c> is the whole of what a waiver may say.
    /// </summary>
    private sealed class OverridesDocument
    {
        public int Version { get; set; }

        public List<OverrideDocument> Overrides { get; set; } = [];
    }

    private sealed class OverrideDocument
    {
        public string RuleId { get; set; } = string.Empty;

        /// <summary>Must be <c>false</c> for the entry to waive anything.</summary>
        public bool? BlocksSubmission { get; set; }
    }

    private static StockRuleCatalogue Empty() => new()
    {
        Version = 0,
        Rules = Array.Empty<StockRuleDescriptor>(),
        Loaded = false,
    };

    private static StockRuleDescriptor? Map(RuleDocument document)
    {
        if (string.IsNullOrWhiteSpace(document.RuleId))
        {
            return null;
        }

        // An unknown or missing provider falls back to Unknown and an unparsable severity to
        // Warning, so one bad row never drops the rule.
        if (!Enum.TryParse(document.Provider, ignoreCase: true, out StockProviderType provider))
        {
            provider = StockProviderType.Unknown;
        }

        if (!Enum.TryParse(document.Severity, ignoreCase: true, out ValidationSeverity severity))
        {
            severity = ValidationSeverity.Warning;
        }

        return new StockRuleDescriptor
        {
            RuleId = document.RuleId.Trim(),
            Provider = provider,
            Field = document.Field?.Trim() ?? string.Empty,
            Severity = severity,
            // A row that omits the attribute blocks a submission exactly when it is
            // an Error rule.
            BlocksSubmission = document.BlocksSubmission ?? severity == ValidationSeverity.Error,
            SourceUrl = Trimmed(document.SourceUrl),
            SourceTitle = Trimmed(document.SourceTitle),
            EffectiveDate = ParseDate(document.EffectiveDate),
            VerifiedDate = ParseDate(document.VerifiedDate),
            ReviewIntervalDays = document.ReviewIntervalDays is > 0 and var days ? days : null,
            Messages = RuleMessages.Read(document.Message),
        };
    }

    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank or unparsable dates become null; parsing is culture-invariant so the same file reads
    /// alike on every machine.
    /// </summary>
    private static DateOnly? ParseDate(string? value) =>
        DateOnly.TryParse(Trimmed(value), CultureInfo.InvariantCulture, out var date) ? date : null;

    // ------------------------------------------------------------------ wire model

    private sealed class RulesDocument
    {
        public int Version { get; set; }

        public int? ReviewIntervalDays { get; set; }

        public List<RuleDocument> Rules { get; set; } = [];
    }

    private sealed class RuleDocument
    {
        public string RuleId { get; set; } = string.Empty;

        public string? Provider { get; set; }

        public string? Field { get; set; }

        public string? Severity { get; set; }

        public bool? BlocksSubmission { get; set; }

        public string? SourceUrl { get; set; }

        public string? SourceTitle { get; set; }

        public string? EffectiveDate { get; set; }

        public string? VerifiedDate { get; set; }

        public int? ReviewIntervalDays { get; set; }

        public JsonElement? Message { get; set; }
    }
}

/*
 * Writes stock-metadata items to a CSV file whose columns are defined by a per-provider profile.
 * ExportAsync resolves the output path, holds file access from CatalogWorkAccess, picks the
 * profile, and writes a header row followed by one row per item, with each cell looked up by the
 * column's source key. Profiles are read from a JSON file and cached against that file's
 * last-write time, so edits take effect on the next export. When the file does not exist, a
 * built-in column set is used for every provider, and a provider missing from the file falls back
 * to the Generic profile.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Engine;

namespace SytaRio.Services;

internal sealed partial class CsvExportService : ICsvExportService
{
    private const string ProfilesDirectoryName = "CsvExportProfiles";
    private const string ProfilesFileName = "profiles.json";

    /// <summary>
    /// Fixed at construction; if the file appears or disappears later, GetProfilesAsync notices it
    /// through the timestamp check.
    /// </summary>
    private readonly string _profilesPath;
    /// <summary>
    /// Guards _cachedProfiles and _lastWriteUtc so the two are always read and replaced as a pair.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// The profiles file's last-write time when the cache was filled, or DateTime.MinValue if the
    /// file did not exist then.
    /// </summary>
    private DateTime _lastWriteUtc;
    private IReadOnlyDictionary<StockProviderType, CsvProfile>? _cachedProfiles;

    public CsvExportService()
    {
        _profilesPath = ResolveProfilesPath();
    }

    public async Task<CsvExportResult> ExportAsync(CsvExportRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty request is reported as a failure without touching the disk or requiring a
        // destination path.
        if (request.Items.Count == 0)
        {
            return new CsvExportResult
            {
                Success = false,
                OutputPath = null,
                ExportedItemCount = 0
            };
        }

        // Throws InvalidOperationException for a blank destination before any file access is
        // acquired.
        var outputPath = ResolveOutputPath(request);
        // Declared before the stream and writer, so it is disposed after them and stays held until
        // the file is fully written and closed.
        await using var outputAccess = await CatalogWorkAccess.AcquireFilesAsync([outputPath], ct).ConfigureAwait(false);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var profile = await GetProfileAsync(request.Provider, ct).ConfigureAwait(false);
        // A profile whose columns were all disabled or invalid yields a failure, but the output
        // directory already exists at this point and the path is reported.
        if (profile.Columns.Count == 0)
        {
            return new CsvExportResult
            {
                Success = false,
                OutputPath = outputPath,
                ExportedItemCount = 0
            };
        }

        // File.Create overwrites any existing file at the path.
        await using var stream = File.Create(outputPath);
        // UTF-8 without a byte order mark.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false));

        await writer.WriteLineAsync(BuildCsvRow(profile.Columns.Select(column => column.Header))).ConfigureAwait(false);
        foreach (var item in request.Items)
        {
            // Cancellation is checked before each row; rows already written remain in the file.
            ct.ThrowIfCancellationRequested();
            var columns = profile.Columns.Select(column => ResolveColumnValue(column, item));
            await writer.WriteLineAsync(BuildCsvRow(columns)).ConfigureAwait(false);
        }

        await writer.FlushAsync(ct).ConfigureAwait(false);

        return new CsvExportResult
        {
            Success = true,
            OutputPath = outputPath,
            ExportedItemCount = request.Items.Count
        };
    }

    /// <summary>
    /// The Generic indexer lookup does not throw, because both loaders always include a Generic
    /// entry.
    /// </summary>
    private async Task<CsvProfile> GetProfileAsync(StockProviderType provider, CancellationToken ct)
    {
        var profiles = await GetProfilesAsync(ct).ConfigureAwait(false);
        return profiles.TryGetValue(provider, out var profile)
            ? profile
            : profiles[StockProviderType.Generic];
    }

    /// <summary>
    /// The cache is valid only while the file's timestamp equals the stored one. If the file is
    /// deleted, the timestamp becomes MinValue, which no longer matches a loaded file's time, so
    /// the fallback profiles replace the cache.
    /// </summary>
    private async Task<IReadOnlyDictionary<StockProviderType, CsvProfile>> GetProfilesAsync(CancellationToken ct)
    {
        var lastWriteUtc = File.Exists(_profilesPath)
            ? File.GetLastWriteTimeUtc(_profilesPath)
            : DateTime.MinValue;

        lock (_sync)
        {
            if (_cachedProfiles is not null && _lastWriteUtc == lastWriteUtc)
            {
                return _cachedProfiles;
            }
        }

        // Loading happens outside the lock, so concurrent callers may both load, and the last one
        // to finish sets the cache.
        var profiles = File.Exists(_profilesPath)
            ? await LoadProfilesAsync(ct).ConfigureAwait(false)
            : CreateFallbackProfiles();

        lock (_sync)
        {
            _cachedProfiles = profiles;
            _lastWriteUtc = lastWriteUtc;
            return _cachedProfiles!;
        }
    }

    private async Task<IReadOnlyDictionary<StockProviderType, CsvProfile>> LoadProfilesAsync(CancellationToken ct)
    {
        await using var stream = File.OpenRead(_profilesPath);
        // JsonSerializerOptions.Web matches property names case-insensitively and uses camelCase.
        var document = await JsonSerializer.DeserializeAsync<ProfilesDocument>(stream, JsonSerializerOptions.Web, ct).ConfigureAwait(false);
        // Entries with an unrecognised provider are dropped, and when a provider appears more than
        // once the first entry wins.
        var profiles = (document?.Profiles ?? [])
            .Select(MapProfile)
            .Where(profile => profile is not null)
            .Cast<CsvProfile>()
            .GroupBy(profile => profile.Provider)
            .ToDictionary(group => group.Key, group => group.First());

        // Guarantees the Generic entry that GetProfileAsync falls back to.
        if (!profiles.ContainsKey(StockProviderType.Generic))
        {
            profiles[StockProviderType.Generic] = CreateFallbackProfile(StockProviderType.Generic);
        }

        return profiles;
    }

    /// <summary>
    /// Columns are kept only if they are enabled and have non-blank Header and Source values. Those
    /// values are trimmed, and a missing default becomes an empty string. A profile can therefore
    /// end up with zero columns.
    /// </summary>
    private static CsvProfile? MapProfile(ProfileDocument document)
    {
        if (document is null || !TryParseProvider(document.Provider, out var provider))
        {
            return null;
        }

        var columns = (document.Columns ?? [])
            .Where(column => column.Enabled)
            .Where(column => !string.IsNullOrWhiteSpace(column.Header) && !string.IsNullOrWhiteSpace(column.Source))
            .Select(column => new CsvColumn(
                column.Header.Trim(),
                column.Source.Trim(),
                column.DefaultValue ?? string.Empty))
            .ToArray();

        return new CsvProfile(provider, columns);
    }

    /// <summary>
    /// Each Source here must match a case in ResolveColumnValue; nameof yields "Title" and
    /// "Headline". The editorial column defaults to "false", but IsEditorial always resolves to
    /// "true" or "false" anyway.
    /// </summary>
    private static CsvProfile CreateFallbackProfile(StockProviderType provider)
    {
        return new CsvProfile(
            provider,
            new[]
            {
                new CsvColumn("filename", "FileName", string.Empty),
                new CsvColumn("title", nameof(StockMetadataPayload.Metadata.Title), string.Empty),
                new CsvColumn("headline", nameof(StockMetadataPayload.Metadata.Headline), string.Empty),
                new CsvColumn("description", "DescriptionOrEditorialCaption", string.Empty),
                new CsvColumn("keywords", "KeywordsComma", string.Empty),
                new CsvColumn("categories", "AllCategoriesSemicolon", string.Empty),
                new CsvColumn("editorial", "IsEditorial", "false"),
                new CsvColumn("location", "Location", string.Empty),
                new CsvColumn("event_date", "EventDateUtc", string.Empty),
            });
    }

    /// <summary>
    /// The built-in profile for every provider, used while no profiles file exists.
    /// </summary>
    private static IReadOnlyDictionary<StockProviderType, CsvProfile> CreateFallbackProfiles()
        => Enum.GetValues<StockProviderType>().Distinct().ToDictionary(provider => provider, CreateFallbackProfile);

    /// <summary>
    /// A destination ending in ".csv" (any case) is used as the file itself. Otherwise it is
    /// treated as a directory, and a file named after the lowercased enum member is created, for
    /// example "shutterstock-metadata-" followed by the UTC time as yyyyMMdd-HHmmss and ".csv".
    /// </summary>
    private static string ResolveOutputPath(CsvExportRequest request)
    {
        var destination = request.DestinationPath?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(destination))
        {
            throw new InvalidOperationException("A destination path is required for CSV export.");
        }

        if (destination.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFullPath(destination);
        }

        var directory = Path.GetFullPath(destination);
        var fileName = $"{request.Provider.ToString().ToLowerInvariant()}-metadata-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
        return Path.Combine(directory, fileName);
    }

    /// <summary>
    /// Source keys are matched case-sensitively, and an unknown key yields the column default.
    /// After the switch, a blank result is replaced by the default and anything else is trimmed.
    /// For example, a blank Title with default "Untitled" produces "Untitled".
    /// </summary>
    private static string ResolveColumnValue(CsvColumn column, StockMetadataPayload item)
    {
        var metadata = item.Metadata;
        var resolved = column.Source switch
        {
            "FileName" => Path.GetFileName(item.FilePath),
            nameof(StockMetadataPayload.FilePath) => item.FilePath,
            nameof(StockMetadataPayload.Metadata.Title) => metadata.Title,
            nameof(StockMetadataPayload.Metadata.Headline) => metadata.Headline,
            nameof(StockMetadataPayload.Metadata.Description) => metadata.Description,
            nameof(StockMetadataPayload.EditorialCaption) => item.EditorialCaption ?? string.Empty,
            "DescriptionOrEditorialCaption" => FirstNonEmpty(item.EditorialCaption, metadata.Description),
            "KeywordsComma" => string.Join(", ", metadata.Keywords.Where(keyword => !string.IsNullOrWhiteSpace(keyword)).Select(keyword => keyword.Trim())),
            "KeywordsSemicolon" => string.Join("; ", metadata.Keywords.Where(keyword => !string.IsNullOrWhiteSpace(keyword)).Select(keyword => keyword.Trim())),
            "PrimaryCategory" => metadata.PrimaryCategory,
            "SupplementalCategoriesSemicolon" => string.Join(
                "; ",
                metadata.SupplementalCategories.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())),
            "AllCategoriesSemicolon" => BuildAllCategoriesValue(metadata),
            "IsEditorial" => item.IsEditorial ? "true" : "false",
            "Location" => FirstNonEmpty(item.Location, metadata.Place),
            "EventDateUtc" => item.EventDateUtc?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty,
            "ReleaseStateCode" => item.ReleaseStateCode ?? string.Empty,
            "Place" => metadata.Place ?? string.Empty,
            "Subject" => metadata.Subject ?? string.Empty,
            "Scene" => metadata.Scene ?? string.Empty,
            _ => column.DefaultValue
        };

        return string.IsNullOrWhiteSpace(resolved) ? column.DefaultValue : resolved.Trim();
    }

    /// <summary>
    /// The primary category comes first, and duplicates are removed case-insensitively while
    /// keeping the first spelling. For example, primary "Nature" with supplemental ["nature ",
    /// "Travel"] gives "Nature; Travel".
    /// </summary>
    private static string BuildAllCategoriesValue(FinalMetadata metadata)
    {
        var values = new List<string>();
        if (!string.IsNullOrWhiteSpace(metadata.PrimaryCategory))
        {
            values.Add(metadata.PrimaryCategory.Trim());
        }

        values.AddRange(metadata.SupplementalCategories
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim()));

        return string.Join("; ", values.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private static string BuildCsvRow(IEnumerable<string> values)
    {
        return string.Join(",", values.Select(EscapeCsvValue));
    }

    /// <summary>
    /// A value is quoted only if it contains a quote, a comma, CR or LF, and inner quotes are
    /// doubled. For example, a,"b" becomes "a,""b""". Leading or trailing spaces alone do not
    /// trigger quoting.
    /// </summary>
    private static string EscapeCsvValue(string? value)
    {
        var safe = value ?? string.Empty;
        if (!safe.Contains('"') && !safe.Contains(',') && !safe.Contains('\n') && !safe.Contains('\r'))
        {
            return safe;
        }

        return "\"" + safe.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Known aliases are checked first, so "adobe_stock" maps to AdobeStock. Any other text goes to
    /// a case-insensitive Enum.TryParse, which also accepts numeric strings.
    /// </summary>
    private static bool TryParseProvider(string? rawProvider, out StockProviderType provider)
    {
        provider = StockProviderType.Generic;
        var normalized = rawProvider?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        return normalized.ToLowerInvariant() switch
        {
            "shutterstock" => SetProvider(StockProviderType.Shutterstock, out provider),
            "adobestock" or "adobe_stock" or "adobe" => SetProvider(StockProviderType.AdobeStock, out provider),
            "getty_images" or "gettyimages" or "getty" => SetProvider(StockProviderType.GettyImages, out provider),
            "freepik" => SetProvider(StockProviderType.Freepik, out provider),
            "storyblocks" => SetProvider(StockProviderType.Storyblocks, out provider),
            "generic" => SetProvider(StockProviderType.Generic, out provider),
            _ => Enum.TryParse(normalized, true, out provider)
        };
    }

    /// <summary>
    /// Lets a switch arm assign the out parameter and report success in one expression.
    /// </summary>
    private static bool SetProvider(StockProviderType value, out StockProviderType provider)
    {
        provider = value;
        return true;
    }

    private static string ResolveProfilesPath()
    {
        var root = AiContentDirectory.Resolve("AiContext");
        return Path.Combine(root, ProfilesDirectoryName, ProfilesFileName);
    }

    /// <summary>
    /// Argument order sets priority: callers pass the item value before the metadata value, so a
    /// non-blank editorial caption or item location wins.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    private sealed record CsvProfile(StockProviderType Provider, IReadOnlyList<CsvColumn> Columns);

    private sealed record CsvColumn(string Header, string Source, string DefaultValue);

    private sealed class ProfilesDocument
    {
        /// <summary>
        /// Part of the JSON shape; nothing in this class reads it.
        /// </summary>
        public int Version { get; set; }
        public List<ProfileDocument> Profiles { get; set; } = [];
    }

    private sealed class ProfileDocument
    {
        public string Provider { get; set; } = string.Empty;
        public List<ColumnDocument> Columns { get; set; } = [];
    }

    private sealed class ColumnDocument
    {
        /// <summary>
        /// A column with no "enabled" field in the JSON is treated as enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public string Header { get; set; } = string.Empty;

        public string Source { get; set; } = string.Empty;

        /// <summary>
        /// Null here becomes an empty default in MapProfile.
        /// </summary>
        public string? DefaultValue { get; set; }
    }
}

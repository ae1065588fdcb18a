/*
 * Loads per-provider stock submission rules (keyword counts, length limits, required fields,
 * editorial options) from a JSON file and caches them until the file's last-write time changes.
 * GetProfilesAsync checks that timestamp under a lock, then reads and maps each entry, drops
 * entries with unknown providers, keeps one per provider and sorts by provider. When the file is
 * missing or gives no usable entries, a built-in set of six default profiles is returned instead.
 * Otherwise a default Generic profile is added if the file has none. GetProfileAsync picks one
 * profile from that list, falling back to Generic and then to a built-in default.
 */
using System.Linq;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class StockProfileService : IStockProfileService
{
    private const string ProfilesDirectoryName = "StockProfiles";
    private const string ProfilesFileName = "profiles.json";
    private readonly string _profilesPath;
    /// <summary>
    /// Guards _cachedProfiles and _lastWriteUtc as a pair, so a reader never pairs one call's list
    /// with another call's timestamp.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Last-write time of the file when _cachedProfiles was filled; a differing current time forces
    /// a reload.
    /// </summary>
    private DateTime _lastWriteUtc;
    /// <summary>
    /// Null until the file has been read once; built-in defaults returned for a missing file are
    /// never stored here.
    /// </summary>
    private IReadOnlyList<StockProfile>? _cachedProfiles;

    public StockProfileService() : this(ResolveProfilesPath())
    {
    }

    /// <summary>
    /// Uses the given path as is; the file does not have to exist.
    /// </summary>
    internal StockProfileService(string profilesPath)
    {
        _profilesPath = profilesPath;
    }

    public async Task<IReadOnlyList<StockProfile>> GetProfilesAsync(CancellationToken ct = default)
    {
        // DateTime.MinValue marks a missing file. The time is taken before reading, so a write
        // during the read leaves an older stamp and the next call reloads.
        var lastWriteUtc = File.Exists(_profilesPath)
            ? File.GetLastWriteTimeUtc(_profilesPath)
            : DateTime.MinValue;

        // Only the cache check is locked; the file read is not, so concurrent callers may each
        // read and the last to store wins.
        lock (_sync)
        {
            if (_cachedProfiles != null && _lastWriteUtc == lastWriteUtc)
                return _cachedProfiles;
        }

        // With no file, each call builds a new default list, since nothing is cached on this path.
        if (!File.Exists(_profilesPath))
        {
            return GetFallbackProfiles();
        }

        await using var stream = File.OpenRead(_profilesPath);
        // Web defaults bind camelCase JSON names case-insensitively and accept numbers written as
        // strings; a JSON null root gives a null document.
        var document = await JsonSerializer.DeserializeAsync<ProfilesDocument>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct)
            .ConfigureAwait(false);

        // A null document or list becomes empty; MapProfile turns bad entries into null and OfType
        // drops them. GroupBy keeps first-seen order, so if "adobe" appears before "adobestock"
        // the earlier entry wins. Ordering is by the enum's underlying value.
        var resolved = (document?.Profiles ?? [])
            .Select(MapProfile)
            .OfType<StockProfile>()
            .GroupBy(profile => profile.Provider)
            .Select(group => group.First())
            .OrderBy(profile => profile.Provider)
            .ToArray();

        // Zero usable entries yields the full default set, not a list holding only Generic.
        var result = resolved.Length == 0
            ? GetFallbackProfiles()
            : EnsureGenericProfile(resolved);

        lock (_sync)
        {
            _cachedProfiles = result;
            _lastWriteUtc = lastWriteUtc;
            return _cachedProfiles;
        }
    }

    public async Task<StockProfile> GetProfileAsync(StockProviderType provider, CancellationToken ct = default)
    {
        // Order: exact provider, then Generic, then a built-in default. The second step always
        // succeeds on lists from GetProfilesAsync, since both paths include Generic.
        var profiles = await GetProfilesAsync(ct).ConfigureAwait(false);
        return profiles.FirstOrDefault(profile => profile.Provider == provider)
               ?? profiles.FirstOrDefault(profile => profile.Provider == StockProviderType.Generic)
               ?? CreateFallbackProfile(provider);
    }

    /// <summary>
    /// Appends a default Generic profile and re-sorts so the list keeps its provider order.
    /// </summary>
    private static IReadOnlyList<StockProfile> EnsureGenericProfile(IReadOnlyList<StockProfile> profiles)
    {
        if (profiles.Any(profile => profile.Provider == StockProviderType.Generic))
            return profiles;

        return profiles
            .Concat([CreateFallbackProfile(StockProviderType.Generic)])
            .OrderBy(profile => profile.Provider)
            .ToArray();
    }

    /// <summary>
    /// Numbers missing from JSON arrive as 0, so limits are floored: maxKeywords 0 or -3 becomes 1,
    /// a negative minKeywords becomes 0. Returns null for a null entry or an unrecognized provider.
    /// </summary>
    private static StockProfile? MapProfile(ProfileDocument? document)
    {
        if (document == null || !TryParseProvider(document.Provider, out var provider))
            return null;

        return new StockProfile
        {
            Provider = provider,
            MaxKeywords = Math.Max(1, document.MaxKeywords),
            MinKeywords = Math.Max(0, document.MinKeywords),
            TitleMaxLength = Math.Max(1, document.TitleMaxLength),
            HeadlineMaxLength = Math.Max(1, document.HeadlineMaxLength),
            DescriptionMaxLength = Math.Max(1, document.DescriptionMaxLength),
            RequiresTitle = document.RequiresTitle,
            RequiresDescription = document.RequiresDescription,
            RequiresKeywords = document.RequiresKeywords,
            RequiresCategories = document.RequiresCategories,
            SupportsEditorial = document.SupportsEditorial,
            RequiresEditorialCaption = document.RequiresEditorialCaption,
            RequiresLocationForEditorial = document.RequiresLocationForEditorial,
            RequiresEventDateForEditorial = document.RequiresEventDateForEditorial,
            SupportsLocation = document.SupportsLocation
        };
    }

    /// <summary>
    /// Leaves provider as Generic on blank input. Aliases are matched first; anything else goes to
    /// Enum.TryParse with case ignored, so any other member name of the enum is accepted too.
    /// </summary>
    private static bool TryParseProvider(string? rawProvider, out StockProviderType provider)
    {
        provider = StockProviderType.Generic;
        var value = rawProvider?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Lowercasing lets "AdobeStock" and "Adobe_Stock" hit the same arms as "adobestock" and
        // "adobe_stock".
        return value.ToLowerInvariant() switch
        {
            "shutterstock" => SetProvider(StockProviderType.Shutterstock, out provider),
            "adobestock" => SetProvider(StockProviderType.AdobeStock, out provider),
            "adobe_stock" => SetProvider(StockProviderType.AdobeStock, out provider),
            "adobe" => SetProvider(StockProviderType.AdobeStock, out provider),
            "getty_images" => SetProvider(StockProviderType.Getty, out provider),
            "gettyimages" => SetProvider(StockProviderType.Getty, out provider),
            "getty" => SetProvider(StockProviderType.Getty, out provider),
            "freepik" => SetProvider(StockProviderType.Freepik, out provider),
            "storyblocks" => SetProvider(StockProviderType.Storyblocks, out provider),
            "generic" => SetProvider(StockProviderType.Generic, out provider),
            _ => Enum.TryParse(value, true, out provider)
        };
    }

    /// <summary>
    /// Lets a switch arm assign the out value and yield true in one expression.
    /// </summary>
    private static bool SetProvider(StockProviderType value, out StockProviderType provider)
    {
        provider = value;
        return true;
    }

    /// <summary>
    /// One profile per listed provider, in enum-listed order with Generic last.
    /// </summary>
    private static IReadOnlyList<StockProfile> GetFallbackProfiles()
    {
        return
        [
            CreateFallbackProfile(StockProviderType.Shutterstock),
            CreateFallbackProfile(StockProviderType.AdobeStock),
            CreateFallbackProfile(StockProviderType.Getty),
            CreateFallbackProfile(StockProviderType.Freepik),
            CreateFallbackProfile(StockProviderType.Storyblocks),
            CreateFallbackProfile(StockProviderType.Generic)
        ];
    }

    /// <summary>
    /// Built-in limits: all use 200/200/2000 lengths and 5 minimum keywords. AdobeStock allows 49
    /// keywords, others 50; only Getty requires categories; Freepik and Storyblocks do not support
    /// editorial. The default arm keeps the passed provider and supports editorial without caption,
    /// location or event-date requirements.
    /// </summary>
    private static StockProfile CreateFallbackProfile(StockProviderType provider)
    {
        return provider switch
        {
            StockProviderType.Shutterstock => new StockProfile
            {
                Provider = StockProviderType.Shutterstock,
                MaxKeywords = 50, MinKeywords = 5,
                TitleMaxLength = 200, HeadlineMaxLength = 200, DescriptionMaxLength = 2000,
                RequiresTitle = true, RequiresDescription = true, RequiresKeywords = true, RequiresCategories = false,
                SupportsEditorial = true, RequiresEditorialCaption = true,
                RequiresLocationForEditorial = true, RequiresEventDateForEditorial = true, SupportsLocation = true
            },
            StockProviderType.AdobeStock => new StockProfile
            {
                Provider = StockProviderType.AdobeStock,
                MaxKeywords = 49, MinKeywords = 5,
                TitleMaxLength = 200, HeadlineMaxLength = 200, DescriptionMaxLength = 2000,
                RequiresTitle = true, RequiresDescription = true, RequiresKeywords = true, RequiresCategories = false,
                SupportsEditorial = true, RequiresEditorialCaption = true,
                RequiresLocationForEditorial = true, RequiresEventDateForEditorial = true, SupportsLocation = true
            },
            StockProviderType.Getty => new StockProfile
            {
                Provider = StockProviderType.Getty,
                MaxKeywords = 50, MinKeywords = 5,
                TitleMaxLength = 200, HeadlineMaxLength = 200, DescriptionMaxLength = 2000,
                RequiresTitle = true, RequiresDescription = true, RequiresKeywords = true, RequiresCategories = true,
                SupportsEditorial = true, RequiresEditorialCaption = true,
                RequiresLocationForEditorial = true, RequiresEventDateForEditorial = true, SupportsLocation = true
            },
            StockProviderType.Freepik => new StockProfile
            {
                Provider = StockProviderType.Freepik,
                MaxKeywords = 50, MinKeywords = 5,
                TitleMaxLength = 200, HeadlineMaxLength = 200, DescriptionMaxLength = 2000,
                RequiresTitle = true, RequiresDescription = true, RequiresKeywords = true, RequiresCategories = false,
                SupportsEditorial = false, RequiresEditorialCaption = false,
                RequiresLocationForEditorial = false, RequiresEventDateForEditorial = false, SupportsLocation = true
            },
            StockProviderType.Storyblocks => new StockProfile
            {
                Provider = StockProviderType.Storyblocks,
                MaxKeywords = 50, MinKeywords = 5,
                TitleMaxLength = 200, HeadlineMaxLength = 200, DescriptionMaxLength = 2000,
                RequiresTitle = true, RequiresDescription = true, RequiresKeywords = true, RequiresCategories = false,
                SupportsEditorial = false, RequiresEditorialCaption = false,
                RequiresLocationForEditorial = false, RequiresEventDateForEditorial = false, SupportsLocation = true
            },
            _ => new StockProfile
            {
                Provider = provider,
                MaxKeywords = 50, MinKeywords = 5,
                TitleMaxLength = 200, HeadlineMaxLength = 200, DescriptionMaxLength = 2000,
                RequiresTitle = true, RequiresDescription = true, RequiresKeywords = true, RequiresCategories = false,
                SupportsEditorial = true, RequiresEditorialCaption = false,
                RequiresLocationForEditorial = false, RequiresEventDateForEditorial = false, SupportsLocation = true
            }
        };
    }

    private static string ResolveProfilesPath()
    {
        // Resolves to StockProfiles/profiles.json under the directory AiContentDirectory returns
        // for "AiContext".
        return Path.Combine(AiContentDirectory.Resolve("AiContext"), ProfilesDirectoryName, ProfilesFileName);
    }

    /// <summary>
    /// JSON root shape: a version number plus a "profiles" array; an absent array stays empty.
    /// </summary>
    private sealed class ProfilesDocument
    {
        public int Version { get; set; }
        public List<ProfileDocument> Profiles { get; set; } = [];
    }

    /// <summary>
    /// One JSON entry. The three Requires flags for title, description and keywords default to true
    /// when omitted; the other flags default to false and the numbers to 0 before MapProfile floors
    /// them.
    /// </summary>
    private sealed class ProfileDocument
    {
        public string Provider { get; set; } = string.Empty;
        public int MaxKeywords { get; set; }
        public int MinKeywords { get; set; }
        public int TitleMaxLength { get; set; }
        public int HeadlineMaxLength { get; set; }
        public int DescriptionMaxLength { get; set; }
        public bool RequiresTitle { get; set; } = true;
        public bool RequiresDescription { get; set; } = true;
        public bool RequiresKeywords { get; set; } = true;
        public bool RequiresCategories { get; set; }
        public bool SupportsEditorial { get; set; }
        public bool RequiresEditorialCaption { get; set; }
        public bool RequiresLocationForEditorial { get; set; }
        public bool RequiresEventDateForEditorial { get; set; }
        public bool SupportsLocation { get; set; }
    }
}

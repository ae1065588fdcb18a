/*
 * Loads the local AI model pack list from a modelpacks.json manifest under the directory returned
 * by AiContentDirectory.Resolve("AiContext"), maps each raw entry into a trimmed
 * ModelPackDefinition, and keeps the sorted result in memory. GetPacksAsync is the single entry
 * point: it returns the cached list when present, otherwise reads and deserializes the file, maps
 * and sorts the entries, and stores them under a lock. The private manifest classes exist only as
 * deserialization targets and never leave this class.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class ModelPackRegistry
{
    private readonly string _manifestPath;
    private readonly Lock _sync = new();
    private IReadOnlyList<ModelPackDefinition>? _cachedPacks;

    public ModelPackRegistry()
    {
        // The path is fixed at construction, and the file itself is not read until the first
        // GetPacksAsync call.
        _manifestPath = Path.Combine(AiContentDirectory.Resolve("AiContext"), "LocalAi", "modelpacks.json");
    }

    public async Task<IReadOnlyList<ModelPackDefinition>> GetPacksAsync(CancellationToken ct = default)
    {
        // The lock guards only the cache reads and writes, not the file read, so the awaits below
        // never run while the lock is held.
        lock (_sync)
        {
            if (_cachedPacks != null)
                return _cachedPacks;
        }

        // A missing file throws without caching anything, so a later call tries again.
        if (!File.Exists(_manifestPath))
            throw new FileNotFoundException("Local AI model pack manifest was not found.", _manifestPath);

        await using var stream = File.OpenRead(_manifestPath);
        var manifest = await JsonSerializer.DeserializeAsync<ModelPackManifest>(stream, CreateSerializerOptions(), ct).ConfigureAwait(false);
        // A null manifest from a JSON null root becomes an empty list, which is then cached;
        // entries sort by the numeric value of Tier first, then by display name ignoring case.
        var packs = (manifest?.Packs ?? [])
            .Select(MapDefinition)
            .OrderBy(p => p.Tier)
            .ThenBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Concurrent first callers may each read the file; ??= keeps whichever list was stored
        // first, so every caller receives the same instance.
        lock (_sync)
        {
            _cachedPacks ??= packs;
            return _cachedPacks;
        }
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        // Web defaults match camelCase property names case-insensitively, and the converter lets
        // enum fields such as Tier be written as their names in the JSON.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters =
            {
                new JsonStringEnumConverter()
            }
        };
    }

    private static ModelPackDefinition MapDefinition(ModelPackManifestItem item)
    {
        var downloadUrls = new[] { item.VisionModelUrl, item.VisionProjectorUrl, item.TextModelUrl }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new ModelPackDefinition
        {
            Id = item.Id?.Trim() ?? string.Empty,
            Tier = item.Tier,
            DisplayName = item.DisplayName?.Trim() ?? string.Empty,
            VisionModelFile = item.VisionModelFile?.Trim() ?? string.Empty,
            VisionModelUrl = NormalizeOptionalText(item.VisionModelUrl),
            VisionProjectorFile = item.VisionProjectorFile?.Trim() ?? string.Empty,
            VisionProjectorUrl = NormalizeOptionalText(item.VisionProjectorUrl),
            TextModelFile = item.TextModelFile?.Trim() ?? string.Empty,
            TextModelUrl = NormalizeOptionalText(item.TextModelUrl),
            RuntimeTypeRequired = item.RuntimeTypeRequired,
            CompatibleRuntimeTypes = (item.CompatibleRuntimeTypes ?? [])
                .Distinct()
                .ToArray(),
            MinimumVRAM = item.MinimumVRAM,
            RecommendedVRAM = item.RecommendedVRAM,
            MinimumRAM = item.MinimumRAM,
            RecommendedRAM = item.RecommendedRAM,
            EstimatedDiskUsageGB = item.EstimatedDiskUsageGB,
            EstimatedSpeedClass = item.EstimatedSpeedClass,
            EstimatedMetadataQuality = item.EstimatedMetadataQuality,
            Description = item.Description?.Trim() ?? string.Empty,
            Pros = (item.Pros ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray(),
            Cons = (item.Cons ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray(),
            DownloadUrls = downloadUrls,
            SHA256Checksums = (item.SHA256Checksums ?? [])
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .ToArray(),
            VisionModelSha256 = NormalizeOptionalText(item.VisionModelSha256),
            VisionProjectorSha256 = NormalizeOptionalText(item.VisionProjectorSha256),
            TextModelSha256 = NormalizeOptionalText(item.TextModelSha256),
            CompanionTextModelIsOptional = item.CompanionTextModelIsOptional,
            IsExperimental = item.IsExperimental,
            IsDeprecated = item.IsDeprecated
        };
    }

    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private sealed class ModelPackManifest
    {
        public int Version { get; set; }
        /// <summary>
        /// Packs defaults to empty, but an explicit JSON null still sets it to null, which
        /// GetPacksAsync handles.
        /// </summary>
        public List<ModelPackManifestItem> Packs { get; set; } = [];
    }

    private sealed class ModelPackManifestItem
    {
        public string? Id { get; set; }
        public LocalAiModelPackTier Tier { get; set; }
        public string? DisplayName { get; set; }
        public string? VisionModelFile { get; set; }
        public string? VisionModelUrl { get; set; }
        public string? VisionProjectorFile { get; set; }
        public string? VisionProjectorUrl { get; set; }
        public string? TextModelFile { get; set; }
        public string? TextModelUrl { get; set; }
        public LocalAiRuntimeFamily RuntimeTypeRequired { get; set; }
        public List<LocalAiRuntimeFamily>? CompatibleRuntimeTypes { get; set; }
        public double MinimumVRAM { get; set; }
        public double RecommendedVRAM { get; set; }
        public double MinimumRAM { get; set; }
        public double RecommendedRAM { get; set; }
        public double EstimatedDiskUsageGB { get; set; }
        public LocalAiEstimatedSpeedClass EstimatedSpeedClass { get; set; }
        public LocalAiEstimatedMetadataQuality EstimatedMetadataQuality { get; set; }
        public string? Description { get; set; }
        public List<string>? Pros { get; set; }
        public List<string>? Cons { get; set; }
        public List<string>? SHA256Checksums { get; set; }
        public string? VisionModelSha256 { get; set; }
        public string? VisionProjectorSha256 { get; set; }
        public string? TextModelSha256 { get; set; }
        /// <summary>
        /// Defaults to true, so a manifest entry that omits this field treats its companion text
        /// model as optional.
        /// </summary>
        public bool CompanionTextModelIsOptional { get; set; } = true;
        public bool IsExperimental { get; set; }
        public bool IsDeprecated { get; set; }
    }
}

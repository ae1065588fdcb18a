/*
 * Chooses a 4x upscale model for one image by auditioning the eligible catalog models. The
 * selector narrows the candidates by content kind, returns the default model when fewer than two
 * remain, and otherwise checks a JSON cache in the models root. On a cache miss it auditions
 * representative patches through the injected runner. The cache is loaded before the audition and
 * saved only when an audition actually ran, so its file holds only winners from completed
 * comparisons.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Picks the best of the eligible 4x models for a source image, caching the audition
/// per (file sha, model set). Falls back to the default model when fewer than two
/// models are eligible.
/// </summary>
public sealed class AutomaticModelSelector : IAutomaticModelSelector
{
    private readonly IModelAuditionRunner _runner;
    private readonly ILogger<AutomaticModelSelector> _logger;

    public AutomaticModelSelector(IModelAuditionRunner runner, ILogger<AutomaticModelSelector> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public ModelSelectionResult Select(
        string modelsRoot,
        string sourceSha256,
        RasterImage<Rgb24> source,
        LocalImageAnalysisMaps maps,
        ImageContentKind kind,
        string defaultModelId)
    {
        var candidates = UpscaleModelProfileCatalog.GetAutomaticCandidates(modelsRoot)
            .Where(p => p.Scale == 4)
            .ToList();

        // Content-kind gating wins whenever it leaves at least two candidates.
        var gated = candidates.Where(p => p.SupportedContentKinds.Contains(kind)).ToList();
        if (gated.Count >= 2)
        {
            candidates = gated;
        }

        // With zero or one candidate there is nothing to compare, so the default id is returned
        // with the flag false and an empty score list.
        if (candidates.Count < 2)
        {
            return new ModelSelectionResult(defaultModelId, false,
                $"Automatic selection skipped ({candidates.Count} eligible model present) → default {defaultModelId}.", System.Array.Empty<ModelAuditionScore>());
        }

        var cacheKey = BuildCacheKey(modelsRoot, sourceSha256, candidates, kind);
        var cache = AuditionCache.Load(modelsRoot);
        // A cached id is used only if that model is still a current candidate, so an entry for a
        // model that has since been removed falls through to a fresh audition.
        if (cache.TryGetValue(cacheKey, out var cachedId)
            && candidates.Any(c => c.Id == cachedId))
        {
            return new ModelSelectionResult(cachedId, true, $"Selected {cachedId} (audition cache hit).", System.Array.Empty<ModelAuditionScore>());
        }

        var patches = RepresentativePatchSelector.Select(maps, 128, 8, 0.12);
        var result = ModelAuditioner.Audition(candidates, source, patches, kind, defaultModelId, _runner);
        // Results from auditions that did not run are not stored, so a later call with the same
        // key tries the audition again.
        if (result.AuditionRan)
        {
            // This overwrites any earlier entry for the key, and Save then rewrites the whole
            // dictionary to disk.
            cache[cacheKey] = result.SelectedModelId;
            AuditionCache.Save(modelsRoot, cache);
        }
        _logger.LogInformation("Automatic model selection: {Reason}", result.SelectionReason);
        return result;
    }

    /// <summary>
    /// Candidates are ordered by id, so catalog order does not change the key. Each model file's
    /// length and last-write ticks are appended, so replacing a model file changes the key and
    /// invalidates its cached winner. For example, "sha|1|kind|A:1024:ticks|B" becomes a
    /// 64-character uppercase hex SHA-256 digest.
    /// </summary>
    private static string BuildCacheKey(string modelsRoot, string sha256, System.Collections.Generic.IReadOnlyList<UpscaleModelProfile> candidates,
        ImageContentKind kind)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(sha256).Append('|').Append(1).Append('|').Append(kind);
        foreach (var c in candidates.OrderBy(c => c.Id))
        {
            sb.Append('|').Append(c.Id);
            try
            {
                var fi = new System.IO.FileInfo(System.IO.Path.Combine(modelsRoot, c.ModelFile));
                if (fi.Exists)
                {
                    sb.Append(':').Append(fi.Length).Append(':').Append(fi.LastWriteTimeUtc.Ticks);
                }
            }
            catch
            {
                // Missing/unreadable candidate file: its id alone remains part of the key.
            }
        }
        return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
    }
}

/// <summary>
/// Persists the key-to-model-id map as a single JSON file in the models root.
/// </summary>
internal static class AuditionCache
{
    private const string FileName = ".upscale-audition-cache.json";

    /// <summary>
    /// Returns an empty dictionary when the file is missing, deserializes to null or throws for any
    /// reason, so callers always receive a dictionary they can write to.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> Load(string modelsRoot)
    {
        try
        {
            var path = System.IO.Path.Combine(modelsRoot, FileName);
            return System.IO.File.Exists(path) && System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(System.IO.File.ReadAllText(path)) is { } dict
                ? dict
                : new System.Collections.Generic.Dictionary<string, string>();
        }
        catch
        {
            return new System.Collections.Generic.Dictionary<string, string>();
        }
    }

    /// <summary>
    /// The directory is created first so the write works on a fresh models root; any I/O or
    /// serialization error is swallowed.
    /// </summary>
    public static void Save(string modelsRoot, System.Collections.Generic.Dictionary<string, string> cache)
    {
        try
        {
            System.IO.Directory.CreateDirectory(modelsRoot);
            System.IO.File.WriteAllText(System.IO.Path.Combine(modelsRoot, FileName),
                System.Text.Json.JsonSerializer.Serialize(cache));
        }
        catch
        {
            // Cache is an optimization; a write failure just re-runs the audition later.
        }
    }
}

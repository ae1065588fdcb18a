/*
 * Builds a text prompt by filling named placeholders in a base template file with layers: global
 * context, a style prompt, AI-mode text, tone text, and optional image-info, auto-context and
 * user-hint sections. BuildPromptAsync starts every layer as a task, waits for all of them
 * together, substitutes the results into the base template and then collapses extra blank lines.
 * Limits from the resolved AI mode cap how much text each section can contribute. Every file read
 * goes through a path-keyed cache that is refreshed when the file's last-write time changes, and
 * the parallel tasks share that cache.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class PromptBuilderService : IPromptBuilderService
{
    private const string AiPromptsDirectoryName = "AiPrompts";
    private const string AiModesDirectoryName = "AiModes";
    private const string TemplatesDirectoryName = "Templates";
    private const string ModesDirectoryName = "Modes";
    private const string BaseTemplateFileName = "base.txt";
    private const string ImageInfoTemplateFileName = "image-info.txt";
    private const string AutoContextTemplateFileName = "auto-context.txt";
    private const string UserHintTemplateFileName = "user-hint.txt";

    /// <summary>
    /// Applied after CRLF has become LF, so it matches three or more newlines in a row and lets
    /// NormalizePrompt reduce them to one blank line; lines holding only spaces are not matched.
    /// </summary>
    private static readonly Regex ExcessiveBlankLinesRegex = new(@"\r?\n{3,}", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly ILogger<PromptBuilderService> _logger;
    private readonly IGlobalContextService _globalContextService;
    private readonly IAiModeResolver _aiModeResolver;
    private readonly IStyleService _styleService;
    private readonly string _aiPromptsRoot;
    /// <summary>
    /// Holds trimmed file text with the write time it was read at; keys compare case-insensitively
    /// and entries are only replaced, never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedTextFile> _fileCache = new(StringComparer.OrdinalIgnoreCase);

    public PromptBuilderService(
        ILogger<PromptBuilderService> logger,
        IGlobalContextService globalContextService,
        IAiModeResolver aiModeResolver,
        IStyleService styleService)
    {
        _logger = logger;
        _globalContextService = globalContextService;
        _aiModeResolver = aiModeResolver;
        _styleService = styleService;
        // Resolved once here; every template, AI-mode and tone path is combined from this root.
        _aiPromptsRoot = ResolveDirectory(AiPromptsDirectoryName);
        _logger.LogInformation(
            "Initialized prompt builder service. AiPromptsRoot={AiPromptsRoot}",
            _aiPromptsRoot);
    }

    public async Task<string> BuildPromptAsync(PromptContext context, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        var resolution = _aiModeResolver.Resolve(context.AiMode);
        // A non-blank StyleId takes precedence; otherwise the style is looked up from the Style
        // value.
        var stylePromptTask = string.IsNullOrWhiteSpace(context.StyleId)
            ? _styleService.GetStylePromptAsync(context.Style, ct)
            : _styleService.GetStylePromptAsync(context.StyleId, ct);
        // Tasks are started without awaiting so file reads and service calls overlap; a missing or
        // blank file in any of them makes the awaited WhenAll throw.
        var baseTemplateTask = ReadRequiredTextAsync(GetTemplatePath(BaseTemplateFileName), ct);
        var globalContextTask = BuildGlobalContextSectionAsync(resolution, ct);
        var styleLayerTask = stylePromptTask;
        var aiModeTask = ReadRequiredTextAsync(GetAiModePath(resolution.Mode), ct);
        var toneTask = ReadRequiredTextAsync(GetModePath(context.Mode), ct);
        var imageInfoSectionTask = BuildImageInfoSectionAsync(context.ImageInfo, ct);
        var autoContextSectionTask = BuildAutoContextSectionAsync(
            context.AutoContext,
            context.StructuredAutoContext,
            resolution,
            ct);
        var userHintSectionTask = BuildUserHintSectionAsync(
            context.UserHint,
            resolution,
            ct);

        // Once WhenAll completes, reading Result below no longer blocks.
        await Task.WhenAll(
            baseTemplateTask,
            globalContextTask,
            styleLayerTask,
            aiModeTask,
            toneTask,
            imageInfoSectionTask,
            autoContextSectionTask,
            userHintSectionTask).ConfigureAwait(false);

        // Each Replace runs over the text built so far, so placeholder text carried in by an
        // earlier value is also replaced by later calls; a placeholder absent from the template is
        // simply skipped, and empty sections leave blank lines for NormalizePrompt to collapse.
        var prompt = baseTemplateTask.Result
            .Replace("{{global_context}}", globalContextTask.Result, StringComparison.Ordinal)
            .Replace("{{style_layer}}", styleLayerTask.Result, StringComparison.Ordinal)
            .Replace("{{ai_mode_layer}}", aiModeTask.Result, StringComparison.Ordinal)
            .Replace("{{mode_layer}}", toneTask.Result, StringComparison.Ordinal)
            .Replace("{{image_info_layer}}", imageInfoSectionTask.Result, StringComparison.Ordinal)
            .Replace("{{auto_context_layer}}", autoContextSectionTask.Result, StringComparison.Ordinal)
            .Replace("{{user_hint_layer}}", userHintSectionTask.Result, StringComparison.Ordinal);

        return NormalizePrompt(prompt);
    }

    private async Task<string> BuildGlobalContextSectionAsync(
        AiModeResolution resolution,
        CancellationToken ct)
    {
        var rawGlobalContext = await _globalContextService.GetContextAsync(ct).ConfigureAwait(false);
        // TrimToMaxLength gives null for blank context, so the placeholder is replaced with an
        // empty string.
        return TrimToMaxLength(rawGlobalContext, resolution.MaxGlobalContextCharacters) ?? string.Empty;
    }

    private async Task<string> BuildImageInfoSectionAsync(PromptImageInfo imageInfo, CancellationToken ct)
    {
        // Returning early means image-info.txt is only read when there is content to show.
        if (imageInfo is null || !imageInfo.HasUsefulContent)
        {
            return string.Empty;
        }

        var template = await ReadRequiredTextAsync(GetTemplatePath(ImageInfoTemplateFileName), ct).ConfigureAwait(false);
        // Property names come from the member names and no naming policy is set, so the keys are
        // PascalCase (FilePath, Width), unlike the camelCase names written out for the
        // auto-context object.
        var json = JsonSerializer.Serialize(new
        {
            imageInfo.FilePath,
            imageInfo.FileName,
            imageInfo.Extension,
            imageInfo.MediaKind,
            imageInfo.FileSizeBytes,
            imageInfo.Width,
            imageInfo.Height
        }, JsonOptions);

        return template.Replace("{{image_info_json}}", json, StringComparison.Ordinal);
    }

    private async Task<string> BuildAutoContextSectionAsync(
        PromptAutoContext autoContext,
        AutoContextResult? structuredAutoContext,
        AiModeResolution resolution,
        CancellationToken ct)
    {
        // A null auto context becomes an empty instance so member access below works; the section
        // is dropped only when neither source has content, and a null structured context counts as
        // none.
        var effectiveAutoContext = autoContext ?? new PromptAutoContext();
        if (!effectiveAutoContext.HasUsefulContent && structuredAutoContext?.HasUsefulContent != true)
        {
            return string.Empty;
        }

        var template = await ReadRequiredTextAsync(GetTemplatePath(AutoContextTemplateFileName), ct).ConfigureAwait(false);
        var json = JsonSerializer.Serialize(new
        {
            summary = TrimToMaxLength(NormalizeOptionalText(effectiveAutoContext.Summary), resolution.MaxSummaryCharacters),
            weightedFragments = BuildWeightedFragments(structuredAutoContext?.FinalFragments, resolution),
            fileFragments = BuildFragmentTexts(structuredAutoContext?.FileContext, resolution),
            folderFragments = BuildFragmentTexts(structuredAutoContext?.FolderContext, resolution),
            exifFragments = BuildFragmentTexts(structuredAutoContext?.ExifContext?.Fragments, resolution),
            geoHint = TrimToMaxLength(NormalizeOptionalText(structuredAutoContext?.GeoContext?.HumanReadable), resolution.MaxMetadataValueCharacters),
            fileSummary = TrimToMaxLength(NormalizeOptionalText(effectiveAutoContext.FileSummary), resolution.MaxSummaryCharacters),
            folderSummary = TrimToMaxLength(NormalizeOptionalText(effectiveAutoContext.FolderSummary), resolution.MaxSummaryCharacters),
            fileMetadata = NormalizeMetadata(effectiveAutoContext.FileMetadata, resolution),
            folderMetadata = NormalizeMetadata(effectiveAutoContext.FolderMetadata, resolution),
            exifMetadata = NormalizeMetadata(effectiveAutoContext.ExifMetadata, resolution)
        }, JsonOptions);

        return template.Replace("{{auto_context_json}}", json, StringComparison.Ordinal);
    }

    private async Task<string> BuildUserHintSectionAsync(
        string userHint,
        AiModeResolution resolution,
        CancellationToken ct)
    {
        // A blank hint becomes null here, which omits the whole section and skips reading its
        // template.
        var normalizedUserHint = TrimToMaxLength(NormalizeOptionalText(userHint), resolution.MaxUserHintCharacters);
        if (normalizedUserHint is null)
        {
            return string.Empty;
        }

        var template = await ReadRequiredTextAsync(GetTemplatePath(UserHintTemplateFileName), ct).ConfigureAwait(false);
        return template.Replace("{{user_hint}}", normalizedUserHint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds an emptiness check on top of ReadOptionalTextAsync; because cached text is already
    /// trimmed, a whitespace-only file also fails with InvalidOperationException.
    /// </summary>
    private async Task<string> ReadRequiredTextAsync(string path, CancellationToken ct)
    {
        var content = await ReadOptionalTextAsync(path, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException($"Prompt resource is empty: '{path}'.");
        }

        return content;
    }

    private async Task<string> ReadOptionalTextAsync(string path, CancellationToken ct)
    {
        // A missing file raises FileNotFoundException even on this path.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Prompt resource file was not found: '{path}'.", path);
        }

        var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
        // A hit needs the stored tick count to equal the file's current write time; otherwise the
        // file is read again and its entry overwritten.
        if (_fileCache.TryGetValue(path, out var cached) && cached.LastWriteTicks == lastWriteTicks)
        {
            return cached.Content;
        }

        var content = (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)).Trim();
        _fileCache[path] = new CachedTextFile(lastWriteTicks, content);
        return content;
    }

    private string GetTemplatePath(string fileName)
    {
        return Path.Combine(_aiPromptsRoot, TemplatesDirectoryName, fileName);
    }

    private string GetAiModePath(AiMode aiMode)
    {
        // For example, AiMode.Quality resolves to the file quality.txt in the AiModes folder under
        // the root.
        return Path.Combine(_aiPromptsRoot, AiModesDirectoryName, $"{MapAiMode(aiMode)}.txt");
    }

    private string GetModePath(AttributionPromptTone mode)
    {
        return Path.Combine(_aiPromptsRoot, ModesDirectoryName, $"{MapMode(mode)}.txt");
    }

    /// <summary>
    /// Example: "A\r\n\r\n\r\nB\n" becomes "A\n\n\nB\n", the regex reduces it to "A\n\nB\n", Trim
    /// gives "A\n\nB", and each "\n" then becomes Environment.NewLine.
    /// </summary>
    private static string NormalizePrompt(string rawPrompt)
    {
        var normalized = rawPrompt.Replace("\r\n", "\n", StringComparison.Ordinal);
        normalized = ExcessiveBlankLinesRegex.Replace(normalized, "\n\n");
        return normalized.Trim().Replace("\n", Environment.NewLine, StringComparison.Ordinal);
    }

    private static IReadOnlyDictionary<string, string> NormalizeMetadata(
        IReadOnlyDictionary<string, string>? source,
        AiModeResolution resolution)
    {
        if (source is null || source.Count == 0)
        {
            // An empty dictionary serializes as {} rather than null, so the JSON shape stays the
            // same.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Pairs with a blank key or value are dropped, and DistinctBy keeps the first pair per
        // trimmed, case-insensitive key (" camera" after "Camera" is dropped), which keeps
        // ToDictionary from meeting duplicates. The remaining pairs are sorted by key and at least
        // one is kept even when the limit is zero or negative.
        return source
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .DistinctBy(pair => pair.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, resolution.MaxMetadataItemsPerBucket))
            .ToDictionary(
                pair => pair.Key.Trim(),
                pair => TrimToMaxLength(pair.Value.Trim(), resolution.MaxMetadataValueCharacters) ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<object> BuildWeightedFragments(
        IReadOnlyList<ContextFragment>? fragments,
        AiModeResolution resolution)
    {
        if (fragments is null || fragments.Count == 0)
        {
            return Array.Empty<object>();
        }

        // Keeps the highest-weighted fragments, using confidence to break ties, and rounds both to
        // three decimals; the text is trimmed but not cut to a length here.
        return fragments
            .Where(fragment => fragment.HasUsefulContent)
            .OrderByDescending(fragment => fragment.Weight)
            .ThenByDescending(fragment => fragment.Confidence)
            .Take(Math.Max(1, resolution.MaxMetadataItemsPerBucket))
            .Select(fragment => (object)new
            {
                // Written under its member name, so this key is "Source" while the keys beside it
                // are lowercase.
                fragment.Source,
                text = fragment.Text.Trim(),
                weight = Math.Round(fragment.Weight, 3),
                confidence = Math.Round(fragment.Confidence, 3)
            })
            .ToArray();
    }

    private static IReadOnlyList<string> BuildFragmentTexts(
        IReadOnlyList<ContextFragment>? fragments,
        AiModeResolution resolution)
    {
        if (fragments is null || fragments.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Same ordering and count as BuildWeightedFragments, but texts are cut to
        // MaxMetadataValueCharacters, and blank results are removed after Take, so fewer than the
        // limit can come back.
        return fragments
            .Where(fragment => fragment.HasUsefulContent)
            .OrderByDescending(fragment => fragment.Weight)
            .ThenByDescending(fragment => fragment.Confidence)
            .Take(Math.Max(1, resolution.MaxMetadataItemsPerBucket))
            .Select(fragment => TrimToMaxLength(fragment.Text.Trim(), resolution.MaxMetadataValueCharacters) ?? string.Empty)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToArray();
    }

    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string MapMode(AttributionPromptTone mode)
    {
        // Any tone not listed, including values added later, falls back to the factual file.
        return mode switch
        {
            AttributionPromptTone.Commercial => "commercial",
            AttributionPromptTone.Emotional => "emotional",
            _ => "factual"
        };
    }

    private static string MapAiMode(AiMode aiMode)
    {
        // Any AI mode not listed falls back to the balanced file.
        return aiMode switch
        {
            AiMode.Fast => "fast",
            AiMode.Quality => "quality",
            _ => "balanced"
        };
    }

    /// <summary>
    /// Returns null for blank input, and a maxLength of zero or less means no limit. Example: "
    /// hello world  " with 6 trims to "hello world", cuts to "hello " and ends as "hello".
    /// </summary>
    private static string? TrimToMaxLength(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (maxLength <= 0 || normalized.Length <= maxLength)
        {
            return normalized;
        }

        return normalized[..maxLength].TrimEnd();
    }

    private static string ResolveDirectory(string directoryName)
    {
        return AiContentDirectory.Resolve(directoryName);
    }

    /// <summary>
    /// Pairs the write time in ticks with the trimmed text it matched when read.
    /// </summary>
    private sealed record CachedTextFile(long LastWriteTicks, string Content);
}

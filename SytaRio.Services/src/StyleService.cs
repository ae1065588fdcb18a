/*
 * Turns a style identifier into the text of a style prompt read from a .txt file in a Styles
 * folder under the resolved AiPrompts directory. Both public overloads end up in the string
 * overload. That overload normalizes the id through an alias table, then tries the requested
 * style, the default "adobe" style and the "minimal" style in turn, returning an empty string when
 * none yields non-blank text. File contents are cached by full path together with their last-write
 * time, and a file system watcher drops entries when files change, so edits on disk take effect
 * without a restart. Dispose stops the watcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services
{
    public sealed class StyleService : IStyleService, IDisposable
    {
        private const string AiPromptsDirectoryName = "AiPrompts";
        private const string StylesDirectoryName = "Styles";
        private const string StyleFileExtension = ".txt";
        private const string DefaultStyleId = "adobe";
        private const string SecondaryFallbackStyleId = "minimal";

        /// <summary>
        /// Keys are matched case-insensitively after trimming, and several friendly names collapse
        /// onto one file name; for example "Adobe Stock" and "neutral" both resolve to adobe.txt.
        /// Ids not listed here go through NormalizeStyleId's own rewriting instead.
        /// </summary>
        private static readonly Dictionary<string, string> StyleAliases =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["neutral"] = DefaultStyleId,
                ["seo"] = "shutterstock",
                ["creative"] = "editorial",
                ["minimal"] = SecondaryFallbackStyleId,
                ["adobe stock"] = DefaultStyleId,
                ["shutterstock"] = "shutterstock",
                ["editorial"] = "editorial",
                ["adobe"] = DefaultStyleId
            };

        private readonly ILogger<StyleService> _logger;
        private readonly string _stylesDirectoryPath;
        private readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Keyed by full file path, compared case-insensitively; it is concurrent because the
        /// watcher handlers remove entries on their own threads while reads may be adding them.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedStyleFile> _fileCache = new(StringComparer.OrdinalIgnoreCase);

        private bool _disposed;

        public StyleService(ILogger<StyleService> logger)
        {
            _logger = logger;
            _stylesDirectoryPath = ResolveStylesDirectoryPath();

            // For a blank path CreateDirectory is skipped and Directory.Exists below is false, so
            // _watcher stays null, a case Dispose checks for.
            if (!string.IsNullOrWhiteSpace(_stylesDirectoryPath))
            {
                Directory.CreateDirectory(_stylesDirectoryPath);
            }

            if (Directory.Exists(_stylesDirectoryPath))
            {
                // Only top-level *.txt files are watched, which matches the paths GetStylePath
                // builds.
                _watcher = new FileSystemWatcher(_stylesDirectoryPath, $"*{StyleFileExtension}")
                {
                    NotifyFilter =
                        NotifyFilters.FileName |
                        NotifyFilters.Size |
                        NotifyFilters.LastWrite |
                        NotifyFilters.CreationTime,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };

                _watcher.Changed += StylesWatcher_OnChanged;
                _watcher.Created += StylesWatcher_OnChanged;
                _watcher.Deleted += StylesWatcher_OnChanged;
                // A rename gets its own handler because both the old and the new path can be
                // stale.
                _watcher.Renamed += StylesWatcher_OnRenamed;
            }

            _logger.LogInformation(
                "Initialized style service. StylesDirectoryPath={StylesDirectoryPath}",
                _stylesDirectoryPath);
        }

        public Task<string> GetStylePromptAsync(
            AttributionPromptStyle style,
            CancellationToken ct = default)
        {
            return GetStylePromptAsync(MapLegacyStyle(style), ct);
        }

        public async Task<string> GetStylePromptAsync(
            string? styleId,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // A null or blank id means the default style.
            var normalizedStyleId = NormalizeStyleId(styleId) ?? DefaultStyleId;
            var resolved = await TryReadStyleAsync(normalizedStyleId, ct).ConfigureAwait(false);
            // A file that exists but holds only whitespace trims to empty and is treated like a
            // missing file.
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }

            // A fallback step is skipped when it would reread the file already tried: a request
            // for "editorial" with no usable editorial.txt tries adobe.txt and then minimal.txt,
            // "adobe" tries adobe then minimal, and "minimal" tries minimal then adobe.
            if (!string.Equals(normalizedStyleId, DefaultStyleId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Style prompt '{StyleId}' was not found. Falling back to default style '{DefaultStyleId}'.",
                    styleId ?? string.Empty,
                    DefaultStyleId);

                resolved = await TryReadStyleAsync(DefaultStyleId, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    return resolved;
                }
            }

            if (!string.Equals(normalizedStyleId, SecondaryFallbackStyleId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Default style prompt '{DefaultStyleId}' was not available. Falling back to secondary style '{SecondaryFallbackStyleId}'.",
                    DefaultStyleId,
                    SecondaryFallbackStyleId);

                resolved = await TryReadStyleAsync(SecondaryFallbackStyleId, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    return resolved;
                }
            }

            _logger.LogWarning(
                "No style prompt could be resolved for requested style '{StyleId}'. Returning empty style layer.",
                styleId ?? string.Empty);

            // The result is never null; an empty string signals that no style layer could be
            // found.
            return string.Empty;
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_watcher is not null)
            {
                // Events are switched off and the handlers detached before disposal, so no
                // invalidation runs once the watcher is gone.
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= StylesWatcher_OnChanged;
                _watcher.Created -= StylesWatcher_OnChanged;
                _watcher.Deleted -= StylesWatcher_OnChanged;
                _watcher.Renamed -= StylesWatcher_OnRenamed;
                _watcher.Dispose();
            }
        }

        private void StylesWatcher_OnChanged(object sender, FileSystemEventArgs e)
        {
            InvalidateFile(e.FullPath);
        }

        private void StylesWatcher_OnRenamed(object sender, RenamedEventArgs e)
        {
            // The entry under the old name is stale, and the new name may now point to different
            // content, so both are removed.
            InvalidateFile(e.OldFullPath);
            InvalidateFile(e.FullPath);
        }

        private void InvalidateFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            // Removing a path that is not cached does nothing.
            _fileCache.TryRemove(filePath, out _);
        }

        private async Task<string?> TryReadStyleAsync(string styleId, CancellationToken ct)
        {
            var path = GetStylePath(styleId);
            if (!File.Exists(path))
            {
                return null;
            }

            var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
            // The write-time check keeps the cache correct even if a watcher event is missed or no
            // watcher exists, because a changed timestamp forces a fresh read.
            if (_fileCache.TryGetValue(path, out var cached) && cached.LastWriteTicks == lastWriteTicks)
            {
                return cached.Content;
            }

            // Content is trimmed before caching, so returned prompts carry no leading or trailing
            // whitespace.
            var content = (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)).Trim();
            _fileCache[path] = new CachedStyleFile(lastWriteTicks, content);
            return content;
        }

        private string GetStylePath(string styleId)
        {
            return Path.Combine(_stylesDirectoryPath, $"{styleId}{StyleFileExtension}");
        }

        /// <summary>
        /// Any other enum value, including an undefined numeric one, maps to the default style.
        /// </summary>
        private static string MapLegacyStyle(AttributionPromptStyle style)
        {
            return style switch
            {
                AttributionPromptStyle.Shutterstock => "shutterstock",
                AttributionPromptStyle.Minimal => SecondaryFallbackStyleId,
                AttributionPromptStyle.Editorial => "editorial",
                _ => DefaultStyleId
            };
        }

        /// <summary>
        /// Returns null only for null or blank input.
        /// </summary>
        private static string? NormalizeStyleId(string? styleId)
        {
            if (string.IsNullOrWhiteSpace(styleId))
            {
                return null;
            }

            var normalized = styleId.Trim().ToLowerInvariant();
            if (StyleAliases.TryGetValue(normalized, out var alias))
            {
                return alias;
            }

            // An unlisted id is lower-cased and has its spaces turned into hyphens, so "  My Style
            // " becomes "my-style" and is looked up as my-style.txt. Other characters are left as
            // they are.
            normalized = normalized.Replace(' ', '-');
            return normalized;
        }

        private static string ResolveStylesDirectoryPath()
        {
            return Path.Combine(AiContentDirectory.Resolve(AiPromptsDirectoryName), StylesDirectoryName);
        }

        /// <summary>
        /// Pairs the content with the write time it was read at, so TryReadStyleAsync can tell
        /// whether the entry is still current.
        /// </summary>
        private sealed record CachedStyleFile(long LastWriteTicks, string Content);
    }
}

/*
 * Derives tag-like text hints from the names of the folders that contain a file. It starts at the
 * file's folder and walks up to four levels. Folder names that are generic, date-like or
 * camera-style are rejected. A kept name yields its whole phrase with separators collapsed to
 * spaces, followed by its individual words. Duplicates across levels are dropped
 * case-insensitively, so the nearest folder's copy and its higher confidence win. The work runs
 * synchronously and returns an already completed task.
 */
using System.IO;
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Extracts nearby folder-context hints for likely tags or metadata.
/// </summary>
public sealed class FolderContextService : IFolderContextService
{
    /// <summary>
    /// A run of whitespace, underscores, hyphens or dots counts as one separator, so
    /// "Trip__to-Rome" becomes "Trip to Rome".
    /// </summary>
    private static readonly Regex MultiSeparatorRegex =
        new("[\\s_\\-\\.]+", RegexOptions.Compiled);

    /// <summary>
    /// Matches only whole values that are a year, a year and month, or a full date, with optional
    /// single separators, e.g. "2021", "2021-05", "2021_05_17" or "20210517".
    /// </summary>
    private static readonly Regex DateOnlyRegex =
        new(@"^(?:\d{4}|\d{4}[-_\.]?\d{2}|\d{4}[-_\.]?\d{2}[-_\.]?\d{2}|\d{8})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Rejects names of three digits followed by four or more letters, such as "100ABCD".
    /// </summary>
    private static readonly Regex GenericCameraFolderRegex =
        new(@"^\d{3}[a-z]{4,}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Case-insensitive names too generic to serve as hints; they are checked against the whole
    /// folder name, the phrase and each token.
    /// </summary>
    private static readonly HashSet<string> IgnoredFolderNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "appdata",
            "archive",
            "archives",
            "backup",
            "backups",
            "bin",
            "cache",
            "camera",
            "captures",
            "catalog",
            "catalogs",
            "data",
            "dcim",
            "debug",
            "desktop",
            "downloads",
            "edited",
            "editing",
            "export",
            "exports",
            "final",
            "images",
            "img",
            "jpeg",
            "jpg",
            "library",
            "misc",
            "mobile",
            "obj",
            "original",
            "originals",
            "output",
            "outputs",
            "photo",
            "photos",
            "picture",
            "pictures",
            "preview",
            "previews",
            "private",
            "processed",
            "raw",
            "release",
            "renders",
            "sample",
            "samples",
            "scans",
            "shared",
            "shots",
            "snapshots",
            "sorted",
            "staging",
            "stock",
            "temp",
            "tmp",
            "unsorted",
            "uploads",
            "work"
        };

    /// <inheritdoc />
    public Task<IReadOnlyList<ContextFragment>> ExtractAsync(string filePath, CancellationToken ct = default)
    {
        // An empty or whitespace path throws rather than returning no hints; cancellation is
        // checked only once, here.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ct.ThrowIfCancellationRequested();

        // Relative paths are resolved first, so their real parent folders are walked too.
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (string.IsNullOrWhiteSpace(directory))
        {
            return Task.FromResult<IReadOnlyList<ContextFragment>>(Array.Empty<ContextFragment>());
        }

        var fragments = new List<ContextFragment>();
        // The set spans all levels, so a word repeated higher up is not emitted again with a lower
        // confidence.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentDirectory = new DirectoryInfo(directory);

        // The walk covers at most four levels, starting at the file's own folder. It stops early
        // at a root, which has no parent and whose Name is a drive or share rather than a folder.
        for (var depth = 0; depth < 4 && currentDirectory is not null && currentDirectory.Parent is not null && !string.IsNullOrWhiteSpace(currentDirectory.Name); depth++, currentDirectory = currentDirectory.Parent)
        {
            foreach (var candidate in ExtractSegmentCandidates(currentDirectory.Name))
            {
                if (!seen.Add(candidate))
                {
                    continue;
                }

                // Weight stays 0; distance is expressed only through Confidence: 0.82 for the
                // file's folder, 0.74 for its parent, and 0.66 for the two levels above.
                fragments.Add(new ContextFragment
                {
                    Source = ContextSourceType.Folder,
                    Text = candidate,
                    Weight = 0.0d,
                    Confidence = depth switch
                    {
                        0 => 0.82d,
                        1 => 0.74d,
                        _ => 0.66d
                    }
                });
            }
        }

        return Task.FromResult<IReadOnlyList<ContextFragment>>(fragments);
    }

    private static IEnumerable<string> ExtractSegmentCandidates(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
        {
            yield break;
        }

        var normalized = segment.Trim();

        // If the whole folder name is rejected, none of its words are emitted either. "Photos"
        // yields nothing, but "Photos 2021" passes and yields just the phrase, since both of its
        // words are filtered out.
        if (!IsMeaningfulFolder(normalized))
        {
            yield break;
        }

        var phrase = NormalizePhrase(normalized);
        if (IsMeaningfulPhrase(phrase))
        {
            yield return phrase;
        }

        foreach (var token in SplitTokens(normalized))
        {
            if (!IsMeaningfulToken(token))
            {
                continue;
            }

            // A single-word folder's only token equals the phrase and is skipped; "Rome_Trip"
            // yields "Rome Trip", "Rome", "Trip".
            if (string.Equals(token, phrase, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return token;
        }
    }

    private static IEnumerable<string> SplitTokens(string value)
    {
        var normalized = MultiSeparatorRegex.Replace(value.Trim(), " ");
        return normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(token => token.Trim());
    }

    private static string NormalizePhrase(string value)
    {
        return MultiSeparatorRegex.Replace(value.Trim(), " ");
    }

    private static bool IsMeaningfulFolder(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (IgnoredFolderNames.Contains(value))
        {
            return false;
        }

        if (DateOnlyRegex.IsMatch(value))
        {
            return false;
        }

        if (GenericCameraFolderRegex.IsMatch(value))
        {
            return false;
        }

        // At least one letter is required, so a name such as "123 456" gives no hints.
        return value.Any(char.IsLetter);
    }

    private static bool IsMeaningfulPhrase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Phrases shorter than three characters are dropped, but their tokens are checked
        // separately and are dropped too at that length.
        if (value.Length < 3)
        {
            return false;
        }

        if (IgnoredFolderNames.Contains(value))
        {
            return false;
        }

        if (DateOnlyRegex.IsMatch(value))
        {
            return false;
        }

        return true;
    }

    private static bool IsMeaningfulToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        if (normalized.Length < 3)
        {
            return false;
        }

        if (IgnoredFolderNames.Contains(normalized))
        {
            return false;
        }

        if (DateOnlyRegex.IsMatch(normalized))
        {
            return false;
        }

        // Tokens made only of digits are rejected, while mixed ones such as "abc123" pass.
        return !normalized.All(char.IsDigit);
    }
}

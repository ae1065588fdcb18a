/*
 * Decides by extension which image files can be trimmed, and works out where a trimmed copy goes.
 * The copy takes the source name with _trimmed before the extension, and a numbered variant if
 * that name is taken. The existence check can be supplied by the caller, so naming can run against
 * any source of taken paths.
 */
namespace SytaRio.Services.VisualIntelligence;

public static class EdgeArtifactOutputNaming
{
    public const string Suffix = "_trimmed";

    /// <summary>
    /// Compared case-insensitively with Path.GetExtension, which includes the dot. A name without
    /// an extension yields an empty string, which never matches.
    /// </summary>
    private static readonly string[] TrimmableExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp"];

    /// <summary>
    /// Whether the file has one of the extensions the trimmer can re-encode.
    /// </summary>
    public static bool IsTrimmable(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var extension = Path.GetExtension(path);
        foreach (var candidate in TrimmableExtensions)
        {
            if (string.Equals(extension, candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// `file.jpg` → `file_trimmed.jpg` in the same folder.
    /// </summary>
    public static string BuildResultPath(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        var directory = Path.GetDirectoryName(sourcePath);
        // GetDirectoryName can return null, for example for a root path. An empty string keeps
        // Path.Combine working, and the result is then just the file name.
        if (directory is null)
            directory = string.Empty;

        var withoutExtension = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);

        return Path.Combine(directory, withoutExtension + Suffix + extension);
    }

    /// <param name="desiredPath">Preferred output path; returned unchanged when it is free.</param>
    /// <param name="exists">Checks whether a path is taken; defaults to <see cref="File.Exists(string)"/>.</param>
    public static string NextNonCollidingPath(string desiredPath, Func<string, bool>? exists = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(desiredPath);
        exists ??= File.Exists;

        if (!exists(desiredPath))
            return desiredPath;

        var directory = Path.GetDirectoryName(desiredPath) ?? string.Empty;
        var withoutExtension = Path.GetFileNameWithoutExtension(desiredPath);
        var extension = Path.GetExtension(desiredPath);

        // Tries name (2).ext, then (3) and so on, checking each with the same predicate. Example:
        // if photo_trimmed.jpg is taken, photo_trimmed (2).jpg is tried next.
        for (var suffix = 2; suffix < int.MaxValue; suffix++)
        {
            var candidate = Path.Combine(directory, $"{withoutExtension} ({suffix}){extension}");
            if (!exists(candidate))
                return candidate;
        }

        throw new InvalidOperationException($"Could not find a free file name for '{desiredPath}'.");
    }
}

namespace SytaRio.Core.Models;

/// <summary>
/// Path comparison and normalization for directory keys.
/// Windows and macOS filesystems are case-insensitive (or case-preserving); Linux typically is not.
/// </summary>
public static class FolderPaths
{
    /// <summary>
    /// Returns the comparison to use when comparing two paths for equality (e.g. in move/keep checks).
    /// OrdinalIgnoreCase on Windows and macOS so "C:\Folder" and "c:\folder" match; Ordinal on Linux.
    /// </summary>
    public static StringComparison Comparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Normalizes a path for use as a dictionary key or for comparison.
    /// Full path plus trim of a trailing separator (except on a volume root). Comparison uses <see cref="Comparison"/>.
    /// </summary>
    public static string Normalize(string path)
    {
        var full = Full(path);
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // IsRoot checks the untrimmed path because trimming a root breaks it: "C:\" would become
        // "C:" and "/" would become "". For example, "C:\Photos\" gives "C:\Photos", while "C:\"
        // is kept as it is.
        return IsRoot(full) ? full! : trimmed;
    }

    /// <summary>
    /// Full path without trailing-separator trimming. A bare Windows drive such as <c>C:</c> becomes <c>C:\</c>.
    /// </summary>
    public static string Full(string path)
    {
        // Null, empty or whitespace-only input throws here, before any path resolution.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Path.GetFullPath(RepairDriveRelative(path.Trim()));
    }

    /// <summary>
    /// True when <paramref name="fullPath"/> is the volume root (e.g. <c>c:\</c>, <c>/</c>). Compares using
    /// <see cref="StringComparison.OrdinalIgnoreCase"/> rather than the platform-specific <see cref="Comparison"/>.
    /// </summary>
    public static bool IsRoot(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath);
        // A path with no root, such as a relative one, is never treated as a volume root.
        if (string.IsNullOrEmpty(root)) return false;

        var fullTrimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootTrimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(fullTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Normalizes Windows drive-relative <c>C:</c> to <c>C:\</c> before <see cref="Path.GetFullPath(string)"/>.</summary>
    private static string RepairDriveRelative(string path)
    {
        // Only an exact letter-plus-colon string qualifies; "C:Photos" stays drive-relative.
        // Without the separator, GetFullPath would resolve "C:" to the current directory on that
        // drive.
        if (!OperatingSystem.IsWindows() || path.Length != 2 || path[1] != ':' || !char.IsLetter(path[0]))
            return path;

        return path + Path.DirectorySeparatorChar;
    }
}

namespace SytaRio.Core.Models;

/// <summary>
/// Path normalization and subtree matching for the safe-write feature. This type only normalizes
/// and classifies paths; it never touches a volume or the filesystem's contents.
/// </summary>
public static class SafeWritePaths
{
    /// <summary>Canonically absolute, trailing-separator-free path, or empty when unusable.</summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        string full;
        // GetFullPath throws on malformed input. Any failure maps to the empty "unusable" result
        // instead of propagating.
        try { full = Path.GetFullPath(path.Trim()); }
        catch (Exception) { return string.Empty; }
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Roots keep their separator: "/" would trim to empty, and "C:\" would become "C:", which
        // Windows reads as that drive's current directory.
        return trimmed.Length == 0 || trimmed.EndsWith(':') ? full : trimmed;
    }

    /// <summary>Normalized root ending in a separator, for subtree containment checks.</summary>
    public static string SubtreePrefix(string? path)
    {
        var normalized = Normalize(path);
        if (normalized.Length == 0) return string.Empty;
        // Only roots like "/" or "C:\" still end in a separator here. Appending one otherwise
        // stops "/photos" from prefix-matching "/photos2".
        return normalized.EndsWith(Path.DirectorySeparatorChar) || normalized.EndsWith(Path.AltDirectorySeparatorChar)
            ? normalized
            : normalized + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Walks the path itself, then each parent up to the filesystem root, nearest-first.
    /// </summary>
    public static IEnumerable<string> EnumerateSelfAndAncestors(string? path)
    {
        var current = Normalize(path);
        while (current.Length > 0)
        {
            yield return current;
            var parent = Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent)) yield break;
            var normalizedParent = Normalize(parent);
            // Stops when the parent normalizes back to the same path, which guards against looping
            // at a root.
            if (string.Equals(normalizedParent, current, StringComparison.OrdinalIgnoreCase)) yield break;
            current = normalizedParent;
        }
    }
}

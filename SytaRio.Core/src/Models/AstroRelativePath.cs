namespace SytaRio.Core.Models;

// The astro catalog references frames by path relative to its own
// folder, forward-slash normalized, so the references read the same on
// every platform.
public static class AstroRelativePath
{
    private const char WindowsSeparator = '\\';
    private const char CatalogSeparator = '/';

    // Null when the file lies outside the catalog folder.
    public static string? From(string catalogFolder, string absolutePath)
    {
        if (string.IsNullOrWhiteSpace(catalogFolder)
            || string.IsNullOrWhiteSpace(absolutePath))
        {
            return null;
        }

        try
        {
            // Equal inputs give ".", which passes the checks below and is returned unchanged.
            var relative = Path.GetRelativePath(catalogFolder, absolutePath);
            // A file outside the folder yields a ".." prefix, or a rooted path when it is on
            // another drive or root.
            return relative.StartsWith("..", StringComparison.Ordinal)
                || Path.IsPathRooted(relative)
                    ? null
                    : Normalize(relative);
        }
        catch (ArgumentException)
        {
            // Unrepresentable path characters: nothing referenceable.
            return null;
        }
    }

    // Catalogs written on Windows carry backslashes; everywhere else
    // they are already the forward-slash form this exchange requires.
    public static string Normalize(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            return string.Empty;
        }

        // Only the platform separator is converted, so on Unix a literal backslash in a name
        // survives.
        return Path.DirectorySeparatorChar != CatalogSeparator
            ? relativePath.Replace(Path.DirectorySeparatorChar, CatalogSeparator)
            : relativePath;
    }

    /// <summary>
    /// A null on either side never counts as the same. Case is ignored, so "A/b.fit" matches
    /// "a/B.fit".
    /// </summary>
    public static bool Same(string left, string right) =>
        left is not null
        && right is not null
        && string.Equals(
            Normalize(left),
            Normalize(right),
            StringComparison.OrdinalIgnoreCase);
}

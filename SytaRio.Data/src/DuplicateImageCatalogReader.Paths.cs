namespace SytaRio.Data;

public sealed partial class DuplicateImageCatalogReader
{
    /// <summary>
    /// The full path of a catalogue row: root plus relative path, refused when the relative path
    /// is rooted or leads out of the root (e.g. "../x.jpg").
    /// </summary>
    public static bool TryResolvePath(string? catalogFolderPath, string? relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        var root = Full(catalogFolderPath);
        if (root is null || string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return false;
        var candidate = Full(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (candidate is null) return false;
        var relative = Path.GetRelativePath(root, candidate);
        if (relative == "." || relative == ".." || Path.IsPathRooted(relative)
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
        fullPath = candidate;
        return true;
    }
}

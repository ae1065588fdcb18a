using SytaRio.Core.Interfaces;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>Catalogue file ids of a metadata batch's files, for the operation journal.</summary>
internal static class MetadataBatchIdentity
{
    /// <summary>
    /// Maps each path inside the open catalogue that the catalogue knows to its file id; paths
    /// outside it, or not yet indexed, are left out (their journal items carry no id).
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, Guid>?> ResolveAsync(
        ICatalogService? catalogService,
        IReadOnlyList<string> paths,
        CancellationToken ct)
    {
        var catalogRoot = catalogService?.Current?.FolderPath;
        if (catalogService is null || string.IsNullOrWhiteSpace(catalogRoot) || paths.Count == 0)
            return null;

        var root = Path.GetFullPath(catalogRoot);
        var pathByRelative = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            var relative = Path.GetRelativePath(root, Path.GetFullPath(path)).Replace('\\', '/');
            if (!relative.StartsWith("../", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
                pathByRelative[relative] = path;
        }
        if (pathByRelative.Count == 0)
            return null;

        var files = await catalogService.GetFilesByRelativePathsAsync(pathByRelative.Keys.ToList(), ct);
        var result = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            if (pathByRelative.TryGetValue(file.RelativePath.Replace('\\', '/'), out var path))
                result[path] = file.FileId;
        }
        return result;
    }
}

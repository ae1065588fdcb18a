using SytaRio.Data.Connection;

namespace SytaRio.Services.Engine;

/// <summary>
/// The identity the engine leases a folder under: its canonical spelling (links followed, mapped
/// drives in their network form) and the key of the catalogue database that serves it, so two
/// spellings of one folder, or of one catalogue, meet on the same lease.
/// </summary>
internal sealed record EngineCatalogIdentity(string Key, string CanonicalFolderPath)
{
    /// <summary>The identity of a folder to be viewed.</summary>
    public static EngineCatalogIdentity Resolve(string folderPath) => ResolveWork(folderPath);

    /// <summary>
    /// The identity of a folder that work touches. The folder need not exist yet (a transfer target)
    /// or any longer (a deleted folder); nothing is created.
    /// </summary>
    public static EngineCatalogIdentity ResolveWork(string folderPath)
    {
        var canonical = ResolveStoragePath(folderPath);
        var key = CatalogStoragePathResolver.ResolveDatabasePath(canonical, createIfMissing: false);
        // Keys compare ordinally, so Windows' case-insensitive paths are folded here.
        return new EngineCatalogIdentity(OperatingSystem.IsWindows() ? key.ToUpperInvariant() : key, canonical);
    }

    /// <summary>
    /// The canonical spelling of a path: absolute, without a trailing separator, every existing
    /// link on the way followed to its final target, and a mapped drive in its network form.
    /// </summary>
    public static string ResolveStoragePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var resolved = FollowLinks(full);
        return CatalogStoragePathResolver.CanonicalizeForKey(resolved) is { Length: > 0 } mapped
            ? Path.TrimEndingDirectorySeparator(mapped)
            : resolved;
    }

    private static string FollowLinks(string full)
    {
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var current = root;
        var parts = full[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < parts.Length; index++)
        {
            var next = Path.Combine(current, parts[index]);
            try
            {
                var info = new DirectoryInfo(next);
                if (info.LinkTarget is not null && info.ResolveLinkTarget(returnFinalTarget: true) is { } target)
                    next = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.FullName));
                else if (!info.Exists && !File.Exists(next))
                    // Nothing below a missing folder can be a link: keep the rest as given.
                    return Path.Combine([next, .. parts[(index + 1)..]]);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Path.Combine([next, .. parts[(index + 1)..]]);
            }
            current = next;
        }
        return Path.TrimEndingDirectorySeparator(current.Length == 0 ? full : current);
    }
}

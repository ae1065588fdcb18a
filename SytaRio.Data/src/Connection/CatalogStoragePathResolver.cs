using System.Security.Cryptography;
using System.Text;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Data.Connection;

/// <summary>
/// Where a catalogue keeps its files. By default a catalogue folder holds them in its own
/// <c>.sytario</c> sidecar folder (catalog.db, journal.db, versions.db, thumbs/, versions/).
/// A folder on a volume whose placement is "on this computer" keeps them instead in the volume
/// cache, <c>&lt;user data&gt;/CatalogCache/Removable/&lt;64 hex digits&gt;/</c>, keyed by the
/// volume id and the folder's path inside the volume. Configured once at start-up.
/// </summary>
public static class CatalogStoragePathResolver
{
    public const string SidecarFolderName = ".sytario";
    private const string DatabaseFileName = "catalog.db";
    private const string JournalFileName = "journal.db";
    private const string VersionDatabaseFileName = "versions.db";
    private const string ThumbsFolderName = "thumbs";
    private const string VersionsFolderName = "versions";
    private const string AnalysisCacheFolderName = "analysis-cache";

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string? _globalStorageRoot;
    private static string? _volumeCacheRoot;
    private static string? _networkStorageRoot;
    private static IStoragePathCanonicalizer? _canonicalizer;
    private static Func<string, CatalogVolumeRoute?>? _routeResolver;
    private static Func<string, Guid, string, CancellationToken, Task<bool>>? _registerCache;

    /// <summary>The managed cache folder (…/CatalogCache/Removable), or null before configuration.</summary>
    public static string? VolumeCacheRoot => Volatile.Read(ref _volumeCacheRoot);

    public static void ConfigureGlobalStorageRoot(string? sharedDataPath)
        => Volatile.Write(ref _globalStorageRoot, FullOrNull(sharedDataPath));

    /// <summary>Sets the user data folder under which the volume cache lives; null clears it.</summary>
    public static void ConfigureVolumeCacheRoot(string? userDataPath)
        => Volatile.Write(ref _volumeCacheRoot, userDataPath is null
            ? null
            : Path.Combine(Path.GetFullPath(userDataPath), "CatalogCache", "Removable"));

    /// <summary>A folder that holds the sidecars of network folders; null keeps them on the share.</summary>
    public static void ConfigureNetworkStorageRoot(string? networkStorageRoot)
        => Volatile.Write(ref _networkStorageRoot, FullOrNull(networkStorageRoot));

    public static void ConfigurePathCanonicalizer(IStoragePathCanonicalizer? canonicalizer)
        => Volatile.Write(ref _canonicalizer, canonicalizer);

    /// <summary>Connects the volume routing and the cache ownership registration; nulls disconnect them.</summary>
    public static void ConfigureVolumeStorage(
        Func<string, CatalogVolumeRoute?>? routeResolver,
        Func<string, Guid, string, CancellationToken, Task<bool>>? registerCache)
    {
        Volatile.Write(ref _routeResolver, routeResolver);
        Volatile.Write(ref _registerCache, registerCache);
    }

    /// <summary>The canonical spelling of a path for use as a key (e.g. a mapped drive's UNC form), or null when none applies.</summary>
    public static string? CanonicalizeForKey(string path)
        => Volatile.Read(ref _canonicalizer)?.TryCanonicalize(path);

    public static CatalogVolumeRoute? GetVolumeRoute(string path)
        => string.IsNullOrWhiteSpace(path) ? null : Volatile.Read(ref _routeResolver)?.Invoke(path);

    /// <summary>The folder's path inside its volume, with '/' separators ("" for the volume root).</summary>
    public static string GetVolumeRelativePath(string folderPath, CatalogVolumeRoute volume)
    {
        var relative = Path.GetRelativePath(volume.VolumeRoot, Path.GetFullPath(folderPath)).Replace('\\', '/');
        return relative == "." ? string.Empty : relative.Trim('/');
    }

    /// <summary>The cache folder of a folder on a volume: its name is the SHA-256 of volume id and relative path.</summary>
    public static string GetVolumeCacheDirectory(string folderPath, CatalogVolumeRoute volume)
    {
        var root = VolumeCacheRoot ?? throw new InvalidOperationException("The catalog volume cache is not configured.");
        var relative = GetVolumeRelativePath(folderPath, volume);
        if (OperatingSystem.IsWindows()) relative = relative.ToUpperInvariant();
        var key = SHA256.HashData(Encoding.UTF8.GetBytes((volume.VolumeId ?? string.Empty) + "\n" + relative));
        return Path.Combine(root, Convert.ToHexStringLower(key));
    }

    public static Task<bool> RegisterPortableCacheAsync(string volumeId, Guid catalogId, string databasePath, CancellationToken ct = default)
    {
        var register = Volatile.Read(ref _registerCache);
        return register is null ? Task.FromResult(false) : register(volumeId, catalogId, databasePath, ct);
    }

    /// <summary>True when the database lives directly in a folder of the volume cache.</summary>
    public static bool IsVolumeCacheDatabase(string? databasePath)
    {
        var root = VolumeCacheRoot;
        if (root is null || string.IsNullOrWhiteSpace(databasePath)) return false;
        var full = Path.GetFullPath(databasePath);
        var parent = Path.GetDirectoryName(full);
        return string.Equals(Path.GetFileName(full), DatabaseFileName, PathComparison)
            && parent is not null
            && string.Equals(Path.GetDirectoryName(parent), root, PathComparison);
    }

    /// <summary>A volume-cache database holds only what a rescan rebuilds, so work on it may be dropped.</summary>
    public static bool IsDisposableVolumeCache(string? databasePath) => IsVolumeCacheDatabase(databasePath);

    /// <summary>True for the program's own storage: any ".sytario…" folder level, or the configured storage roots.</summary>
    public static bool IsManagedSidecarPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }

        foreach (var segment in full.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment.StartsWith(SidecarFolderName, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return IsWithin(full, VolumeCacheRoot) || IsWithin(full, Volatile.Read(ref _networkStorageRoot))
            || IsWithin(full, Volatile.Read(ref _globalStorageRoot));
    }

    /// <summary>The nearest folder, from the path upwards, that has a catalogue database; else the path itself.</summary>
    public static string ResolveCatalogRootForPath(string path)
    {
        var full = FolderPaths.Normalize(path);
        for (var candidate = full; candidate is not null; candidate = Path.GetDirectoryName(candidate))
        {
            if (File.Exists(ResolveDatabasePath(candidate, createIfMissing: false))) return candidate;
        }

        return full;
    }

    /// <summary>The folder holding a catalogue's files (database, journal, thumbnails, versions).</summary>
    public static string ResolveSidecarDirectory(string folderPath, bool createIfMissing = true, bool useSharedGovernedData = false)
    {
        var folder = useSharedGovernedData ? ResolveCatalogRootForPath(folderPath) : FolderPaths.Normalize(folderPath);
        return ResolveSidecarDirectory(folder, GetVolumeRoute(folder), createIfMissing);
    }

    private static string ResolveSidecarDirectory(string folder, CatalogVolumeRoute? volume, bool createIfMissing)
    {
        string directory;
        if (volume is { VolumeId: not null } && VolumeCacheRoot is not null
            && volume.Preference is CatalogStoragePreference.Computer or CatalogStoragePreference.LocalFallback)
        {
            directory = GetVolumeCacheDirectory(folder, volume);
        }
        else if (Volatile.Read(ref _networkStorageRoot) is { } networkRoot && IsNetworkPath(folder))
        {
            var key = SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalizeForKey(folder) ?? folder));
            directory = Path.Combine(networkRoot, Convert.ToHexStringLower(key));
        }
        else
        {
            directory = Path.Combine(folder, SidecarFolderName);
        }

        if (createIfMissing) Directory.CreateDirectory(directory);
        return directory;
    }

    public static string ResolveDatabasePath(string folderPath, bool createIfMissing = true)
        => Path.Combine(ResolveSidecarDirectory(folderPath, createIfMissing), DatabaseFileName);

    /// <summary>The database path for a folder whose volume route is already known.</summary>
    public static string ResolveDatabasePath(string folderPath, CatalogVolumeRoute? volume, bool ensureVolumeRoot)
        => Path.Combine(ResolveSidecarDirectory(FolderPaths.Normalize(folderPath), volume, ensureVolumeRoot), DatabaseFileName);

    public static string ResolveJournalDatabasePath(string catalogRoot, bool createIfMissing = true)
        => Path.Combine(ResolveSidecarDirectory(catalogRoot, createIfMissing), JournalFileName);

    public static string ResolveVersionDatabasePath(string catalogRoot, bool createIfMissing = true)
        => Path.Combine(ResolveSidecarDirectory(catalogRoot, createIfMissing), VersionDatabaseFileName);

    public static string ResolveVersionsDirectory(string catalogRoot, bool createIfMissing = true)
        => SubDirectory(ResolveSidecarDirectory(catalogRoot, createIfMissing), VersionsFolderName, createIfMissing);

    /// <summary>versions/&lt;first two characters of the id&gt;/&lt;id&gt;&lt;extension&gt;.</summary>
    public static string ResolveVersionBlobPath(string catalogRoot, string versionId, string? extension, bool createDirectory = false)
    {
        var bucket = versionId.Length >= 2 ? versionId[..2] : versionId;
        var directory = SubDirectory(ResolveVersionsDirectory(catalogRoot, createDirectory), bucket, createDirectory);
        return Path.Combine(directory, versionId + (extension ?? string.Empty));
    }

    public static string ResolveThumbsDirectory(string catalogRoot, bool createIfMissing = false)
        => SubDirectory(ResolveSidecarDirectory(catalogRoot, createIfMissing), ThumbsFolderName, createIfMissing);

    public static string ResolveAnalysisCacheDirectory(string folderPath, bool createIfMissing = true)
        => SubDirectory(ResolveSidecarDirectory(folderPath, createIfMissing, useSharedGovernedData: true), AnalysisCacheFolderName, createIfMissing);

    // Thumbnails: thumbs/<seg0>/<seg1>/…/<guid><ext>. A segment is two hex digits of the id; a
    // folder is split one level deeper when it grows too full, so a file sits at depth >= 1 in
    // the deepest existing folder along its id's segments.

    public static int GetThumbnailGuidSegmentCount(string thumbnailGuid) => HexDigits(thumbnailGuid).Length / 2;

    public static string GetThumbnailGuidSegment(string thumbnailGuid, int depth)
        => HexDigits(thumbnailGuid).Substring(depth * 2, 2).ToLowerInvariant();

    /// <summary>How many levels the folder lies below the thumbs folder (0 for itself, -1 outside it).</summary>
    public static int GetAdaptiveThumbnailDirectoryDepth(string thumbsDirectory, string directoryPath)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(thumbsDirectory), Path.GetFullPath(directoryPath));
        if (relative == ".") return 0;
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return -1;
        return relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>The child folders that are thumbnail segments (two hex digits).</summary>
    public static IEnumerable<string> EnumerateAdaptiveChildDirectories(string directoryPath)
    {
        if (!Directory.Exists(directoryPath)) return Array.Empty<string>();
        return Directory.EnumerateDirectories(directoryPath)
            .Where(path => Path.GetFileName(path) is { Length: 2 } name && name.All(Uri.IsHexDigit))
            .ToList();
    }

    /// <summary>The path a thumbnail has now: the deepest existing folder along its id's segments (at least depth 1).</summary>
    public static string ResolveAdaptiveThumbnailPath(string catalogRoot, string thumbnailGuid, string extension)
    {
        var candidates = EnumerateAdaptiveThumbnailPathCandidates(catalogRoot, thumbnailGuid, extension).ToList();
        return candidates.Count > 0
            ? candidates[0]
            : Path.Combine(ResolveThumbsDirectory(catalogRoot), thumbnailGuid + extension);
    }

    /// <summary>The possible places of a thumbnail, deepest existing folder first, then each shallower level.</summary>
    public static IEnumerable<string> EnumerateAdaptiveThumbnailPathCandidates(string catalogRoot, string thumbnailGuid, string extension)
    {
        var segmentCount = GetThumbnailGuidSegmentCount(thumbnailGuid);
        if (segmentCount == 0) return Array.Empty<string>();
        var fileName = thumbnailGuid + extension;
        var directories = new List<string>();
        var current = Path.Combine(ResolveThumbsDirectory(catalogRoot), GetThumbnailGuidSegment(thumbnailGuid, 0));
        directories.Add(current);
        for (var depth = 1; depth < segmentCount; depth++)
        {
            var next = Path.Combine(current, GetThumbnailGuidSegment(thumbnailGuid, depth));
            if (!Directory.Exists(next)) break;
            directories.Add(next);
            current = next;
        }

        directories.Reverse();
        return directories.Select(directory => Path.Combine(directory, fileName)).ToList();
    }

    public static string ResolveLegacyBucketThumbnailPath(string catalogRoot, string thumbnailGuid, string extension)
        => Path.Combine(ResolveThumbsDirectory(catalogRoot), thumbnailGuid.Length >= 2 ? thumbnailGuid[..2] : thumbnailGuid, thumbnailGuid + extension);

    public static string ResolveLegacyFlatThumbnailPath(string catalogRoot, string thumbnailGuid, string extension)
        => Path.Combine(ResolveThumbsDirectory(catalogRoot), thumbnailGuid + extension);

    private static string HexDigits(string value) => new(value.Where(Uri.IsHexDigit).ToArray());

    private static string SubDirectory(string parent, string name, bool create)
    {
        var directory = Path.Combine(parent, name);
        if (create) Directory.CreateDirectory(directory);
        return directory;
    }

    private static string? FullOrNull(string? path) => string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);

    private static bool IsWithin(string path, string? root)
        => root is not null
            && (string.Equals(path, root, PathComparison)
                || path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, PathComparison));

    private static bool IsNetworkPath(string path)
        => path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            || CanonicalizeForKey(path) is { } canonical && canonical.StartsWith(@"\\", StringComparison.Ordinal);
}

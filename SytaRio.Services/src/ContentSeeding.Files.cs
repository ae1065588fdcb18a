using System.Security.Cryptography;
using System.Text.Json;

namespace SytaRio.Services;

/// <summary>
/// One-shot, idempotent seeding of the shipped content tree
/// (<c>config/</c>, <c>presets/</c>, <c>templates/</c>) into the user data
/// root.
///
/// This is a one-way door, and these rules are what keep it locked:
///
/// <list type="bullet">
///   <item>A file the user already has is NEVER overwritten by a re-seed.
///   A shipped recipe may update, but the mine never silently reverts.</item>
///   <item>A manifest — not the current user content — records the hash of
///   the last version this seeder wrote. That is what makes "the user still
///   has the shipped version" distinguishable from "the user edited it", so
///   genuine updates ship while genuine edits survive.</item>
///   <item>The manifest is written whenever the shipped version is
///   established, regardless of what else happened to the file. Omitting an
///   entry because "the file already exists" — the obvious shortcut — would
///   strand every pre-existing user on their first-ever version forever,
///   because they are exactly the ones who never get a seeded copy.</item>
///   <item>A file that was never in the manifest, by one of the shipped
///   names, is surfaced as diverged rather than guessed at.</item>
/// </list>
///
/// Manifest hashing is limited to files no larger than
/// <see cref="MaxManagedFileBytes"/>. Larger files are seeded when absent
/// but never hashed for divergence detection; an existing one is kept.
/// </summary>
internal static class ContentSeeding
{
    /// <summary>
    /// Maps each relative key to the uppercase hex SHA-256 of the last shipped version written or
    /// confirmed.
    /// </summary>
    public const string ManifestFileName = ".seeded.json";

    // A legitimate preset or template is kilobytes. A symlink or junction
    // planted under the seeded tree can name a file of any size, and
    // hashing it is an unbounded read on the caller's call path. Anything
    // this large under the content tree was not written by us, and is not
    // worth reading to find out.
    private const long MaxManagedFileBytes = 4L * 1024 * 1024;

    /// <summary>
    /// Copies the shipped content in <paramref name="sourceDirectory"/> into
    /// <paramref name="targetDirectory"/>. Never throws on a per-file
    /// failure: a file that cannot be read or copied is reported and
    /// skipped.
    /// </summary>
    public static SeedOutcome Seed(string sourceDirectory, string targetDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDirectory);

        // Created first so the manifest can be written even when the source folder is missing.
        Directory.CreateDirectory(targetDirectory);
        var manifestPath = Path.Combine(targetDirectory, ManifestFileName);
        var manifest = ReadManifest(manifestPath);
        var outcome = new SeedOutcomeBuilder();

        if (Directory.Exists(sourceDirectory))
        {
            SeedDirectory(sourceDirectory, targetDirectory, targetDirectory, manifest, outcome);
        }

        // Written once at the end. If a pass stops early, a later pass re-records any file that
        // still equals its shipped copy.
        WriteManifest(manifestPath, manifest);
        return outcome.Build();
    }

    private static void SeedDirectory(
        string sourceDirectory,
        string targetDirectory,
        string manifestRoot,
        Dictionary<string, string> manifest,
        SeedOutcomeBuilder outcome)
    {
        Directory.CreateDirectory(targetDirectory);

        foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory))
        {
            var targetFile = Path.Combine(targetDirectory, Path.GetFileName(sourceFile));
            // '/' keys keep entries stable across path separators. Lookups ignore case through the
            // manifest comparer.
            var key = Path.GetRelativePath(manifestRoot, targetFile).Replace('\\', '/');

            try
            {
                SeedFile(sourceFile, targetFile, key, manifest, outcome);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                outcome.Failed(key);
            }
        }

        // Depth-first, files before subfolders, with subfolder names mirrored into the target.
        foreach (var sourceChild in Directory.EnumerateDirectories(sourceDirectory))
        {
            var targetChild = Path.Combine(targetDirectory, Path.GetFileName(sourceChild));
            SeedDirectory(sourceChild, targetChild, manifestRoot, manifest, outcome);
        }
    }

    private static void SeedFile(
        string sourceFile,
        string targetFile,
        string key,
        Dictionary<string, string> manifest,
        SeedOutcomeBuilder outcome)
    {
        if (!File.Exists(targetFile))
        {
            // Without overwrite, a file appearing between the check and the copy throws
            // IOException and is reported as Failed.
            File.Copy(sourceFile, targetFile);
            // Oversized files are copied but not recorded, so later passes find them unmanaged and
            // keep them.
            if (IsManaged(sourceFile))
            {
                manifest[key] = HashOf(sourceFile);
            }
            outcome.Added(key);
            return;
        }

        if (!IsManaged(sourceFile) || !IsManaged(targetFile))
        {
            // Too large (or unreadable) to be shipped content: left as it
            // is rather than read in full.
            outcome.Kept(key);
            return;
        }

        var sourceHash = HashOf(sourceFile);
        var targetHash = HashOf(targetFile);

        // Identical content records the hash even without an earlier entry, bringing copies that
        // already existed under the manifest.
        if (string.Equals(sourceHash, targetHash, StringComparison.Ordinal))
        {
            manifest[key] = sourceHash;
            outcome.AlreadyCurrent(key);
            return;
        }

        // Reached only when the user copy differs from the current shipped file.
        var recorded = manifest.TryGetValue(key, out var recordedHash);

        if (recorded && string.Equals(recordedHash, targetHash, StringComparison.Ordinal))
        {
            // The user still has exactly what we shipped them, so replacing
            // it cannot destroy their work — and not replacing it would mean
            // no shipped change ever reaches an existing install.
            File.Copy(sourceFile, targetFile, overwrite: true);
            manifest[key] = sourceHash;
            outcome.Updated(key);
            return;
        }

        if (!recorded)
        {
            // A file that was never a shipped version, but carries one of
            // the shipped names: reported instead of being overwritten or
            // guessed at.
            outcome.Diverged(key);
            return;
        }

        // Recorded, but the copy matches neither the recorded nor the shipped hash: a user edit,
        // left untouched.
        outcome.Kept(key);
    }

    /// <summary>
    /// A cheap size gate before hashing: only files no larger than
    /// <see cref="MaxManagedFileBytes"/> are hashed for divergence detection.
    /// </summary>
    private static bool IsManaged(string path)
    {
        // A missing file or unreadable length also counts as unmanaged.
        try
        {
            return new FileInfo(path).Length <= MaxManagedFileBytes;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        // Values are compared ordinally, so every manifest hash must come from this method.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static Dictionary<string, string> ReadManifest(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // Re-keyed case-insensitively. JSON keys differing only in case make the copy throw,
            // and the manifest then starts empty.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            return parsed is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // A damaged manifest must not stop seeding. The worst case is
            // that every shipped file is treated as diverged and reported,
            // rather than being overwritten — the write-once rule above is
            // what holds when this file is unreadable.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void WriteManifest(string path, Dictionary<string, string> manifest)
    {
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(
                manifest,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // The manifest is divergence-detection metadata. Losing a
            // write of it degrades a future update from "replaced" to
            // "diverged"; it must never be what prevents a launch.
        }
    }

    private sealed class SeedOutcomeBuilder
    {
        private readonly List<string> _added = [];
        private readonly List<string> _updated = [];
        private readonly List<string> _diverged = [];
        private readonly List<string> _kept = [];
        private readonly List<string> _failed = [];
        private int _alreadyCurrent;

        public void Added(string key) => _added.Add(key);

        public void Updated(string key) => _updated.Add(key);

        public void Diverged(string key) => _diverged.Add(key);

        public void Kept(string key) => _kept.Add(key);

        public void Failed(string key) => _failed.Add(key);

        /// <summary>
        /// The key is ignored; only the count is kept.
        /// </summary>
        public void AlreadyCurrent(string key) => _alreadyCurrent += 1;

        public SeedOutcome Build() => new()
        {
            Added = _added,
            Updated = _updated,
            Diverged = _diverged,
            Kept = _kept,
            Failed = _failed,
            AlreadyCurrent = _alreadyCurrent,
        };
    }
}

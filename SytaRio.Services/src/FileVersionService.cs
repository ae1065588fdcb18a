/*
 * Keeps earlier copies of catalog files: for each catalog root there is a version database plus a
 * directory of blob files, and each kept version holds either a whole-file copy or extracted
 * metadata bytes, stored inline in its row or as a blob. Almost every public operation maps a path
 * to its catalog root, acquires CatalogWorkAccess for the folders involved, works through the
 * cached VersionStore for that root, and disposes the access in a finally block. Capture is gated
 * by a per-catalog on/off setting and by per-folder whole-file rules read from catalog settings;
 * both are cached in memory and dropped when changed or when the store is deleted. Whole-file
 * copies can be made in two steps: ReserveFullFileVersionPathAsync hands out a blob path and
 * RecordReservedVersionAsync records the copy written there. Other operations release, relocate
 * and purge histories and remove blob files that no row refers to.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;

namespace SytaRio.Services;

/// <summary>
/// Keeps file version history in a per-catalog side store resolved by
/// <see cref="CatalogStoragePathResolver"/>. Capture is controlled by a per-catalog setting, with
/// per-folder rules deciding where whole-file copies are kept.
/// </summary>
public sealed class FileVersionService : IFileVersionService
{
    /// <summary>
    /// How close two writes, once truncated to the filesystem clock's resolution, still need to be
    /// before the later one is taken to be the same write. FAT, for instance, stores times with
    /// two-second resolution.
    /// </summary>
    private static readonly TimeSpan ModifiedTimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Upper limit for holding payload bytes, such as a metadata block, inline in the version
    /// row. Larger payloads are stored in blob files.
    /// </summary>
    private const int MaxInlineVersionBytes = 64 * 1024;

    /// <summary>
    /// File extension for a blob holding an extracted metadata block rather than a whole file.
    /// </summary>
    private const string MetadataBlobExtension = ".icmeta";

    /// <summary>
    /// Prefix of the catalog setting keys that hold the per-folder whole-file rules.
    /// </summary>
    private const string FullFileVersionsKeyPrefix = "full_file_versions:";

    /// <summary>
    /// How long undoing a failed transfer between catalogs may take.
    /// </summary>
    private static readonly TimeSpan CleanupDeadline = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Optional; when absent, whole-file and reserved captures are recorded with no content hash
    /// unless a payload supplied one.
    /// </summary>
    private readonly IFileHashService? _fileHashService;
    private readonly ILogger<FileVersionService>? _logger;
    /// <summary>
    /// Keyed by the full path of the version database, not the catalog root, so different spellings
    /// of one root share a single store; DeleteVersionStoreAsync removes entries by the same key.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, VersionStore> _stores =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per catalog root, the last known value of the on/off setting; filled on first read,
    /// overwritten by SetVersioningEnabledAsync and dropped by DeleteVersionStoreAsync.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _versioningEnabled =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per catalog root, the whole-file rules keyed by folder path relative to the root with '/'
    /// separators, the root itself being the empty string; true means keep whole copies there.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Dictionary<string, bool>> _fullFileRules =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both dependencies are optional, so the service can be built with neither; every use of them
    /// is null-guarded.
    /// </summary>
    public FileVersionService(IFileHashService? fileHashService = null, ILogger<FileVersionService>? logger = null)
    {
        _fileHashService = fileHashService;
        _logger = logger;
    }

    /// <summary>
    /// Raised synchronously, with empty arguments, after a setting is written, while the catalog
    /// access is still held.
    /// </summary>
    public event EventHandler? VersioningSettingsChanged;

    /// <summary>
    /// Blank input answers false without touching storage. A cached answer is returned without
    /// acquiring access; only a cache miss reads the catalog setting and stores it for later calls.
    /// </summary>
    public async Task<bool> IsVersioningEnabledAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            return false;
        }

        // The cache key is the resolved root, so any folder inside one catalog shares the same
        // cached answer.
        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        if (_versioningEnabled.TryGetValue(catalogRoot, out var cached))
        {
            return cached;
        }

        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            // The database path is resolved without asking for creation, unlike
            // SetVersioningEnabledAsync, so reading the setting does not create a catalog
            // database.
            var setting = await CatalogSettingsStore
                .GetVersioningEnabledAsync(CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot), ct)
                .ConfigureAwait(false);
            _versioningEnabled[catalogRoot] = setting;
            return setting;
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Writes the setting first, then updates the cache, then initializes the store when turning
    /// on, and only then notifies listeners, so a listener that reads back sees the new value and
    /// an existing store.
    /// </summary>
    public async Task SetVersioningEnabledAsync(string catalogFolderPath, bool enabled, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);

        // On enable this may initialize the store, so both the requested folder and the catalog
        // root must be available first.
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot, catalogFolderPath }, ct)
            .ConfigureAwait(false);
        try
        {
            // createIfMissing: true lets enabling versioning create the catalog database when it
            // does not exist yet.
            await CatalogSettingsStore
                .SetVersioningEnabledAsync(
                    CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot, createIfMissing: true),
                    enabled,
                    ct)
                .ConfigureAwait(false);
            _versioningEnabled[catalogRoot] = enabled;

            // Initialize the store right away so versions can be kept as soon as the setting is on.
            if (enabled)
            {
                await GetStore(catalogRoot).EnsureInitializedAsync(ct).ConfigureAwait(false);
            }

            VersioningSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Thin wrapper that drops the rule source and explicit flag from the full resolution.
    /// </summary>
    public async Task<bool> IsFullFileVersioningEnabledAsync(
        string folderPath,
        CancellationToken ct = default)
    {
        var resolution = await ResolveFullFileVersioningAsync(folderPath, ct).ConfigureAwait(false);
        return resolution.Enabled;
    }

    /// <summary>
    /// Blank input, a catalog with versioning off, or no matching rule all give
    /// FullFileVersionsResolution.Off; otherwise the nearest rule at or above the folder decides.
    /// </summary>
    public async Task<FullFileVersionsResolution> ResolveFullFileVersioningAsync(
        string folderPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return FullFileVersionsResolution.Off;
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(folderPath);

        // The parent switch gates everything below it, so a stale rule under the catalog cannot
        // turn capture on after that switch has been turned off.
        if (!await IsVersioningEnabledAsync(catalogRoot, ct).ConfigureAwait(false))
        {
            return FullFileVersionsResolution.Off;
        }

        // Rules come from the per-root cache when present, so a lookup usually costs no database
        // access.
        var rules = await GetFullFileRulesAsync(catalogRoot, ct).ConfigureAwait(false);
        return ResolveFullFileRule(rules, catalogRoot, folderPath);
    }

    /// <summary>
    /// enabled is tri-state: true or false store an explicit rule for this folder, null deletes the
    /// folder's rule so it inherits from its nearest ancestor again.
    /// </summary>
    public async Task SetFullFileVersioningAsync(
        string folderPath,
        bool? enabled,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(folderPath);

        // The rule is stored beside the catalog database, so both the catalog and the configured
        // folder must be intact before touching it.
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot, folderPath }, ct)
            .ConfigureAwait(false);
        try
        {
            var catalogDatabase = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot);
            // Rules need an existing catalog database; unlike SetVersioningEnabledAsync this path
            // never creates one, and throws instead.
            if (!StorageAvailabilityHelper.FileExistsSafe(catalogDatabase))
            {
                throw new InvalidOperationException(
                    "This folder is not part of a catalog, so it cannot keep versions.");
            }

            // For example, root C:\Cat and folder C:\Cat\Photos\2023 give the key
            // "full_file_versions:Photos/2023"; the root itself gives the bare prefix.
            var key = BuildFullFileRuleKey(catalogRoot, folderPath);
            if (enabled is null)
            {
                // Remove the row rather than writing "use the inherited value". The root's
                // initial value has no explicit row, so tri-state inheritance can always return
                // to that state without inventing a second inherited value.
                await CatalogSettingsStore.RemoveAsync(catalogDatabase, key, ct).ConfigureAwait(false);
            }
            else
            {
                // Stored as "1" or "0"; GetFullFileRulesAsync reads back only "1" as true.
                await CatalogSettingsStore
                    .SetAsync(catalogDatabase, key, enabled.Value ? "1" : "0", ct)
                    .ConfigureAwait(false);
            }

            // The whole rule set of the catalog is dropped rather than patched, so the next lookup
            // rereads every rule from the database.
            _fullFileRules.TryRemove(catalogRoot, out _);
            if (enabled == true)
            {
                // Turning a folder rule on also turns the catalog switch on, since
                // ResolveFullFileVersioningAsync ignores rules while that switch is off; turning a
                // rule off or clearing it leaves the switch as it is.
                await SetVersioningEnabledAsync(catalogRoot, true, ct).ConfigureAwait(false);
            }

            VersioningSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Unlike ResolveFullFileVersioningAsync, this does not consult the catalog on/off switch; it
    /// lists stored rules whatever that switch says. Read failures other than cancellation are
    /// logged and give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetFullFileVersionFoldersAsync(
        string catalogFolderPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            return Array.Empty<string>();
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        try
        {
            var rules = await GetFullFileRulesAsync(catalogRoot, ct).ConfigureAwait(false);

            // Resolve back to layout-tree paths. A rule is eligible only when its own stored value
            // is enabled; this deliberately includes nested override-false folders below an
            // enabled ancestor, so the layout tree can show that they stop versioning.
            var folders = new List<string>();
            // For example, key "Photos/2023" under root C:\Cat becomes C:\Cat\Photos\2023 on
            // Windows, and the empty key becomes the root itself; the list is sorted
            // case-insensitively.
            folders.AddRange(rules
                .Where(static rule => rule.Value)
                .Select(rule => rule.Key.Length == 0
                    ? catalogRoot
                    : Path.GetFullPath(Path.Combine(
                        catalogRoot,
                        rule.Key.Replace('/', Path.DirectorySeparatorChar))))
                .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase));
            return folders;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "Could not list the folders keeping whole copies under {CatalogFolderPath}",
                catalogFolderPath);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Answers which files directly in one folder have versions, as full paths; blank or unparsable
    /// input, and read failures other than cancellation, give an empty set.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetFilesWithVersionsAsync(
        string folderPath,
        CancellationToken ct = default)
    {
        IReadOnlySet<string> empty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return empty;
        }

        string fullFolderPath;
        try
        {
            // Normalizing first makes both the catalog root lookup and the relative folder
            // computed below start from the same absolute path.
            fullFolderPath = Path.GetFullPath(folderPath);
        }
        catch (Exception)
        {
            return empty;
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(fullFolderPath);

        // The catalog's side database is derived from its root, so acquiring that folder's
        // availability prevents reading a store being swapped underneath the query.
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            // The root folder becomes the empty string, matching how the store is queried for
            // files at the top of the catalog.
            var relativeFolder = NormalizeRuleFolder(catalogRoot, fullFolderPath);

            // The store records each path relative to the catalog root; each one is reported as
            // its file name inside the requested folder.
            var stored = await GetStore(catalogRoot)
                .GetPathsWithVersionsInFolderAsync(relativeFolder, ct)
                .ConfigureAwait(false);

            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var relativePath in stored)
            {
                // For example, stored "Photos/2023/pic.jpg" yields "pic.jpg", reported as the
                // requested folder plus that name; a path ending in '/' gives an empty name and is
                // skipped.
                var separatorIndex = relativePath.LastIndexOf('/');
                var fileName = separatorIndex < 0
                    ? relativePath
                    : relativePath[(separatorIndex + 1)..];
                if (fileName.Length > 0)
                {
                    result.Add(Path.Combine(fullFolderPath, fileName));
                }
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "Could not read which files in {FolderPath} have versions",
                folderPath);
            return empty;
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns null whenever no whole copy should be made: blank or rootless path, folder not
    /// covered by an enabled rule, unresolvable location, or a blob directory that cannot be
    /// prepared.
    /// </summary>
    public async Task<string?> ReserveFullFileVersionPathAsync(string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // Access is taken on the file's folder, not the catalog root; the root is acquired
        // separately inside the nested setting and rule reads.
        var folderPath = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return null;
        }

        var folderAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { folderPath }, ct)
            .ConfigureAwait(false);
        try
        {
            // A caller must decide up front whether this specific folder wants a full copy.
            if (!await IsFullFileVersioningEnabledAsync(folderPath, ct).ConfigureAwait(false))
            {
                return null;
            }

            if (!TryResolveLocation(filePath, out var catalogRoot, out _))
            {
                return null;
            }

            // The caller writes the copy here and then records it with RecordReservedVersionAsync.
            try
            {
                // The blob is named by a fresh GUID and keeps the source file's extension, with
                // ".bin" when it has none; this GUID is not the VersionId the record later gets.
                return CatalogStoragePathResolver.ResolveVersionBlobPath(
                    catalogRoot,
                    Guid.NewGuid().ToString("N"),
                    ResolveBlobExtension(filePath),
                    createDirectory: true);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(
                    ex,
                    "Could not reserve a full-file version path under {CatalogRoot}",
                    catalogRoot);
                return null;
            }
        }
        finally
        {
            if (folderAccess is not null)
            {
                await folderAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Second step of a reserved capture: turns a blob already written at a reserved path into a
    /// whole-file version row for the file.
    /// </summary>
    public async Task<FileVersionRecord?> RecordReservedVersionAsync(
        string filePath,
        string blobPath,
        FileVersionCaptureReason reason,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(blobPath);

        // A missing reserved blob at this point means the copy never completed.
        if (!StorageAvailabilityHelper.FileExistsSafe(blobPath))
        {
            return null;
        }

        // Location and catalog root come from the live file's path, not from the blob path, so the
        // row is filed under the file's relative path.
        if (!TryResolveLocation(filePath, out var catalogRoot, out var relativePath))
        {
            return null;
        }

        var folderAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            // Checked again here because the setting may have been turned off between reserving
            // the path and recording the copy.
            if (!await IsVersioningEnabledAsync(catalogRoot, ct).ConfigureAwait(false))
            {
                return null;
            }

            string? payloadHash = null;
            if (_fileHashService is not null)
            {
                // The hash is taken over the copy that was kept, so it describes the blob and not
                // the live file, which may have changed since.
                payloadHash = await _fileHashService.ComputeContentHashAsync(blobPath, ct).ConfigureAwait(false);
            }

            // OriginalSize and OriginalModifiedAtUtc are read from the live file now; either is
            // null when the file is gone or unreadable, which later makes IsUnchangedSince report
            // a change.
            var version = new FileVersionRecord
            {
                VersionId = Guid.NewGuid(),
                RelativePath = relativePath,
                Content = FileVersionContent.WholeFile,
                CaptureReason = reason,
                BlobPath = blobPath,
                BlobSize = TryGetLength(blobPath),
                ContentSha256 = payloadHash,
                OriginalSize = TryGetLength(filePath),
                OriginalModifiedAtUtc = TryGetLastWriteTimeUtc(filePath),
                CapturedAtUtc = DateTime.UtcNow,
                IsRetained = true
            };

            try
            {
                await GetStore(catalogRoot).InsertVersionAsync(version, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Without a row the blob would only be found again by the stray-blob pass, so it
                // is removed right away; cancellation is rethrown and skips this removal.
                TryDeleteFile(blobPath);
                _logger?.LogWarning(ex, "Could not record the full-file version of {FilePath}", filePath);
                return null;
            }

            return version;
        }
        finally
        {
            if (folderAccess is not null)
            {
                await folderAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Loads every setting whose key starts with the rule prefix once per catalog root and caches
    /// the result until a rule changes or the store is deleted.
    /// </summary>
    private async Task<Dictionary<string, bool>> GetFullFileRulesAsync(
        string catalogRoot,
        CancellationToken ct)
    {
        if (_fullFileRules.TryGetValue(catalogRoot, out var cached))
        {
            return cached;
        }

        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            var values = await CatalogSettingsStore
                .GetByPrefixAsync(
                    CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot),
                    FullFileVersionsKeyPrefix,
                    ct)
                .ConfigureAwait(false);

            var rules = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                // Strips the prefix, so "full_file_versions:Photos/2023" becomes the folder key
                // "Photos/2023", and the bare prefix becomes the empty root key.
                var folder = value.Key[FullFileVersionsKeyPrefix.Length..];
                // Any stored value other than exactly "1" reads as false, so an unexpected value
                // turns capture off rather than on.
                rules[folder] = string.Equals(value.Value, "1", StringComparison.Ordinal);
            }

            _fullFileRules[catalogRoot] = rules;
            return rules;
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Walks from the folder up to the root and stops at the first folder that has a rule. For
    /// example, with rules {"Photos": true} and folder "Photos/2023/Trips", the walk tries
    /// "Photos/2023/Trips", then "Photos/2023", then finds "Photos": Enabled is true, IsExplicit is
    /// false and RuleSourceFolder is "Photos". A nearer false rule stops the walk with everything
    /// off and no source.
    /// </summary>
    private static FullFileVersionsResolution ResolveFullFileRule(
        IReadOnlyDictionary<string, bool> rules,
        string catalogRoot,
        string folderPath)
    {
        if (rules.Count == 0)
        {
            return FullFileVersionsResolution.Off;
        }

        var normalizedFolder = NormalizeRuleFolder(catalogRoot, folderPath);
        var current = normalizedFolder;
        while (true)
        {
            // The lookup happens before the empty-string check, so a rule stored for the root
            // itself is still found on the last pass.
            if (rules.TryGetValue(current, out var enabled))
            {
                return new FullFileVersionsResolution
                {
                    Enabled = enabled,
                    IsExplicit = enabled && string.Equals(
                        current,
                        normalizedFolder,
                        StringComparison.OrdinalIgnoreCase),
                    RuleSourceFolder = enabled ? current : null
                };
            }

            if (current.Length == 0)
            {
                return FullFileVersionsResolution.Off;
            }

            var separator = current.LastIndexOf('/');
            // Drops the last segment: "Photos/2023" becomes "Photos", and "Photos" becomes "", the
            // root.
            current = separator < 0 ? string.Empty : current[..separator];
        }
    }

    private static string BuildFullFileRuleKey(string catalogRoot, string folderPath)
        => FullFileVersionsKeyPrefix + NormalizeRuleFolder(catalogRoot, folderPath);

    /// <summary>
    /// Gives a folder's path relative to the root with '/' separators and no leading or trailing
    /// slash: C:\Cat\A\B under C:\Cat gives "A/B", the root itself gives "" instead of ".", and any
    /// failure also gives "", which callers treat as the root.
    /// </summary>
    private static string NormalizeRuleFolder(string catalogRoot, string folderPath)
    {
        try
        {
            var relative = Path.GetRelativePath(catalogRoot, Path.GetFullPath(folderPath))
                .Trim()
                .Replace('\\', '/')
                .Trim('/');
            return relative == "." ? string.Empty : relative;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Records one version of a file, or reuses the latest kept one when nothing has changed.
    /// Returns null when the file is missing, outside any catalog, versioning is off, or the copy
    /// or row could not be written; cancellation always propagates.
    /// </summary>
    public async Task<FileVersionRecord?> CaptureVersionAsync(FileVersionCaptureRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SourceFilePath);

        // Without the source file there is nothing to keep.
        if (!StorageAvailabilityHelper.FileExistsSafe(request.SourceFilePath))
        {
            return null;
        }

        if (!TryResolveLocation(request.SourceFilePath, out var catalogRoot, out var relativePath))
        {
            return null;
        }

        // Held through the decision, the copy, and the row INSERT: this is a multi-step write
        // against the catalog side DB, and a drive letter's reuse mid-sequence must not swap
        // that DB file underneath us.
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            if (!await IsVersioningEnabledAsync(catalogRoot, ct).ConfigureAwait(false))
            {
                return null;
            }

            var sourceInfo = new FileInfo(request.SourceFilePath);
            // When extracted bytes are supplied, the hash is lowercase hex SHA-256 of exactly
            // those bytes and is used both for the unchanged check and as the stored content hash.
            var payloadHash = request.Payload is { } payload
                ? Convert.ToHexString(SHA256.HashData(payload.Span)).ToLowerInvariant()
                : null;

            // Unless a new capture is forced, an unchanged file reuses its latest kept version.
            if (request.ForceRecapture == false)
            {
                // Only the latest retained version of the same content kind is compared, so a
                // metadata-block version never makes a whole-file capture look unchanged.
                var existing = await GetStore(catalogRoot)
                    .GetLatestRetainedVersionAsync(relativePath, request.Content, ct)
                    .ConfigureAwait(false);

                if (existing is not null && IsUnchangedSince(existing, sourceInfo, payloadHash))
                {
                    return existing;
                }
            }

            // The payload check runs only after the unchanged check, so a forced or changed
            // metadata capture without bytes throws here instead of returning null.
            var requiresExtractedBytes = request.Content == FileVersionContent.MetadataBlocks;
            if (requiresExtractedBytes && request.Payload is null)
            {
                throw new InvalidOperationException(
                    "A metadata-block version needs the extracted bytes to keep.");
            }

            var versionId = Guid.NewGuid();

            // Payloads up to the inline limit are held in the row itself; larger payloads and
            // whole files are written to the version store as a blob on disk.
            var inlineBytes = request.Payload is { } payloadData && payloadData.Length <= MaxInlineVersionBytes
                ? payloadData.ToArray()
                : null;

            string? blobPath = null;
            if (inlineBytes is null)
            {
                // Metadata blobs get their own extension so they are not mistaken for a copy of
                // the file; whole-file blobs keep the source extension, or ".bin" when it has
                // none.
                var blobExtension = request.Content == FileVersionContent.MetadataBlocks
                    ? MetadataBlobExtension
                    : ResolveBlobExtension(request.SourceFilePath);
                try
                {
                    // The blob is named by the version's own identifier, so row and blob can be
                    // matched by name.
                    blobPath = CatalogStoragePathResolver.ResolveVersionBlobPath(catalogRoot, versionId.ToString("N"), blobExtension, createDirectory: true);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(
                        ex,
                        "Could not prepare a version blob directory under {CatalogRoot}",
                        catalogRoot);
                    return null;
                }

                try
                {
                    if (request.Payload is { } payloadToWrite)
                    {
                        // Extracted bytes over the inline limit are written as they are; otherwise
                        // the source file itself is streamed into the blob.
                        await File.WriteAllBytesAsync(blobPath, payloadToWrite.ToArray(), ct).ConfigureAwait(false);
                    }
                    else
                    {
                        await CopyFileAsync(request.SourceFilePath, blobPath, ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // A partly written blob is removed before deciding whether to rethrow, so
                    // cancellation also leaves no partial copy behind.
                    TryDeleteFile(blobPath);

                    if (ex is OperationCanceledException)
                    {
                        throw;
                    }

                    _logger?.LogWarning(ex, "Could not keep a version of {FilePath}", request.SourceFilePath);
                    return null;
                }
            }

            // Size and hash describe exactly the bytes that were kept.
            var blobSize = inlineBytes is null
                ? TryGetLength(blobPath!)
                : inlineBytes.Length;

            // A payload hash always wins; without one, a hash is computed over the blob only when
            // a hash service exists, so whole-file captures without that service store no hash.
            var contentHash = payloadHash
                ?? (_fileHashService is null || blobPath is null
                    ? null
                    : await _fileHashService.ComputeContentHashAsync(blobPath, ct).ConfigureAwait(false));

            var version = new FileVersionRecord
            {
                VersionId = versionId,
                RelativePath = relativePath,
                Content = request.Content,
                CaptureReason = request.CaptureReason,
                BlobPath = blobPath,
                InlineContent = inlineBytes,
                BlobSize = blobSize,
                ContentSha256 = contentHash,
                OriginalSize = TryGetLength(request.SourceFilePath),
                OriginalModifiedAtUtc = TryGetLastWriteTimeUtc(request.SourceFilePath),
                CapturedAtUtc = DateTime.UtcNow,
                IsRetained = true,
            };

            try
            {
                await GetStore(catalogRoot).InsertVersionAsync(version, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The row is the source of truth: a copy with no row tracking it is debris.
                if (blobPath is not null)
                {
                    TryDeleteFile(blobPath);
                }

                _logger?.LogWarning(ex, "Could not record the version of {FilePath}", request.SourceFilePath);
                return null;
            }

            return version;
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Adds a row saying a version of the file could not be kept, with no content, not retained,
    /// and the given reason as its release reason. Does nothing when the file is outside any
    /// catalog or versioning is off; insert errors propagate to the caller.
    /// </summary>
    public async Task RecordVersionUnavailableAsync(
        string filePath,
        FileVersionContent content,
        string reason,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        if (!TryResolveLocation(filePath, out var catalogRoot, out var relativePath))
        {
            return;
        }

        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            if (!await IsVersioningEnabledAsync(catalogRoot, ct).ConfigureAwait(false))
            {
                return;
            }

            var version = new FileVersionRecord
            {
                VersionId = Guid.NewGuid(),
                RelativePath = relativePath,
                Content = content,
                CaptureReason = FileVersionCaptureReason.UnavailableOriginal,
                CapturedAtUtc = DateTime.UtcNow,
                IsRetained = false,
                ReleaseReason = reason
            };

            await GetStore(catalogRoot).InsertVersionAsync(version, ct).ConfigureAwait(false);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Every version row for the file, retained or not, in whatever order the store returns them;
    /// an unresolvable path gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<FileVersionRecord>> GetVersionsAsync(string filePath, CancellationToken ct = default)
    {
        if (!TryResolveLocation(filePath, out var catalogRoot, out var relativePath))
        {
            return Array.Empty<FileVersionRecord>();
        }

        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            return await GetStore(catalogRoot).GetVersionsAsync(relativePath, ct).ConfigureAwait(false);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Only retained versions are considered; a null content kind leaves the choice of kind to the
    /// store.
    /// </summary>
    public async Task<FileVersionRecord?> GetLatestVersionAsync(
        string filePath,
        FileVersionContent? content = null,
        CancellationToken ct = default)
    {
        if (!TryResolveLocation(filePath, out var catalogRoot, out var relativePath))
        {
            return null;
        }

        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            return await GetStore(catalogRoot).GetLatestRetainedVersionAsync(relativePath, content, ct).ConfigureAwait(false);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Works from the record alone and acquires no catalog access: inline bytes are returned as
    /// they are, otherwise the blob is read whole into memory.
    /// </summary>
    public async Task<byte[]?> ReadVersionContentAsync(FileVersionRecord version, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(version);

        if (version.InlineContent is not null)
        {
            return version.InlineContent;
        }

        // A record with neither inline bytes nor a readable blob path, such as one from
        // RecordVersionUnavailableAsync, yields null.
        if (string.IsNullOrWhiteSpace(version.BlobPath) ||
            !StorageAvailabilityHelper.FileExistsSafe(version.BlobPath))
        {
            return null;
        }

        try
        {
            return await File.ReadAllBytesAsync(version.BlobPath, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not read the version blob at {BlobPath}", version.BlobPath);
            return null;
        }
    }

    /// <summary>
    /// Deletes the whole version store of a catalog, database and blob directory, and returns the
    /// bytes they occupied, measured before deletion. Removals are best effort and do not throw on
    /// a locked file.
    /// </summary>
    public async Task<long> DeleteVersionStoreAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);

        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            // Resolved without creation, so deleting a store that never existed does not create
            // its folders first.
            var databasePath = Path.GetFullPath(
                CatalogStoragePathResolver.ResolveVersionDatabasePath(catalogRoot, createIfMissing: false));
            var versionsDirectory = CatalogStoragePathResolver.ResolveVersionsDirectory(catalogRoot, createIfMissing: false);

            // A dead connection pins its file on Windows, which would leave the delete below
            // half-finished with nothing left holding the store open to retry it.
            _stores.TryRemove(databasePath, out _);

            // A cached whole-file capture decision must not survive the version store it describes.
            _fullFileRules.TryRemove(catalogRoot, out _);
            // Dropping the cached on/off value makes the next check reread the catalog setting
            // rather than trust the value from before deletion.
            _versioningEnabled.TryRemove(catalogRoot, out _);

            var freed = MeasureDirectory(versionsDirectory) + MeasureFile(databasePath);

            // WAL and shm are removed too: leaving either behind would let SQLite replay a
            // journal against a database that describes versions whose blobs are gone.
            SqliteConnection.ClearAllPools();

            TryDeleteDirectory(versionsDirectory);

            foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
            {
                // The empty suffix deletes the database file itself, then its -wal and -shm
                // companions.
                TryDeleteFile(databasePath + suffix);
            }

            await Task.CompletedTask.ConfigureAwait(false);

            return freed;
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Total size of every file under the directory, recursively; a missing directory or any
    /// enumeration error gives 0.
    /// </summary>
    internal static long MeasureDirectory(string directoryPath)
    {
        try
        {
            return Directory.Exists(directoryPath)
                ? new DirectoryInfo(directoryPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
                : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static long MeasureFile(string filePath)
        => TryGetLength(filePath) ?? 0;

    /// <summary>
    /// Recursive delete of the whole blob directory; a missing directory is skipped.
    /// </summary>
    private static void TryDeleteDirectory(string directoryPath)
    {
        try
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive: true);
            }
        }
        catch (Exception)
        {
            // Best effort: leftover blobs are removed by a later stray-blob pass.
        }
    }

    /// <summary>
    /// Blank input gives an empty usage object; otherwise the store computes the usage.
    /// </summary>
    public async Task<FileVersionStoreUsage> GetUsageAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            return new FileVersionStoreUsage();
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            return await GetStore(catalogRoot).GetUsageAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Relative paths, as the store keeps them, of files that still have retained versions.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPathsWithRetainedVersionsAsync(
        string catalogFolderPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            return Array.Empty<string>();
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            return await GetStore(catalogRoot).GetRetainedPathsAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Blob paths that rows still refer to; RemoveStrayVersionBlobsAsync compares files on disk
    /// against this set by full path.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetReferencedBlobPathsAsync(string catalogFolderPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            return await GetStore(catalogRoot).GetReferencedBlobPathsAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Marks every retained version of a file as released with a fixed orphan reason, for a file
    /// given by catalog folder and relative path rather than by full path.
    /// </summary>
    public async Task<FileVersionReleaseResult> ReleaseVersionsForMissingFileAsync(
        string catalogFolderPath,
        string relativePath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath) || string.IsNullOrWhiteSpace(relativePath))
        {
            // Blank input gives a zero result without acquiring access.
            return new FileVersionReleaseResult { Released = 0, BytesReclaimed = 0 };
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            var store = GetStore(catalogRoot);
            var released = 0;
            long bytes = 0;

            var versions = await store.GetVersionsAsync(relativePath, ct).ConfigureAwait(false);
            foreach (var version in versions)
            {
                ct.ThrowIfCancellationRequested();
                if (!version.IsRetained)
                {
                    continue;
                }

                // The size is taken before release and counted only when the store reports the
                // release happened; a version with neither blob size nor inline bytes counts as 0.
                var size = version.BlobSize ?? version.InlineContent?.Length ?? 0;

                if (await store.ReleaseVersionAsync(
                        version.VersionId,
                        "orphaned: the file is no longer in the catalog",
                        ct).ConfigureAwait(false))
                {
                    released++;
                    bytes += size;
                }
            }

            return new FileVersionReleaseResult { Released = released, BytesReclaimed = bytes };
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Deletes files under the catalog's version directory that no row refers to, plus any the
    /// caller lists in alsoReferenced, and returns how many files were removed and their total
    /// size.
    /// </summary>
    public async Task<FileVersionReleaseResult> RemoveStrayVersionBlobsAsync(
        string catalogFolderPath,
        IReadOnlySet<string>? alsoReferenced = null,
        CancellationToken ct = default)
    {
        var none = new FileVersionReleaseResult { Released = 0, BytesReclaimed = 0 };
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            return none;
        }

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);

        // Which blobs are wanted is decided against the database, so both belong to the same
        // availability question: deciding against a database that is mid-swap would let a drive
        // letter's reuse delete a completed version's proof.
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            var versionsDirectory = CatalogStoragePathResolver.ResolveVersionsDirectory(catalogRoot, createIfMissing: false);
            // A catalog without a version directory has nothing to clean, and nothing is created.
            if (!Directory.Exists(versionsDirectory))
            {
                return none;
            }

            // A store or directory that cannot be read is logged here and nothing is removed.
            IReadOnlySet<string> referenced;
            IEnumerable<string> blobPaths;
            try
            {
                referenced = await GetStore(catalogRoot).GetReferencedBlobPathsAsync(ct).ConfigureAwait(false);
                // The listing is materialized inside the try, so errors while enumerating the
                // directory are caught and logged like a store read failure.
                blobPaths = Directory.EnumerateFiles(versionsDirectory, "*", SearchOption.AllDirectories).ToList();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not look for stray version blobs under {CatalogRoot}", catalogRoot);
                return none;
            }

            var removed = 0;
            long bytesRemoved = 0;

            foreach (var blobPath in blobPaths)
            {
                ct.ThrowIfCancellationRequested();

                long length;
                string fullPath;
                try
                {
                    fullPath = Path.GetFullPath(blobPath);
                    // A file that vanished or cannot be measured since the listing is skipped
                    // rather than deleted.
                    length = new FileInfo(blobPath).Length;
                }
                catch (Exception)
                {
                    continue;
                }

                // Blob paths are compared in full-path form, so the referenced set must hold full
                // paths for a kept blob to match.
                if (referenced.Contains(fullPath))
                {
                    continue;
                }

                // Blobs the caller still needs are kept even though no row references them yet.
                if (alsoReferenced is not null && alsoReferenced.Contains(fullPath))
                {
                    continue;
                }

                // A file counts as removed only when TryDeleteBlob succeeds; files locked now stay
                // for a later pass.
                if (TryDeleteBlob(blobPath))
                {
                    removed++;
                    bytesRemoved += length;
                }
            }

            if (removed > 0)
            {
                _logger?.LogInformation(
                    "[VERSIONS] Removed {Count} stray blob(s) under {CatalogRoot}, {Bytes} bytes",
                    removed,
                    catalogRoot,
                    bytesRemoved);
            }

            return new FileVersionReleaseResult { Released = removed, BytesReclaimed = bytesRemoved };
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Makes a file's history follow it after a move or rename and returns how many versions moved;
    /// 0 also covers unresolvable paths, an unchanged location, and any failure, which is logged.
    /// </summary>
    public async Task<int> RelocateVersionsAsync(string fromFilePath, string toFilePath, CancellationToken ct = default)
    {
        if (!TryResolveLocation(fromFilePath, out var fromRoot, out var fromRelative) ||
            !TryResolveLocation(toFilePath, out var toRoot, out var toRelative))
        {
            return 0;
        }

        // Same catalog and same relative path, compared case-insensitively, means nothing to move.
        if (IsSameCatalog(fromRoot, toRoot) && string.Equals(fromRelative, toRelative, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // Both roots are held together for the whole transfer; when they are the same catalog the
        // list just names it twice.
        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { fromRoot, toRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            if (IsSameCatalog(fromRoot, toRoot))
            {
                return await RenameWithinCatalogAsync(fromRoot, fromRelative, toRelative, ct).ConfigureAwait(false);
            }

            return await MoveBetweenCatalogsAsync(fromRoot, fromRelative, toRoot, toRelative, toFilePath, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not move version history from {FromPath} to {ToPath}", fromFilePath, toFilePath);
            return 0;
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Whether a blob lives inside its own catalog's version store, which is the only place this
    /// application writes them and the only place its retention is relative to.
    /// </summary>
    /// <remarks>
    /// Under the current model a version's blob always lives under its own catalog's store, so
    /// this is never false for data this application wrote. It is kept as the guard that stops
    /// any stray value that resolves to an outside path from being followed and deleted.
    /// </remarks>
    private static bool IsInsideVersionStore(string catalogRoot, string blobPath)
    {
        try
        {
            var storeRoot = FolderPaths.Normalize(CatalogStoragePathResolver.ResolveVersionsDirectory(catalogRoot));
            var candidate = FolderPaths.Full(blobPath);

            // A link anywhere downstream can never be proven to point back inside the store, so
            // it is treated as outside rather than being followed to wherever it lands.
            if (!candidate.StartsWith(storeRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return false;
            }

            if (new FileInfo(blobPath).ResolveLinkTarget(returnFinalTarget: false) is not null)
            {
                return false;
            }

            // Walks upward while the folder path is at least as long as the store root, so the
            // store root itself is also checked for being a link.
            for (DirectoryInfo? directory = new DirectoryInfo(Path.GetDirectoryName(blobPath)!);
                directory is not null && directory.FullName.Length >= storeRoot.Length;
                directory = directory.Parent)
            {
                if (directory.ResolveLinkTarget(returnFinalTarget: false) is not null)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception)
        {
            // Any failure, such as an unreadable path, counts as outside, so the caller leaves the
            // history untouched.
            return false;
        }
    }

    /// <summary>
    /// Moves the history of a file renamed within one catalog to its new relative path.
    /// </summary>
    private async Task<int> RenameWithinCatalogAsync(
        string catalogRoot, string fromRelative, string toRelative, CancellationToken ct)
    {
        // A rename within one catalog only rewrites rows; blob files stay where they are, since
        // their names do not depend on the relative path.
        var moved = await GetStore(catalogRoot).RenamePathAsync(fromRelative, toRelative, ct).ConfigureAwait(false);
        if (moved > 0)
        {
            _logger?.LogInformation(
                "[VERSIONS] {Count} version(s) followed {From} to {To}",
                moved,
                fromRelative,
                toRelative);
        }

        return moved;
    }

    /// <summary>
    /// Moves the history of a file that went to another catalog: the blobs are copied into the
    /// destination store and the rows inserted there under the new relative path. Only when
    /// every row and blob has been copied are the rows and blobs removed from the source
    /// catalog, so the same history never ends up lost in both places.
    /// </summary>
    /// <returns>
    /// The number of entries moved, or 0 when the move was abandoned.
    /// </returns>
    private async Task<int> MoveBetweenCatalogsAsync(
        string fromRoot,
        string fromRelative,
        string toRoot,
        string toRelative,
        string toFilePath,
        CancellationToken ct)
    {
        var source = GetStore(fromRoot);
        var versions = await source.GetVersionsAsync(fromRelative, ct).ConfigureAwait(false);
        if (versions.Count == 0)
        {
            return 0;
        }

        // The destination store is created or fetched only once there is something to move.
        var destination = GetStore(toRoot);

        // Versions whose blobs lie outside the source store are not this catalog's to move, so
        // the whole history stays where it is.
        var stale = versions
            .Where(version => !string.IsNullOrWhiteSpace(version.BlobPath) && !IsInsideVersionStore(fromRoot, version.BlobPath!))
            .ToList();
        if (stale.Count > 0)
        {
            _logger?.LogWarning(
                "[VERSIONS] The history of {FromRelative} was left where it is: {Count} of its {Total} version(s) point at blobs outside {FromRoot}, which this catalog does not own. Nothing was changed.",
                fromRelative,
                stale.Count,
                versions.Count,
                fromRoot);
            return 0;
        }

        // Nothing is written to the destination until the whole history is shown to be absent
        // from it: a merge is not something this transfer can decide.
        var existing = await destination
            .GetExistingVersionIdsAsync(versions.Select(version => version.VersionId).ToList(), ct)
            .ConfigureAwait(false);
        if (existing.Count > 0)
        {
            _logger?.LogWarning(
                "[VERSIONS] The history of {FromRelative} was left where it is: {Count} of its {Total} version(s) already exist in {ToRoot} under the same identifiers, and merging them is not something this transfer can decide. Nothing was changed in either catalog.",
                fromRelative,
                existing.Count,
                versions.Count,
                toRoot);
            return 0;
        }

        var copiedBlobs = new List<string>();
        var insertedVersions = new List<Guid>();
        try
        {
            // Rows are copied in the order the store returned them; each copy keeps its VersionId
            // and only changes RelativePath and BlobPath.
            foreach (var version in versions)
            {
                ct.ThrowIfCancellationRequested();

                var blobPath = version.BlobPath;
                // Blobs are checked with File.Exists at copy time, so one deleted since the stale
                // check turns its row into one with no blob rather than failing the move.
                if (!string.IsNullOrWhiteSpace(blobPath) && File.Exists(blobPath))
                {
                    var newBlob = CatalogStoragePathResolver.ResolveVersionBlobPath(
                        toRoot,
                        version.VersionId.ToString("N"),
                        Path.GetExtension(blobPath),
                        createDirectory: true);
                    // overwrite: false makes an existing file at the destination name throw, which
                    // sends the transfer into the undo path instead of replacing another version's
                    // blob.
                    File.Copy(blobPath, newBlob, overwrite: false);
                    copiedBlobs.Add(newBlob);
                    blobPath = newBlob;
                }
                else if (!string.IsNullOrWhiteSpace(blobPath))
                {
                    // The recorded blob is already gone; keep the row rather than the blob.
                    blobPath = null;
                }

                await destination
                    .InsertVersionAsync(version with { RelativePath = toRelative, BlobPath = blobPath }, ct)
                    .ConfigureAwait(false);
                insertedVersions.Add(version.VersionId);
            }
        }
        catch (Exception)
        {
            // Undone even when this request is itself being cancelled: the caller's token may
            // already be cancelled here, so the undo gets its own short deadline instead.
            using var cleanup = new CancellationTokenSource(CleanupDeadline);
            try
            {
                await destination.DeleteVersionsAsync(insertedVersions, cleanup.Token).ConfigureAwait(false);
                foreach (var blob in copiedBlobs)
                {
                    TryDeleteBlob(blob);
                }
            }
            catch (Exception cleanupEx)
            {
                _logger?.LogWarning(
                    cleanupEx,
                    "[VERSIONS] Could not undo a failed transfer into {ToRoot}; {Count} row(s) and their blobs remain.",
                    toRoot,
                    insertedVersions.Count);
            }

            // After the undo attempt the original exception is rethrown; RelocateVersionsAsync
            // then logs it and reports 0.
            throw;
        }

        // Reached only when every row was inserted, so insertedVersions holds all version
        // identifiers; source rows go first, then source blobs, so a failure here leaves a
        // duplicate history, not a lost one.
        await source.DeleteVersionsAsync(insertedVersions, ct).ConfigureAwait(false);
        foreach (var version in versions)
        {
            if (!string.IsNullOrWhiteSpace(version.BlobPath))
            {
                TryDeleteBlob(version.BlobPath);
            }
        }

        _logger?.LogInformation(
            "[VERSIONS] {Count} version(s) moved with {FilePath} from {FromRoot} to {ToRoot}",
            versions.Count,
            toFilePath,
            fromRoot,
            toRoot);

        return versions.Count;
    }

    /// <summary>
    /// Deletes a file's whole history, blobs and rows alike, and returns the bytes freed; an
    /// unresolvable path, no versions, or any failure gives 0, the failure being logged.
    /// </summary>
    public async Task<long> ReleaseVersionsForFileAsync(string filePath, CancellationToken ct = default)
    {
        if (!TryResolveLocation(filePath, out var catalogRoot, out var relativePath))
        {
            return 0;
        }

        var catalogAccess = await CatalogWorkAccess
            .AcquireFoldersAsync(new[] { catalogRoot }, ct)
            .ConfigureAwait(false);
        try
        {
            var store = GetStore(catalogRoot);
            var versions = await store.GetVersionsAsync(relativePath, ct).ConfigureAwait(false);
            if (versions.Count == 0)
            {
                return 0;
            }

            long freed = 0;
            foreach (var version in versions)
            {
                // A blob counts toward the total only when it was actually deleted, using the
                // recorded blob size; otherwise inline bytes count by length, so a row with a
                // missing blob adds nothing.
                if (!string.IsNullOrWhiteSpace(version.BlobPath) && TryDeleteBlob(version.BlobPath))
                {
                    freed += version.BlobSize ?? 0;
                }
                else if (version.InlineContent is not null)
                {
                    freed += version.InlineContent.Length;
                }
            }

            // Rows are deleted after the blob pass whether or not every blob could be removed;
            // leftover blobs become strays for RemoveStrayVersionBlobsAsync.
            await store.DeletePathAsync(relativePath, ct).ConfigureAwait(false);
            _logger?.LogInformation(
                "[VERSIONS] Released {Count} version(s) of {FilePath}, {Bytes} bytes",
                versions.Count,
                filePath,
                freed);
            return freed;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not release the version history of {FilePath}", filePath);
            return 0;
        }
        finally
        {
            if (catalogAccess is not null)
            {
                await catalogAccess.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns true only when an existing file was deleted; blank paths, missing files and delete
    /// errors give false.
    /// </summary>
    private bool TryDeleteBlob(string blobPath)
    {
        if (string.IsNullOrWhiteSpace(blobPath))
        {
            return false;
        }

        try
        {
            if (!File.Exists(blobPath))
            {
                return false;
            }

            File.Delete(blobPath);
            return true;
        }
        catch (Exception ex)
        {
            // A blob that cannot be removed now is left for a later stray-blob pass.
            _logger?.LogDebug(ex, "Could not remove the version blob at {BlobPath}", blobPath);
            return false;
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively, so C:\Cat and c:\cat\ count as the same catalog.
    /// </summary>
    private static bool IsSameCatalog(string first, string second)
        => string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One cached store per version database, so concurrent work against one catalog root
    /// shares it rather than opening independent copies.
    /// </summary>
    private VersionStore GetStore(string catalogRoot)
    {
        var databasePath = Path.GetFullPath(CatalogStoragePathResolver.ResolveVersionDatabasePath(catalogRoot));

        // GetOrAdd may run the factory more than once under a race, but only one store is kept per
        // database path.
        return _stores.GetOrAdd(databasePath, path => new VersionStore(path));
    }

    /// <summary>
    /// Splits a file path into its catalog root, resolved from the file's folder, and its path
    /// relative to that root with '/' separators; C:\Cat\A\b.txt under root C:\Cat gives "A/b.txt".
    /// Fails on blank input, a path with no folder, an empty relative path, or any path error.
    /// </summary>
    private static bool TryResolveLocation(string filePath, out string catalogRoot, out string relativePath)
    {
        catalogRoot = string.Empty;
        relativePath = string.Empty;

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(filePath);
            var fileFolder = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(fileFolder))
            {
                return false;
            }

            catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(fileFolder);
            relativePath = Path.GetRelativePath(catalogRoot, fullPath).Trim().Replace('\\', '/');
            return !string.IsNullOrWhiteSpace(relativePath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// With a payload hash, equality is a case-insensitive comparison with the stored hash.
    /// Otherwise size must match exactly and write times must lie within the tolerance either way:
    /// stored 10:00:00 against live 10:00:01.5 differs by 1.5 seconds, so the file counts as
    /// unchanged. A stored version without a write time always counts as changed.
    /// </summary>
    private static bool IsUnchangedSince(FileVersionRecord existing, FileInfo sourceInfo, string? payloadHash)
    {
        if (payloadHash is not null)
        {
            return string.Equals(existing.ContentSha256, payloadHash, StringComparison.OrdinalIgnoreCase);
        }

        return existing.OriginalSize == sourceInfo.Length
               && existing.OriginalModifiedAtUtc is not null
               && (existing.OriginalModifiedAtUtc.Value - sourceInfo.LastWriteTimeUtc).Duration() <= ModifiedTimeTolerance;
    }

    private static async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken ct)
    {
        // Shares read, write and delete with other processes, so a file another program still has
        // open can be copied.
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 81920,
            useAsync: true);
        // FileMode.Create truncates any existing file at the blob path, and FileShare.None keeps
        // others out while the copy is written.
        await using var destination = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true);
        await source.CopyToAsync(destination, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// "photo.jpg" gives ".jpg"; "README" gives ".bin", so every blob has an extension.
    /// </summary>
    private static string ResolveBlobExtension(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return string.IsNullOrWhiteSpace(extension) ? ".bin" : extension;
    }

    /// <summary>
    /// Null, not 0, for a missing or unreadable file, so callers can tell unknown size from an
    /// empty file.
    /// </summary>
    private static long? TryGetLength(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Null for a missing or unreadable file; a null stored time later makes IsUnchangedSince
    /// report a change.
    /// </summary>
    private static DateTime? TryGetLastWriteTimeUtc(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.LastWriteTimeUtc : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Like TryDeleteBlob but silent and without a result, for cleanup paths where the outcome does
    /// not change what the caller returns.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best effort: a blob that cannot be removed now will be reclaimed by a later cleanup pass.
        }
    }
}

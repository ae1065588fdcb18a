/*
 * Builds folder-tree nodes on demand. LoadRootsAsync returns one node per enumerated volume,
 * followed by a virtual network group. GetChildrenAsync routes by path: the group path lists saved
 * hosts, a bare \\host path lists that host's saved shares, and any other path reads visible
 * subfolders and archive files from disk. The manual network resource list lives in the navigation
 * state service. Adding and removing entries do their read-modify-save under one semaphore and
 * raise NetworkDiscoveryUpdated only when the saved list changed. A node that can expand gets a
 * single placeholder child until its real children are fetched.
 */
using SytaRio.Core.Comparers;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Builds the folder tree: the mounted volumes as roots, then a virtual "Network" group holding
/// the network shares the user added by hand (grouped by host). Below a root, children are the
/// visible subfolders and archives in natural name order; a folder that has subfolders or archives carries a
/// placeholder child so the tree shows it as expandable before it is loaded.
/// </summary>
public sealed class FolderTreeService : IFolderTreeService
{
    /// <summary>The path of the virtual network group node.</summary>
    internal const string NetworkGroupPath = @"\\";
    internal const string NetworkGroupName = "Network";
    /// <summary>
    /// Name of the dummy child added by AddPlaceholder; that child carries an empty FullPath.
    /// </summary>
    private const string PlaceholderName = "__placeholder__";

    private readonly INavigationStateService _navigationStateService;
    private readonly IMediaVolumeEnumerator _mediaVolumeEnumerator;
    /// <summary>
    /// Guards the load-modify-save of the manual resource list for both add and remove; with a
    /// count of one, a second caller waits until the first has saved, so neither edit overwrites
    /// the other.
    /// </summary>
    private readonly SemaphoreSlim _resourceGate = new(1, 1);

    public FolderTreeService(INavigationStateService navigationStateService, IMediaVolumeEnumerator mediaVolumeEnumerator)
    {
        _navigationStateService = navigationStateService ?? throw new ArgumentNullException(nameof(navigationStateService));
        _mediaVolumeEnumerator = mediaVolumeEnumerator ?? throw new ArgumentNullException(nameof(mediaVolumeEnumerator));
    }

    /// <summary>
    /// Raised only after a save that changed the list, and after the gate is released, so a handler
    /// that calls add or remove again does not wait on the gate.
    /// </summary>
    public event EventHandler? NetworkDiscoveryUpdated;

    /// <summary>The volumes, then the network group.</summary>
    public Task<IReadOnlyList<FolderNode>> LoadRootsAsync(CancellationToken ct = default)
    {
        // The volume scan and directory probes run on the thread pool; cancellation is checked
        // once per volume and surfaces as an OperationCanceledException, not as a shorter list.
        return Task.Run<IReadOnlyList<FolderNode>>(() =>
        {
            var roots = new List<FolderNode>();
            foreach (var volume in _mediaVolumeEnumerator.EnumerateVolumes())
            {
                ct.ThrowIfCancellationRequested();
                // The label becomes the display name when it is not blank; otherwise the path is
                // shown. A volume whose path is not an existing directory is still listed but is
                // flagged unavailable.
                var node = new FolderNode
                {
                    FullPath = volume.Path,
                    Name = string.IsNullOrWhiteSpace(volume.Label) ? volume.Path : volume.Label,
                    MediaKind = volume.Kind,
                    IsUnavailable = !Directory.Exists(volume.Path),
                };
                // HasSubfolders returns false on access errors, so an unreadable volume gets no
                // placeholder and shows as a leaf.
                if (HasSubfolders(volume.Path))
                    AddPlaceholder(node);
                roots.Add(node);
            }

            // The network group is always added last and always gets a placeholder, even with no
            // saved resources, because its hosts are read only when it is expanded.
            var network = new FolderNode { FullPath = NetworkGroupPath, Name = NetworkGroupName, IsVirtualGroup = true };
            AddPlaceholder(network);
            roots.Add(network);
            return roots;
        }, ct);
    }

    /// <summary>The children the tree shows under a node, placeholders included.</summary>
    public Task<IReadOnlyList<FolderNode>> GetTreeChildrenAsync(string folderPath, CancellationToken ct = default)
        => GetChildrenAsync(folderPath, ct);

    public async Task<IReadOnlyList<FolderNode>> GetChildrenAsync(string folderPath, CancellationToken ct = default)
    {
        // Placeholder nodes have an empty FullPath, so expanding one lands here and yields no
        // children.
        if (string.IsNullOrWhiteSpace(folderPath))
            return Array.Empty<FolderNode>();

        // The group path is matched before the host test. A bare host such as \\nas has no
        // backslash after its leading pair and lists saved shares. \\nas\photos, like any local
        // path, is read from disk.
        if (string.Equals(folderPath, NetworkGroupPath, StringComparison.Ordinal))
            return await GetNetworkHostsAsync(ct).ConfigureAwait(false);

        if (IsUncHost(folderPath))
            return await GetManualSharesAsync(folderPath, ct).ConfigureAwait(false);

        return await Task.Run(() => ListSubfolders(folderPath, ct), ct).ConfigureAwait(false);
    }

    public async Task EnsureManualNetworkResourceAsync(string path, CancellationToken ct = default)
    {
        // Accepts host-only and share paths alike. For example, " //nas/photos/ " becomes
        // \\nas\photos. Anything that does not normalize to a \\ path throws ArgumentException.
        var normalized = NormalizeResource(path);
        if (normalized is null)
            throw new ArgumentException($"'{path}' is not a network path.", nameof(path));

        bool added;
        await _resourceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var resources = (await _navigationStateService.GetManualNetworkResourcesAsync(ct).ConfigureAwait(false)).ToList();
            // The duplicate test ignores case, so \\NAS\Photos is not added when \\nas\photos is
            // already saved; nothing is saved and no event fires.
            added = !resources.Contains(normalized, StringComparer.OrdinalIgnoreCase);
            if (added)
            {
                resources.Add(normalized);
                await _navigationStateService.SaveManualNetworkResourcesAsync(resources, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _resourceGate.Release();
        }

        if (added)
            NetworkDiscoveryUpdated?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveManualNetworkResourceAsync(string path, CancellationToken ct = default)
    {
        // Unlike the add path, an invalid path here is ignored rather than rejected.
        var normalized = NormalizeResource(path);
        if (normalized is null)
            return;

        bool removed;
        await _resourceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Appending the backslash to the prefix means removing \\nas drops \\nas and
            // \\nas\photos but keeps \\nas2\share.
            var resources = (await _navigationStateService.GetManualNetworkResourcesAsync(ct).ConfigureAwait(false)).ToList();
            // Removing a host removes every share added under it.
            removed = resources.RemoveAll(resource => string.Equals(resource, normalized, StringComparison.OrdinalIgnoreCase)
                || resource.StartsWith(normalized + @"\", StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed)
                await _navigationStateService.SaveManualNetworkResourcesAsync(resources, ct).ConfigureAwait(false);
        }
        finally
        {
            _resourceGate.Release();
        }

        if (removed)
            NetworkDiscoveryUpdated?.Invoke(this, EventArgs.Empty);
    }

    private async Task<IReadOnlyList<FolderNode>> GetNetworkHostsAsync(CancellationToken ct)
    {
        // Each saved entry is normalized, and failures are dropped by OfType. Each remaining entry
        // is cut to its \\host prefix and duplicates ignoring case are merged, so \\nas\photos and
        // \\NAS\music give one host node. Each host gets a placeholder because its shares come
        // from the saved list on expand.
        var resources = await _navigationStateService.GetManualNetworkResourcesAsync(ct).ConfigureAwait(false);
        return resources
            .Select(NormalizeResource)
            .OfType<string>()
            .Select(HostOf)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(NaturalOrder)
            .Select(host =>
            {
                var node = new FolderNode { FullPath = host, Name = host.TrimStart('\\'), IsNetworkHost = true, IsManualNetworkResource = true };
                AddPlaceholder(node);
                return node;
            })
            .ToList();
    }

    private async Task<IReadOnlyList<FolderNode>> GetManualSharesAsync(string hostPath, CancellationToken ct)
    {
        // The null-forgiving operator relies on GetChildrenAsync calling this only after IsUncHost
        // accepted the path.
        var host = NormalizeResource(hostPath)!;
        var resources = await _navigationStateService.GetManualNetworkResourcesAsync(ct).ConfigureAwait(false);
        return resources
            .Select(NormalizeResource)
            .OfType<string>()
            .Where(resource => !string.Equals(resource, host, StringComparison.OrdinalIgnoreCase)
                && string.Equals(HostOf(resource), host, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(NaturalOrder)
            .Select(share =>
            {
                var node = new FolderNode
                {
                    FullPath = share,
                    Name = share[(host.Length + 1)..],
                    IsManualNetworkResource = true,
                    IsUnavailable = !Directory.Exists(share),
                };
                // Shares always get a placeholder; their contents are not probed here.
                AddPlaceholder(node);
                return node;
            })
            .ToList();
    }

    /// <summary>
    /// Called on the thread pool by GetChildrenAsync. Folders and archives go into one list that is
    /// sorted together by name, so archives appear mixed in among the folders rather than after
    /// them.
    /// </summary>
    private static IReadOnlyList<FolderNode> ListSubfolders(string folderPath, CancellationToken ct)
    {
        var children = new List<FolderNode>();
        try
        {
            foreach (var directory in new DirectoryInfo(folderPath).EnumerateDirectories())
            {
                // OperationCanceledException is not in the catch filter below, so cancellation
                // escapes instead of being swallowed.
                ct.ThrowIfCancellationRequested();
                if (!IsVisible(directory))
                    continue;

                var node = new FolderNode { FullPath = directory.FullName, Name = directory.Name };
                if (HasSubfolders(directory.FullName))
                    AddPlaceholder(node);
                children.Add(node);
            }

            // Archives stand in the tree beside the subfolders; their contents are read when expanded.
            foreach (var file in new DirectoryInfo(folderPath).EnumerateFiles())
            {
                ct.ThrowIfCancellationRequested();
                // Files get only the leading-dot test; the hidden and system attribute test in
                // IsVisible is applied to folders.
                if (!file.Name.StartsWith('.') && Archives.ArchiveMediaReader.IsArchivePath(file.FullName))
                {
                    // ArchiveVersion pairs the last-write ticks with the file length, so a
                    // rewritten or resized archive gives a different value.
                    var archive = new FolderNode { FullPath = file.FullName, Name = file.Name, ArchivePath = file.FullName, ArchiveVersion = (file.LastWriteTimeUtc.Ticks, file.Length) };
                    AddPlaceholder(archive);
                    children.Add(archive);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An unreadable folder shows as having no subfolders.
        }

        // When enumeration fails partway, the children collected so far are kept and still sorted.
        children.Sort((left, right) => NaturalOrder.Compare(left.Name, right.Name));
        return children;
    }

    /// <summary>
    /// One shared comparer orders hosts, shares and folder children.
    /// </summary>
    private static readonly NaturalStringComparer NaturalOrder = new();

    /// <summary>Hidden, system and dot-named folders (SytaRio's own among them) stay out of the tree.</summary>
    private static bool IsVisible(DirectoryInfo directory)
        => !directory.Name.StartsWith('.')
           && (directory.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0;

    /// <summary>
    /// Decides whether a node gets a placeholder. Any stops at the first visible subfolder or
    /// matching file, so only as much of the folder is read as needed. An access error counts as
    /// empty.
    /// </summary>
    private static bool HasSubfolders(string folderPath)
    {
        try
        {
            return new DirectoryInfo(folderPath).EnumerateDirectories().Any(IsVisible)
                || Directory.EnumerateFiles(folderPath).Any(Archives.ArchiveMediaReader.IsArchivePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Callers add this only to a freshly created node, so each node ends up with at most one
    /// placeholder.
    /// </summary>
    private static void AddPlaceholder(FolderNode node)
        => node.Children.Add(new FolderNode { Name = PlaceholderName, FullPath = string.Empty });

    /// <summary><c>\\server\share\...</c> with forward slashes turned round and no trailing separator; null for anything else.</summary>
    private static string? NormalizeResource(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var text = path.Trim().Replace('/', '\\').TrimEnd('\\');
        // The length test rejects the bare pair; "\\" trims to an empty string and returns null,
        // while "\\x" passes.
        return text.StartsWith(@"\\", StringComparison.Ordinal) && text.Length > 2 ? text : null;
    }

    /// <summary>
    /// A host has no backslash after its leading pair: \\nas is a host, \\nas\photos is not.
    /// </summary>
    private static bool IsUncHost(string path)
        => NormalizeResource(path) is { } normalized && normalized.IndexOf('\\', 2) < 0;

    /// <summary>
    /// Expects a normalized resource. The search starts at index 2 to skip the leading pair, so
    /// \\nas\photos\2020 gives \\nas and \\nas gives itself.
    /// </summary>
    private static string HostOf(string resource)
    {
        var separator = resource.IndexOf('\\', 2);
        return separator < 0 ? resource : resource[..separator];
    }
}

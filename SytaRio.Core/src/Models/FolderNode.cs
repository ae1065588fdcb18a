using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace SytaRio.Core.Models;

/// <summary>
/// Represents an ordinary or browsable virtual folder node in the explorer tree.
/// </summary>
public sealed partial class FolderNode : ObservableObject
{
    /// <summary>Full path to this folder (source of truth for hierarchy). For archive locations this is the container's file path; use <see cref="ArchivePath"/> to detect.</summary>
    public required string FullPath { get; init; }

    /// <summary>Display name (last path segment). For archive locations this is the container file name.</summary>
    public required string Name { get; init; }

    /// <summary>When non-null, this node is a first-class archive location (a <c>.zip</c>/<c>.cbz</c>). The container file lives at <see cref="FullPath"/>. Null for ordinary folders.</summary>
    public string? ArchivePath { get; init; }

    /// <summary>For an archive location, the archive current version (last write time ticks + file length).</summary>
    public (long LastWriteTicks, long Length)? ArchiveVersion { get; init; }

    /// <summary>True when this node is an archive location at the archive's root directory.</summary>
    public bool IsArchive => ArchivePath != null && ArchiveDirectory.Length == 0;

    /// <summary>True when this node refers to a location inside an archive (<see cref="ArchivePath"/> is set).</summary>
    public bool IsArchiveLocation => ArchivePath != null;

    /// <summary>Path shown in the path box and window title: <c>archive.zip / inner/folder</c> inside archives, otherwise <see cref="FullPath"/>.</summary>
    public string DisplayPath => ArchiveDirectory.Length == 0 ? FullPath : ArchivePath + " / " + ArchiveDirectory;

    /// <summary>Tree tooltip: the display path plus a read-error line when <see cref="ArchiveReadError"/> is set.</summary>
    public string TreeToolTip => ArchiveReadError is { } error
        ? DisplayPath + Environment.NewLine + error
        : DisplayPath;

    /// <summary>When set (notable problem reading an archive), shown under the display path in the tree tooltip.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TreeToolTip))] private string? _archiveReadError;

    /// <summary>Removable-media kind for drive entries; <see cref="RemovableMediaKind.Unknown"/> elsewhere.</summary>
    public RemovableMediaKind MediaKind { get; init; }

    /// <summary>True when this volume is removable or optical media.</summary>
    public bool IsRemovableMedia => MediaKind is RemovableMediaKind.Removable or RemovableMediaKind.Optical;

    /// <summary>First-level explorer group placeholder.</summary>
    public bool IsVirtualGroup { get; init; }

    /// <summary>
    /// These flags are init-only, so a node's network and availability kind is fixed at creation;
    /// changing it means replacing the node in the tree.
    /// </summary>
    public bool IsNetworkHost { get; init; }
    public bool IsManualNetworkResource { get; init; }
    public bool IsAutomaticallyDiscovered { get; init; }
    public bool IsUnavailable { get; init; }
    /// <summary>True for the sentinel child used for lazy loading;
    /// such a node has no FullPath and must not be mistaken for the root (""). Always false for
    /// archive locations.</summary>
    public bool IsPlaceholder => Name == "__placeholder__" && FullPath.Length == 0 && !IsArchiveLocation;

    /// <summary>True for a tagged search-results node. Folder Explorer excludes these from ordinary tree/path alias persistence.</summary>
    public bool IsSearchResults { get; init; }

    /// <summary>True for every node that is not a search-results node.</summary>
    public bool IsOrdinaryNode => !IsSearchResults;

    /// <summary>Network group or host node created from a virtual network browse location; never maps to a filesystem path.</summary>
    public bool IsNetworkNode => IsVirtualGroup || IsNetworkHost;

    /// <summary>Inside an archive, the folder within it this node refers to ("" for the archive root); empty outside archives.</summary>
    public string ArchiveDirectory { get; init; } = "";

    /// <summary>Matching files found beneath this node after a tree search. Zero for unsearched or non-matching nodes.</summary>
    [ObservableProperty]
    private int _searchResultCount;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isHovered;

    /// <summary>
    /// Drop-target and drop-forbidden are independent flags; nothing here keeps them mutually
    /// exclusive.
    /// </summary>
    [ObservableProperty]
    private bool _isDropTarget;

    [ObservableProperty]
    private bool _isDropForbidden;

    /// <summary>Parental Controls write-protection mirror for tree-row icons.</summary>
    [ObservableProperty] private SafeWriteBadge _safeWriteBadge;

    /// <summary>True when <see cref="SafeWriteBadge"/> has a visible indicator.</summary>
    public bool ShowsSafeWriteBadge => SafeWriteBadge != SafeWriteBadge.None;

    /// <summary>Opacity for the badge; explicit (user-chosen) protection renders solid, inherited protection dimmed.</summary>
    public double SafeWriteBadgeOpacity => SafeWriteBadge == SafeWriteBadge.Explicit ? 1.0 : 0.45;

    /// <summary>
    /// The generated setter calls this hook after a real change. ShowsSafeWriteBadge and
    /// SafeWriteBadgeOpacity are computed with no backing field, so without these raises bound row
    /// icons would keep showing the old state.
    /// </summary>
    partial void OnSafeWriteBadgeChanged(SafeWriteBadge value)
    {
        OnPropertyChanged(nameof(ShowsSafeWriteBadge));
        OnPropertyChanged(nameof(SafeWriteBadgeOpacity));
    }

    /// <summary>Full-file-versions mirror for tree-row icons.</summary>
    [ObservableProperty] private FullFileVersionsBadge _fullFileVersionsBadge;

    /// <summary>True when <see cref="FullFileVersionsBadge"/> has a visible indicator.</summary>
    public bool ShowsFullFileVersionsBadge => FullFileVersionsBadge != FullFileVersionsBadge.None;

    /// <summary>Opacity for the badge; explicit (user-chosen) versioning renders solid, inherited versioning dimmed.</summary>
    public double FullFileVersionsBadgeOpacity => FullFileVersionsBadge == FullFileVersionsBadge.Explicit ? 1.0 : 0.45;

    /// <summary>
    /// Same pairing as the write-protection badge: both derived members must be raised here or rows
    /// keep stale versioning icons.
    /// </summary>
    partial void OnFullFileVersionsBadgeChanged(FullFileVersionsBadge value)
    {
        OnPropertyChanged(nameof(ShowsFullFileVersionsBadge));
        OnPropertyChanged(nameof(FullFileVersionsBadgeOpacity));
    }

    /// <summary>
    /// When true, the expander arrow is shown.
    /// </summary>
    [ObservableProperty]
    private bool _hasChildren;

    /// <summary>Parent node, or null for root. Set by the tree when nodes are added.</summary>
    public FolderNode? Parent
    {
        get => _parent;
        // SetProperty raises PropertyChanged only when the reference actually differs.
        set => SetProperty(ref _parent, value);
    }

    private FolderNode? _parent;

    /// <summary>
    /// When <see cref="IsLoaded"/> is true, lazy load has been done. Safe to call MarkLoaded if children were expanded via
    /// <see cref="Children"/> directly.
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Get-only, so the collection instance never changes and bindings to it stay attached;
    /// children are added and removed in place.
    /// </summary>
    public ObservableCollection<FolderNode> Children { get; } = new();

    /// <summary>
    /// Clears only the flag; Children and HasChildren keep their values, so the next expansion
    /// decides whether to reload.
    /// </summary>
    public void MarkUnloaded() => IsLoaded = false;

    /// <summary>
    /// hasChildren defaults to true, so a bare call keeps the expander arrow visible; pass false
    /// when loading found nothing.
    /// </summary>
    public void MarkLoaded(bool hasChildren = true)
    {
        IsLoaded = true;
        // Set through the generated property, not the field, so the expander binding is notified.
        HasChildren = hasChildren;
    }
}

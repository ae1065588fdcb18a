/*
 * Models a tree of paths whose checkboxes exclude or include whole branches, with devices as
 * roots. Each node keeps an optional Rule that overrides the exclusion it inherits, plus the
 * effective value that results. Checkbox edits go to the injected callback rather than changing
 * state here. SetBranchExclusion and RestoreState then push effective exclusion down the tree and
 * refresh the tri-state checkboxes, where null means the children disagree.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SytaRio.App.Avalonia.ViewModels;

public sealed class DuplicateImageResourceNode : ObservableObject
{
    private readonly List<DuplicateImageResourceNode> children = [];
    private readonly Action<DuplicateImageResourceNode, bool> changeExclusion;
    private bool isExpanded;
    private bool? isExcluded;
    private bool effectiveExclusion;

    internal DuplicateImageResourceNode(string path, DuplicateImageResourceNode? parent, Action<DuplicateImageResourceNode, bool> changeExclusion)
    {
        Path = path;
        Parent = parent;
        // Roots show their full path; other nodes show only the last path segment.
        Name = parent is null ? path : System.IO.Path.GetFileName(path);
        this.changeExclusion = changeExclusion;
        parent?.children.Add(this);
    }

    public string Name { get; }

    public string Path { get; }

    public IReadOnlyList<DuplicateImageResourceNode> Children => children;

    public bool HasChildren => children.Count > 0;

    public bool IsDevice => Parent is null;

    public bool IsNetwork => IsDevice && Path.StartsWith(@"\\", StringComparison.Ordinal);

    public bool IsExpanded
    {
        get => isExpanded;
        set => SetProperty(ref isExpanded, value);
    }

    public bool? IsExcluded
    {
        get => isExcluded;
        set
        {
            // An indeterminate (null) value is ignored. The backing field changes only through
            // RefreshCheckbox.
            if (value is { } exclude)
            {
                changeExclusion(this, exclude);
            }
        }
    }

    internal DuplicateImageResourceNode? Parent { get; }

    internal bool? Rule { get; set; }

    internal void RestoreState(bool inheritedExclusion)
    {
        effectiveExclusion = Rule ?? inheritedExclusion;
        // A rule equal to the inherited value adds nothing, so it is cleared to keep only real
        // overrides.
        if (Rule == inheritedExclusion)
        {
            Rule = null;
        }

        foreach (var child in children)
        {
            child.RestoreState(effectiveExclusion);
        }

        RefreshCheckbox();
    }

    internal void SetBranchExclusion(bool excluded)
    {
        ResetBranch(excluded);
        // The rule is kept only when it differs from the parent's effective value. Roots compare
        // against false, meaning included.
        Rule = excluded == (Parent?.effectiveExclusion ?? false) ? null : excluded;

        // Ancestors are refreshed from the nearest upward, because each one reads its children's
        // already refreshed checkbox state.
        for (var ancestor = Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            ancestor.RefreshCheckbox();
        }
    }

    private void ResetBranch(bool excluded)
    {
        Rule = null;
        effectiveExclusion = excluded;
        foreach (var child in children)
        {
            child.ResetBranch(excluded);
        }

        RefreshCheckbox();
    }

    private void RefreshCheckbox()
    {
        // Example: with an effective value of false, children showing false and true give null;
        // children all showing false give false.
        bool? value = children.Any(child => child.IsExcluded != effectiveExclusion)
            ? null
            : effectiveExclusion;
        SetProperty(ref isExcluded, value, nameof(IsExcluded));
    }
}

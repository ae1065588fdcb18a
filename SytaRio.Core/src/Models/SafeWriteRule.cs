using System.Diagnostics.CodeAnalysis;

namespace SytaRio.Core.Models;

/// <summary>
/// A single persisted safe-write ("Enable producing XMP files?") rule. `Path` is the normalized,
/// absolute subtree root the rule applies to; `Enabled` records whether writing is allowed there,
/// and `VolumeStableId` optionally records the identity of the device the rule was made on.
/// </summary>
public sealed record SafeWriteRule
{
    /// <summary>Normalized absolute subtree root the rule applies to.</summary>
    public required string Path { get; init; }

    /// <summary>Whether the rule enables safe-write for this subtree.</summary>
    public required bool Enabled { get; init; }

    /// <summary>
    /// The volume identity persisted with the rule. `null` means no recorded device identity.
    /// </summary>
    public string? VolumeStableId { get; init; }
}

/// <summary>
/// Result of resolving safe-write policy for one producer folder: whether it is enabled, whether
/// an explicit rule decided it, and the path of that rule.
/// </summary>
public readonly record struct SafeWriteResolution(bool Enabled, bool IsExplicit, string? RuleSourcePath)
{
    /// <summary>
    /// Not enabled, not explicit, no source path. IsExplicit is what tells this default apart from
    /// a rule that explicitly disables writing.
    /// </summary>
    public static SafeWriteResolution Undecided => new(false, false, null);
}

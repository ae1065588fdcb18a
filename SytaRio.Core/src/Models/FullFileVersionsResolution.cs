namespace SytaRio.Core.Models;

/// <summary>
/// Resolved "Full file versions" setting for a specific folder.
/// </summary>
public sealed record FullFileVersionsResolution
{
    /// <summary>Whether new files get an original file version.</summary>
    public required bool Enabled { get; init; }

    /// <summary>
    /// True when an explicit setting applies to the folder; false when the value is inherited from
    /// a parent or falls back to the built-in default.
    /// </summary>
    public required bool IsExplicit { get; init; }

    /// <summary>
    /// Folder where an explicit parental version rule was found; null or empty for a
    /// user default, built-in default, or inherited unknown source.
    /// </summary>
    public string? RuleSourceFolder { get; init; }

    /// <summary>
    /// Disabled default result.
    /// </summary>
    public static FullFileVersionsResolution Off { get; } = new()
    {
        Enabled = false,
        IsExplicit = false
    };
}

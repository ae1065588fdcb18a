namespace SytaRio.Core.Models;

/// <summary>
/// A question put to whoever is in a position to be asked about it, and the data such an
/// answer needs: this master, this conflict, and what was found there.
/// </summary>
public sealed record SidecarConflictRequest
{
    /// <summary>
    /// The master file the sidecars accompany.
    /// </summary>
    public required string MasterPath { get; init; }

    /// <summary>
    /// The conflict being asked about.
    /// </summary>
    public required SidecarConflict Conflict { get; init; }

    /// <summary>
    /// What was found at <see cref="MasterPath"/>'s sidecar paths.
    /// </summary>
    public required SidecarInventory Inventory { get; init; }
}

/// <summary>
/// The reply to one.
/// </summary>
public sealed record SidecarConflictAnswer
{
    /// <summary>
    /// What happens to this conflict.
    /// </summary>
    public required SidecarResolution Resolution { get; init; }

    /// <summary>
    /// Whether <see cref="Resolution"/> becomes this catalog's
    /// <see cref="SidecarResolutionMode"/>, instead of only deciding the one conflict.
    /// </summary>
    public SidecarResolutionMode? RememberForThisCatalog { get; init; }
}

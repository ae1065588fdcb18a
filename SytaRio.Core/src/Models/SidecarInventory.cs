namespace SytaRio.Core.Models;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What was found at a master's sidecar paths.
/// </summary>
public sealed record SidecarInventory
{
    /// <summary>The master file the sidecars accompany.</summary>
    public required string MasterPath { get; init; }

    /// <summary>
    /// Nothing enforces a single IsPrimary: Primary takes the first flagged one, or null if none is
    /// flagged; Ignored takes every unflagged one.
    /// </summary>
    public required IReadOnlyList<SidecarFile> Sidecars { get; init; }

    public required SidecarAgreement Agreement { get; init; }

    /// <summary>
    /// This counts the files found, not disagreement, so two matching sidecars still count.
    /// </summary>
    public bool HasCompeting => Sidecars.Count > 1;

    /// <summary>
    /// The sidecar treated as authoritative, if there is one.
    /// </summary>
    public SidecarFile? Primary => Sidecars.FirstOrDefault(sidecar => sidecar.IsPrimary);

    /// <summary>
    /// The sidecars present on disk that are not the primary one.
    /// </summary>
    public IReadOnlyList<SidecarFile> Ignored =>
        Sidecars.Where(sidecar => sidecar.IsPrimary == false)
        .ToList()
        .AsReadOnly();
}

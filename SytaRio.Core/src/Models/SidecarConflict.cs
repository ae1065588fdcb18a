namespace SytaRio.Core.Models;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// One conflict between a master's sidecars, the catalog and unsaved edits, and how it is
/// to be resolved.
/// </summary>
public sealed record SidecarConflict
{
    public required SidecarConflictKind Kind { get; init; }

    public required SidecarResolution Resolution { get; init; }

    public required string Description { get; init; }
}

/// <summary>
/// The resolution an external change asks for, once there is a set of sidecars to take
/// notice of.
/// </summary>
public static class SidecarConflictPolicy
{
    /// <summary>
    /// Every conflict the given state gives rise to, each already resolved.
    /// </summary>
    public static IReadOnlyList<SidecarConflict> Resolve(SidecarState state, SidecarResolutionMode mode)
    {
        ArgumentNullException.ThrowIfNull(state);
        List<SidecarConflict> conflicts = [];

        // No conflict is raised for differing sidecars when none is marked primary, nor when the
        // sidecars agree.
        if (
            state.Inventory.Agreement == SidecarAgreement.Different
            && state.Inventory.Primary is { } primary
        )
        {
            // Every one ignored, not just the first of them.
            var ignored = string.Join(
                ", ",
                state.Inventory.Ignored.Select(static sidecar => Path.GetFileName(sidecar.Path))
            );

            // Only PreferSidecar settles competing sidecars: unlike the catalog case below,
            // PreferCatalog and every other mode ask the user.
            conflicts.Add(
                new SidecarConflict
                {
                    Kind = SidecarConflictKind.CompetingSidecars,
                    Resolution =
                        mode
                        == SidecarResolutionMode.PreferSidecar
                            ? SidecarResolution.AdoptTheFile
                            : SidecarResolution.AskTheUser,
                    Description =
                        $"{Path.GetFileName(primary.Path)} is being edited; {ignored} describes "
                        + "the same photograph and is not being kept up to date.",
                }
            );
        }

        // Only a master already indexed has a catalog copy that can fall behind its file.
        if (state.IsIndexed && state.CatalogMatchesFile == false)
        {
            // Any mode besides these two asks the user.
            conflicts.Add(
                new SidecarConflict
                {
                    Kind = SidecarConflictKind.CatalogBehindFile,
                    Resolution = mode switch
                    {
                        SidecarResolutionMode.PreferSidecar => SidecarResolution.AdoptTheFile,
                        SidecarResolutionMode.PreferCatalog => SidecarResolution.KeepTheCatalog,
                        _ => SidecarResolution.AskTheUser,
                    },
                    Description =
                        "The file's metadata has changed since it was indexed.",
                }
            );
        }

        // Not a choice between the file and the catalog: there is no honest resolution to
        // offer at all until the user has said what to do with their edits.
        if (state.DraftIsStale == true)
        {
            conflicts.Add(
                new SidecarConflict
                {
                    Kind = SidecarConflictKind.DraftOnChangedFile,
                    Resolution = SidecarResolution.AskTheUser,
                    Description =
                        "There are unsaved edits, and the file's metadata changed after they "
                        + "were made.",
                }
            );
        }

        // Empty when nothing disagrees. Otherwise at most one conflict of each kind, in the order
        // checked: competing sidecars, catalog, then draft.
        return conflicts;
    }

    /// <summary>
    /// What <see cref="SidecarResolution.AskTheUser"/> becomes when nobody is there to ask.
    /// </summary>
    /// <remarks>
    /// For the headless worker, which has no dialogue to put anything on: it must not stall
    /// on a question. Any resolution other than asking is returned as it is.
    /// </remarks>
    public static SidecarResolution WithoutAnyoneToAsk(SidecarConflict conflict)
    {
        ArgumentNullException.ThrowIfNull(conflict);

        if (conflict.Resolution != SidecarResolution.AskTheUser)
        {
            return conflict.Resolution;
        }

        // Every other asked conflict keeps the catalog, so an unattended run never adopts a file
        // unless the conflict already said to.
        return conflict.Kind == SidecarConflictKind.DraftOnChangedFile
            // Not something the headless worker has any business taking a side on.
            ? SidecarResolution.ProceedAndReport
            : SidecarResolution.KeepTheCatalog;
    }
}

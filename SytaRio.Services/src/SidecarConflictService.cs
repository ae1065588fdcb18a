using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Serilog;

namespace SytaRio.Services
{
    /// <summary>
    /// Settles the conflicts described by <see cref="ISidecarInspectionService"/>. The decision of
    /// which side of a conflict has won is the core's
    /// (<see cref="SidecarConflictPolicy"/>), taken against the mode the catalog is set to; what
    /// this class adds is the part that needs an application to be there — reading that mode,
    /// and asking, through <see cref="ISidecarConflictResolutionService"/>, when the policy calls
    /// for a question. Without anyone to ask, it resolves by the policy's own fallback.
    /// </summary>
    public sealed class SidecarConflictService : ISidecarConflictService
    {
        private ISidecarInspectionService inspection;
        private ISidecarConflictResolutionService prompt;
        private ICatalogService catalogService;

        public SidecarConflictService(ISidecarInspectionService inspection,
                                      ISidecarConflictResolutionService prompt,
                                      ICatalogService catalogService)
        {
            this.inspection = inspection;
            this.prompt = prompt;
            this.catalogService = catalogService;
        }

        public async Task<SidecarReconciliation> ReconcileAsync(string masterPath, CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(masterPath);

            // The state is read before the mode so that an inspection failure surfaces before any
            // settings are touched; conflicts are then judged against the mode in force at this
            // moment, not one remembered later in the loop.
            SidecarState state = await inspection.InspectAsync(masterPath, ct).ConfigureAwait(false);
            SidecarResolutionMode mode = await ResolveModeAsync(ct).ConfigureAwait(false);

            IReadOnlyList<SidecarConflict> conflicts = SidecarConflictPolicy.Resolve(state, mode);
            List<string> actions = new List<string>(conflicts.Count);
            bool discarded = false;
            foreach (SidecarConflict conflict in conflicts)
            {
                // Cancellation is checked between conflicts so that a cancelled run stops before
                // driving the catalog any further; conflicts already applied stay applied.
                ct.ThrowIfCancellationRequested();
                (string Action, bool Discarded) applied = await ApplyAsync(masterPath, state, conflict, ct).ConfigureAwait(false);
                actions.Add(applied.Action);
                // One discarded draft is enough to report the whole reconciliation as having lost
                // edits.
                discarded |= applied.Discarded;
            }

            return new SidecarReconciliation
            {
                Conflicts = conflicts,
                Actions = actions,
                EditsWereDiscarded = discarded,
            };
        }

        /// <summary>
        /// Turns one conflict into a decision — asking when the policy says to, and falling back
        /// to the policy's own answer when no one is there to ask — and drives the catalog to it.
        /// Returns a description of the action taken and whether unsaved edits were discarded.
        /// </summary>
        private async Task<(string Action, bool Discarded)> ApplyAsync(string masterPath, SidecarState state,
                                                                       SidecarConflict conflict, CancellationToken ct)
        {
            SidecarResolution resolution = conflict.Resolution;

            if (resolution == SidecarResolution.Ask)
            {
                SidecarConflictAnswer? answer = await AskAsync(masterPath, state, conflict, ct).ConfigureAwait(false);
                // A null answer (no prompt, a prompt that failed, or a user who gave none) falls
                // back to the policy, so an Ask never reaches the switch unresolved.
                resolution = answer?.Resolution ?? SidecarConflictPolicy.WithoutAnyoneToAsk(conflict);

                // Remembering happens after the resolution is fixed, so a failed save of the
                // setting cannot change what this conflict does.
                if (answer?.RememberForThisCatalog is { } remembered)
                {
                    await RememberAsync(remembered, ct).ConfigureAwait(false);
                }
            }

            string name = Path.GetFileName(masterPath);

            switch (conflict.Kind)
            {
                // Only this branch discards edits, and it is the only one that reports true for
                // Discarded.
                case SidecarConflictKind.UnsavedEditsAwaitCatalog when resolution == SidecarResolution.FileWins:
                    await catalogService.RollbackMetadataDraftAsync(masterPath, ct).ConfigureAwait(false);
                    return (name + ": the unsaved edits were discarded and the file's own values kept.", true);

                // Any resolution other than FileWins keeps the draft, including one the policy
                // fallback produced.
                case SidecarConflictKind.UnsavedEditsAwaitCatalog:
                    return (name + ": the unsaved edits were kept, on top of the file's new values.", false);

                case SidecarConflictKind.FileOutdatesCatalog when resolution == SidecarResolution.FileWins:
                    await catalogService.SyncFileMetadataAsync(masterPath, ct).ConfigureAwait(false);
                    return (name + ": the catalog was brought back in line with the file.", false);

                case SidecarConflictKind.FileOutdatesCatalog:
                    return (name + ": the file has diverged from the catalog and the catalog was kept.", false);

                // Kinds without a catalog action report the policy's own description and change
                // nothing.
                default:
                    return (conflict.Description, false);
            }
        }

        /// <summary>The application's prompt; when it cannot answer, null is returned and the caller falls back to the policy.</summary>
        private async Task<SidecarConflictAnswer?> AskAsync(string masterPath, SidecarState state,
                                                            SidecarConflict conflict, CancellationToken ct)
        {
            try
            {
                SidecarConflictRequest request = new SidecarConflictRequest
                {
                    MasterPath = masterPath,
                    Conflict = conflict,
                    Inventory = state.Inventory,
                };
                return await prompt.AskAsync(request, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not mistaken for a prompt that could not
                // answer.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure to ask is logged and treated as no answer, leaving the policy
                // fallback to decide.
                Log.Warning(ex, "Could not ask about the sidecar conflict on '{MasterPath}'.", masterPath);
                return null;
            }
        }

        /// <summary>The mode in force, which belongs to the catalog it was chosen for and is <see cref="SidecarResolutionMode.Ask"/> outside one.</summary>
        private async Task<SidecarResolutionMode> ResolveModeAsync(CancellationToken ct)
        {
            string? databasePath = catalogService.Current?.DatabasePath;
            // Without an open catalog there is nowhere to read a stored mode from, so every
            // conflict is asked about.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                return SidecarResolutionMode.Ask;
            }

            return await CatalogSettingsStore.GetSidecarResolutionModeAsync(databasePath, ct).ConfigureAwait(false);
        }

        /// <summary>Keeps the choice for this catalog; the resolution that prompted it must not be lost to a setting that failed to save.</summary>
        private async Task RememberAsync(SidecarResolutionMode mode, CancellationToken ct)
        {
            string? databasePath = catalogService.Current?.DatabasePath;
            // With no catalog open the choice has nowhere to be kept and is dropped without error.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                return;
            }

            try
            {
                await CatalogSettingsStore.SetSidecarResolutionModeAsync(databasePath, mode, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not remember the sidecar resolution mode for this catalog.");
            }
        }
    }
}

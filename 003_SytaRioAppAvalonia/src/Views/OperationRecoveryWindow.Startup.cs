using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// The startup check: when a catalogue is opened, each operation its journal holds unfinished is
/// offered in this dialogue, once a session for each catalogue, and the choice is carried out.
/// </summary>
public partial class OperationRecoveryWindow
{
    public static void OfferRecoveryOnCatalogOpen(Window owner, IServiceProvider services)
    {
        if (services.GetService<IOperationGate>() is not OperationGate gate) return;
        var checkedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        services.GetRequiredService<ICatalogService>().CurrentChanged += (_, state) =>
        {
            if (state?.FolderPath is not { } folder) return;
            Dispatcher.UIThread.Post(async () =>
            {
                if (checkedFolders.Add(folder))
                    await OfferRecoveryAsync(owner, gate, folder);
            });
        };
    }

    /// <summary>The unfinished operations of a catalogue, each as the dialogue shows it.</summary>
    public static async Task<IReadOnlyList<PendingOperationRecovery>> FindPendingAsync(
        OperationGate gate, string catalogFolderPath, CancellationToken ct = default)
    {
        var proposals = await gate.BuildRecoveryPlanAsync(catalogFolderPath, ct).ConfigureAwait(false);
        return proposals.Select(proposal => ToPending(catalogFolderPath, proposal)).ToList();
    }

    private static PendingOperationRecovery ToPending(string catalogFolderPath, OperationRecoveryProposal proposal)
    {
        var needsManualReview = proposal.Items.Any(item => item.Action == OperationItemRecoveryAction.NeedsManualReview);
        // With every item settled only the record is left open: resuming then finalises it.
        var onlyFinalising = proposal.Items.All(item => item.Action == OperationItemRecoveryAction.NoActionRequired);
        return new PendingOperationRecovery
        {
            CatalogFolderPath = catalogFolderPath,
            Proposal = proposal,
            CanResume = onlyFinalising,
            NeedsOnlyFinalising = onlyFinalising,
            ResumeUnavailableReason = !onlyFinalising && needsManualReview
                ? RecoveryActionUnavailableReason.ManualReview
                : RecoveryActionUnavailableReason.None,
            CanRollBack = proposal.Operation.IsUndoable,
            RollBackUnavailableReason = proposal.Operation.IsUndoable
                ? RecoveryActionUnavailableReason.None
                : RecoveryActionUnavailableReason.RestoreUnavailable,
            CanAcceptCurrentState = proposal.Operation.Kind == "FileMove" && !proposal.HasRecordedCustody,
            NeedsManualReview = needsManualReview,
            IsInterruptedRollback = proposal.Operation.Status == OperationStatus.RollingBack,
        };
    }

    private static async Task OfferRecoveryAsync(Window owner, OperationGate gate, string catalogFolderPath)
    {
        try
        {
            foreach (var pending in await FindPendingAsync(gate, catalogFolderPath))
            {
                var dialog = new OperationRecoveryWindow(pending);
                await dialog.ShowDialog(owner);
                var operationId = pending.Operation.OperationId;
                switch (dialog.Choice)
                {
                    case OperationRecoveryChoice.Resume:
                        // Nothing is left to write, so the resumed scope only completes the record.
                        await (await gate.ResumeAsync(catalogFolderPath, operationId, [])).CompleteAsync();
                        break;
                    case OperationRecoveryChoice.RollBack:
                        await gate.RollBackAsync(catalogFolderPath, operationId);
                        break;
                    case OperationRecoveryChoice.AcceptCurrentState:
                        await gate.AcceptCurrentStateAsync(catalogFolderPath, pending.Proposal);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not settle the unfinished operations of {CatalogFolderPath}.", catalogFolderPath);
        }
    }
}
